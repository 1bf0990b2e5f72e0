/*
 * Turns one material slot of this mesh into goalMat when SoccarBall.s raises onGoal, and restores
 * it on onNextRound. Start keeps a separate copy of the original material, because the handlers
 * copy properties into the slot's material in place and would otherwise overwrite the original.
 */
using UnityEngine;

namespace Zalritor {
    public class GoalMaterialChange:MonoBehaviour {
		public Material goalMat;
		Material        origMat;
		MeshRenderer    renderer;

		public int matIndex;

		void Start() {
			renderer = GetComponent<MeshRenderer>();
			origMat = new Material(renderer.materials[matIndex]);

			if(SoccarBall.s) { 
				SoccarBall.s.onGoal      += changeMat;
				SoccarBall.s.onNextRound += revertMat;
			}
		}

		/// <summary>
		/// Start subscribes first; a goal re-enabled later subscribes again here.
		/// </summary>
		void OnEnable() {
			if(renderer && SoccarBall.s) { 
				SoccarBall.s.onGoal      += changeMat;
				SoccarBall.s.onNextRound += revertMat;
			}
		}

		void OnDisable() {
			if(SoccarBall.s) { 
				SoccarBall.s.onGoal      -= changeMat;
				SoccarBall.s.onNextRound -= revertMat;
			}			
		}

		void changeMat() {
			renderer.materials[matIndex].CopyPropertiesFromMaterial(goalMat);
		}
		void revertMat() {
			renderer.materials[matIndex].CopyPropertiesFromMaterial(origMat);
		}

    }
}

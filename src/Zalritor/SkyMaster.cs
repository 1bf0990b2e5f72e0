/*
 * Keeps an HD on/off flag that follows the average frame rate after 600 frames: off below
 * forceDisableFramerate, back on above that value plus 25. With the default of 25 that means off
 * under 25 fps and on over 50 fps, and the gap keeps it from flipping back and forth.
 */
using Zalritor.UI.Modal;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Zalritor {
    public class SkyMaster:MonoBehaviour {
		public KeyCode  toggleKeyHD;
		public int      forceDisableFramerate = 25;
		bool            hasToggled;
		bool            _isEnabledHD;

		bool isEnabledHD{
			get { return _isEnabledHD; }
			set { 
				_isEnabledHD = value;
			}
		}
		void Start() {
			isEnabledHD = true;
		}

		void Update() {
			if(!hasToggled && Game.s.cFrame > 600) {
				if(isEnabledHD) {
					if(Framerate.s.fpsAvg < forceDisableFramerate) { //If the person has a low framerate .. force disable HD
						isEnabledHD = false;
					}
				} else {
					if(Framerate.s.fpsAvg > forceDisableFramerate+25) {
						isEnabledHD = true;
					}
				}
			}
			if(!GameplayInputGate.IsBlockedForCurrentGame) { 
				if(Input.GetKeyDown(toggleKeyHD)) {
					// Once the player presses the key, the automatic frame-rate switching stops
					// for good.
					hasToggled = true;
					isEnabledHD = !isEnabledHD;
				}
			}
		}
    }
}

using System.Collections;
using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// Applies the quality ladder to the freshly loaded match (and the WebGL render pass on web
	/// players) once the scene has had a frame to settle.
	/// </summary>
	public class Optimizer : MonoBehaviour {
		public IEnumerator LateStartOptimizer() {
			yield return null;
			WebGLQualityLadder.Install();
			WebGLQualityLadder.Apply(QualitySettings.GetQualityLevel(), WebGLQualityLadder.PlayerWantsFoliage());
			if (WebGLQualityLadder.IsWebPlayer) WebGLRenderHardening.ApplyNow();
		}
	}
}

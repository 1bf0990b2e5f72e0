using System.Collections;
using UnityEngine;
using Zalritor.UI;

namespace Zalritor {
	/// <summary>
	/// The garage's navigation canvas: GO covers the screen, hides the garage UI and loads the
	/// chosen map, unless the chosen car is locked.
	/// </summary>
	public class GarageNavCanvas : MonoBehaviour {
		bool going;

		public void OnGo() {
			if (going || btn_garage_Arrow2.curChoiceLocked) return;
			going = true;
			StartCoroutine(go());
		}

		IEnumerator go() {
			SceneCoverOverlay.Begin();
			yield return SceneCoverOverlay.WaitUntilCovered();
			if (GarageUI.s != null && GarageUI.s.upgradesPanel != null) GarageUI.s.upgradesPanel.SetActive(false);
			GarageMapLoad.RequestChosenMap();
		}
	}
}

/*
 * Fixes up the garage scene's presentation. The startup hook and direct callers of EnsureVisible
 * both act only when the active scene path matches TankGarageScenePath exactly. EnsureVisible
 * forces the resolved world camera on and disables rival full-frame cameras. It then hides the old
 * nav backdrop, re-activates and repositions water, and snaps the garage car to the ground before
 * enabling its physics.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using KWS;

namespace Zalritor {
	/// <summary>
	/// Keeps the Garage scene's world camera active and disables competing full-screen cameras,
	/// which would otherwise stack extra render passes over the HUD.
	/// </summary>
	public static class GarageWorldPresentation {
		public const string GarageSceneName = "Garage";
		public const string MainCameraName = "MainCamera-TankOff2";
		public const string TankGarageScenePath = "Assets/!QuadaRia/!Games/TankOff2/!Scenes/Garage.unity";
		public const float WaterHeightY = 3.7f;

		public static bool ShouldApplyToScene(string scenePath) {
			return string.Equals(scenePath, TankGarageScenePath, System.StringComparison.Ordinal);
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void AfterSceneLoad() {
			if (!ShouldApplyToScene(SceneManager.GetActiveScene().path)) return;
			EnsureVisible();
		}

		public static void EnsureVisible() {
			if (!ShouldApplyToScene(SceneManager.GetActiveScene().path)) return;

			var keep = ResolveWorldCamera();
			if (keep == null) return;

			keep.gameObject.SetActive(true);
			keep.enabled = true;
			// A mask of -1 sets every layer bit, so the camera renders all layers.
			keep.cullingMask = -1;
			// The near clip plane is only ever lowered to 0.3, never raised.
			if (keep.nearClipPlane > 0.3f) keep.nearClipPlane = 0.3f;
			if (!keep.CompareTag("MainCamera")) keep.tag = "MainCamera";

			foreach (var cam in Object.FindObjectsOfType<Camera>(true)) {
				if (cam == null || cam == keep) continue;
				if (IsProtectedAuxiliaryCamera(cam)) continue;
				// Cameras that clear depth only or nothing stay enabled, since they draw over the
				// frame rather than replacing it.
				if (cam.clearFlags == CameraClearFlags.Skybox
					|| cam.clearFlags == CameraClearFlags.Color) {
					cam.enabled = false;
				}
			}

			HideLegacyMeshNav();
			EnsureWaterVisible();
			PinGarageCar();
		}

		/// <summary>
		/// KWS water's <c>CameraUI</c> render-target helper and KWS/planar-reflection render
		/// cameras must never be treated as competing gameplay cameras.
		/// </summary>
		public static bool IsProtectedAuxiliaryCamera(Camera cam) {
			if (cam == null) return true;
			return IsProtectedAuxiliaryCamera(cam.name, cam.targetTexture != null);
		}

		/// <summary>
		/// A camera is protected if it is named CameraUI, renders to a texture, or its name
		/// contains KWS, Water or PlanarReflection in any case. An empty name returns false before
		/// the texture check.
		/// </summary>
		public static bool IsProtectedAuxiliaryCamera(string name, bool hasTargetTexture) {
			if (string.IsNullOrEmpty(name)) return false;
			if (name == "CameraUI") return true;
			if (hasTargetTexture) return true;
			if (name.IndexOf("KWS", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
			if (name.IndexOf("Water", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
			if (name.IndexOf("PlanarReflection", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
			return false;
		}

		static void HideLegacyMeshNav() {
			var navBg = GameObject.Find("garage_Nav_BG");
			if (navBg != null) navBg.SetActive(false);
		}

		static void EnsureWaterVisible() {
			var waters = Object.FindObjectsByType<WaterSystem>(
				FindObjectsInactive.Include, FindObjectsSortMode.None);
			if (waters == null || waters.Length == 0) return;

			for (int i = 0; i < waters.Length; i++) {
				var water = waters[i];
				if (water == null) continue;
				water.gameObject.SetActive(true);
				var tr = water.transform;
				// Keep ocean as root sea plane instead of nested under the Desert playfield.
				if (tr.parent != null && tr.parent.name == "Desert") {
					// Passing true keeps the world position while detaching the water from its
					// parent.
					tr.SetParent(null, true);
				}
				var p = tr.position;
				// Only water sunk below -10 is lifted to WaterHeightY (3.7); water already higher
				// keeps its height.
				if (p.y < -10f) {
					tr.position = new Vector3(p.x, WaterHeightY, p.z);
				}
			}
		}

		/// <summary>
		/// Resolution order: the object named MainCameraName if it has a Camera, then Camera.main,
		/// then any camera tagged MainCamera including inactive ones, then the first camera found.
		/// Returns null if there are none.
		/// </summary>
		public static Camera ResolveWorldCamera() {
			var go = GameObject.Find(MainCameraName);
			if (go != null) {
				var cam = go.GetComponent<Camera>();
				if (cam != null) return cam;
			}
			if (Camera.main != null) return Camera.main;
			var cams = Object.FindObjectsOfType<Camera>(true);
			for (int i = 0; i < cams.Length; i++) {
				if (cams[i] != null && cams[i].CompareTag("MainCamera")) return cams[i];
			}
			if (cams == null || cams.Length == 0) return null;
			return cams[0];
		}

		static void PinGarageCar() {
			var car = btn_garage_Arrow2.garageCar;
			if (car == null) return;

			SnapToGround(car);

			var rb = car.GetComponent<Rigidbody>();
			if (rb == null) return;
			// Physics is re-enabled only after the snap, so gravity starts from the grounded pose.
			rb.detectCollisions = true;
			rb.useGravity = true;
			rb.isKinematic = false;
		}

		/// <summary>Shift the car root on Y so its collider/mesh bottom rests on the ground.</summary>
		public static void SnapToGround(GameObject car) {
			if (car == null) return;

			Bounds bounds;
			if (!TryGetWorldBounds(car, out bounds)) return;

			// Raycast from above the car; ignore the car's own colliders.
			var origin = new Vector3(bounds.center.x, bounds.max.y + 8f, bounds.center.z);
			// The ray starts 8 units above the top of the car's bounds and travels 64 units, so it
			// reaches 56 units below that top. Trigger colliders are ignored.
			var hits = Physics.RaycastAll(origin, Vector3.down, 64f, ~0, QueryTriggerInteraction.Ignore);
			float bestY = float.NegativeInfinity;
			bool found = false;
			for (int i = 0; i < hits.Length; i++) {
				var col = hits[i].collider;
				if (col == null) continue;
				if (col.transform.IsChildOf(car.transform)) continue;
				// The highest hit that is not part of the car is taken as the ground.
				if (hits[i].point.y > bestY) {
					bestY = hits[i].point.y;
					found = true;
				}
			}
			if (!found) {
				var terrain = Terrain.activeTerrain;
				if (terrain != null) {
					// The terrain height is sampled at the car's pivot and then offset by the
					// terrain's own world Y.
					bestY = terrain.SampleHeight(car.transform.position) + terrain.transform.position.y;
					found = true;
				}
			}
			if (!found) return;

			// For example, with bounds.min.y at 2.5 and ground at 1.0, delta is -1.5 and the car
			// drops 1.5. Shifts of 0.01 or less are skipped.
			float delta = bestY - bounds.min.y;
			if (Mathf.Abs(delta) > 0.01f) {
				car.transform.position += Vector3.up * delta;
			}
		}

		/// <summary>
		/// Enabled colliders give the bounds. Renderers are used only when no enabled collider
		/// exists, and false is returned when neither exists.
		/// </summary>
		static bool TryGetWorldBounds(GameObject car, out Bounds bounds) {
			bounds = default(Bounds);
			bool has = false;
			var cols = car.GetComponentsInChildren<Collider>();
			for (int i = 0; i < cols.Length; i++) {
				if (cols[i] == null || !cols[i].enabled) continue;
				if (!has) { bounds = cols[i].bounds; has = true; }
				else bounds.Encapsulate(cols[i].bounds);
			}
			if (has) return true;

			var rends = car.GetComponentsInChildren<Renderer>();
			for (int i = 0; i < rends.Length; i++) {
				if (rends[i] == null || !rends[i].enabled) continue;
				if (!has) { bounds = rends[i].bounds; has = true; }
				else bounds.Encapsulate(rends[i].bounds);
			}
			return has;
		}
	}
}

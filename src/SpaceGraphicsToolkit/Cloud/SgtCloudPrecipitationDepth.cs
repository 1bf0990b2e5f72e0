/*
 * Keeps a square depth map of collider distances beneath one cloud layer, on the side facing the
 * camera, and publishes it to all shaders as a global texture, matrix and presence flag. On each
 * camera render it first makes sure the texture matches DepthResolution. It rebuilds the whole
 * grid coarsely when the texture is new or the camera has moved past DepthRebaseDistance, then
 * refines a budgeted number of pixels by raycast. The grid's centre and rotation are stored
 * relative to this transform, so the map follows the object as it moves and rotates. Disabling
 * destroys the texture and clears the global flag.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpaceGraphicsToolkit.Cloud
{
	/// <summary>This component allows you to apply a precipitation depth texture to nearby <b>SgtCloud</b> objects.</summary>
	[ExecuteInEditMode]
	[AddComponentMenu("Space Graphics Toolkit/SGT Cloud Precipitation Depth")]
	public class SgtCloudPrecipitationDepth : MonoBehaviour
	{
		/// <summary>If your cloud uses multiple layers, then this allows you to select which layer this rain/snow will effect. 0 = Innermost, 1 = 2nd, etc etc.</summary>
		public int CloudLayerIndex { set { cloudLayerIndex = value; } get { return cloudLayerIndex; } } [SerializeField]
		[Range(0, 3)] private int cloudLayerIndex;

		/// <summary>This allows you to configure which layer(s) of colliders will block parts of the precipitation.</summary>
		public LayerMask DepthMask { set { depthMask = value; } get { return depthMask; } } [SerializeField]
		private LayerMask depthMask = -1;

		/// <summary>This allows you to adjust the number of samples used to generate the depth map.</summary>
		public int DepthResolution { set { depthResolution = value; } get { return depthResolution; } } [SerializeField]
		private int depthResolution = 64;

		/// <summary>This allows you to adjust the number of rays fired per second when updating the depth map.</summary>
		public float DepthRaysPerSecond { set { depthRaysPerSecond = value; } get { return depthRaysPerSecond; } } [SerializeField]
		private float depthRaysPerSecond = 500.0f;

		/// <summary>This allows you to adjust the distance in world space the camera has to move away from the center of the depth map before a new center will be picked.</summary>
		public float DepthRebaseDistance { set { depthRebaseDistance = value; } get { return depthRebaseDistance; } } [SerializeField]
		private float depthRebaseDistance = 5.0f;

		/// <summary>This allows you to adjust the +- distance the depth map covers around its center.</summary>
		public float Range { set { range = value; } get { return range; } } [SerializeField]
		private float range = 10.0f;

		private static readonly int _SGT_PrecipitationDepthTex = Shader.PropertyToID("_SGT_PrecipitationDepthTex");
		private static readonly int _SGT_PrecipitationDepthMatrix = Shader.PropertyToID("_SGT_PrecipitationDepthMatrix");
		private static readonly int _SGT_PrecipitationExists = Shader.PropertyToID("_SGT_PrecipitationExists");

		[NonSerialized]
		private Texture2D depthTex;

		[NonSerialized]
		private Color[] depthColors;

		/// <summary>
		/// Grid plane centre and look rotation relative to this transform, written only by
		/// RebuildDepthGrid.
		/// </summary>
		[NonSerialized]
		private Vector3 gridLocalCenter;

		[NonSerialized]
		private Quaternion gridLocalRotation;

		/// <summary>
		/// Carries the fractional ray budget between calls, so low rates still add up to whole
		/// rays.
		/// </summary>
		[NonSerialized]
		private float updateAccumulator;

		/// <summary>
		/// Next pixel to refine, scanned row by row and wrapping back to zero after the last one.
		/// </summary>
		[NonSerialized]
		private int updateIndex;

		[NonSerialized]
		private SgtCloud cachedCloud;

		/// <summary>
		/// Camera position at the last rebuild. Both the rebase test and the ray length use it
		/// rather than the current camera position.
		/// </summary>
		[NonSerialized]
		private Vector3 lastCameraPosition;

		private float GetLayerRadius()
		{
			if (cachedCloud == null)
				return 0.0f;

			// Uses the middle of the chosen layer's bottom/top fractions, or 0.5 when the index is
			// out of range. For example, bottom 0.2 and top 0.6 give 0.4, so inner radius 100 and
			// outer radius 200 give 140.
			var layerMidpoint = 0.5f;

			if (cachedCloud.CloudLayers != null && cloudLayerIndex >= 0 && cloudLayerIndex < cachedCloud.CloudLayers.Count)
			{
				var cloudLayer = cachedCloud.CloudLayers[cloudLayerIndex];
				layerMidpoint = (cloudLayer.Bottom + cloudLayer.Top) * 0.5f;
			}

			return Mathf.Lerp(cachedCloud.InnerRadius, cachedCloud.OuterRadius, layerMidpoint);
		}

		protected virtual void OnEnable()
		{
			cachedCloud = GetComponentInParent<SgtCloud>();

			Camera.onPreCull += HandleCameraPreRender;
			RenderPipelineManager.beginCameraRendering += HandleCameraPreRender;
		}

		protected virtual void OnDisable()
		{
			Camera.onPreCull -= HandleCameraPreRender;
			RenderPipelineManager.beginCameraRendering -= HandleCameraPreRender;

			if (depthTex != null)
			{
				DestroyImmediate(depthTex);
			}

			// Lets shaders know that no depth map is available once this component stops.
			Shader.SetGlobalFloat(_SGT_PrecipitationExists, 0.0f);
		}

		private void HandleCameraPreRender(ScriptableRenderContext context, Camera camera)
		{
			HandleCameraPreRender(camera);
		}

		private void HandleCameraPreRender(Camera camera)
		{
			// The width check also catches a changed DepthResolution, recreating the texture and
			// its colour array before a full rebuild.
			if (depthTex == null || depthTex.width != depthResolution)
			{
				if (depthTex != null)
				{
					DestroyImmediate(depthTex);
				}

				depthTex = new Texture2D(depthResolution, depthResolution, TextureFormat.RFloat, false);
				depthTex.wrapMode = TextureWrapMode.Clamp;
				depthColors = new Color[depthResolution * depthResolution];

				RebuildDepthGrid(camera);
			}
			else if (Vector3.Distance(camera.transform.position, lastCameraPosition) > depthRebaseDistance)
			{
				RebuildDepthGrid(camera);
			}

			UpdateDepthGrid();
			ApplyGlobalProperties();
		}

		private void UpdateDepthGrid()
		{
			// Runs once per rendered camera, so each camera adds its own deltaTime. At 500 rays/s
			// and 1/60 s this accumulates 8.33, so 8 rays are cast and 0.33 carries over; a 64×64
			// map is fully refreshed in about 8 s.
			updateAccumulator += Time.deltaTime * depthRaysPerSecond;
			int raysToCast = Mathf.FloorToInt(updateAccumulator);
			
			if (raysToCast > 0)
			{
				updateAccumulator -= raysToCast;

				float gridSize = range * 2f;
				Vector3 worldCenter = transform.TransformPoint(gridLocalCenter);
				Quaternion worldRot = transform.rotation * gridLocalRotation;
				Vector3 cloudCenter = transform.position;
				float layerRadius = GetLayerRadius();
				float camDist = Vector3.Distance(lastCameraPosition, cloudCenter);
				// Rays start on the layer sphere and run inward. For example, layer radius 1000, a
				// camera 1005 from the centre and Range 10 give a length of 5.
				float rayLength = layerRadius - camDist + range;

				for (int i = 0; i < raysToCast; i++)
				{
					int x = updateIndex % depthResolution;
					int y = updateIndex / depthResolution;

					depthColors[updateIndex].r = RaycastPixel(x, y, gridSize, worldCenter, worldRot, rayLength);
					updateIndex = (updateIndex + 1) % depthColors.Length;
				}

				// The whole colour array is uploaded, even when only a few pixels changed.
				depthTex.SetPixels(depthColors);
				depthTex.Apply();
			}
		}

		private void RebuildDepthGrid(Camera camera)
		{
			lastCameraPosition = camera.transform.position;

			Vector3 camPos = camera.transform.position;
			Vector3 cloudPos = transform.position;
			Vector3 dir = (cloudPos - camPos).normalized;
			if (dir == Vector3.zero) dir = Vector3.down;
			
			float layerRadius = GetLayerRadius();
			// dir points from the camera to the cloud, so the grid centre sits on the layer sphere
			// on the camera's side and rays (forward = dir) aim at the cloud centre.
			Vector3 worldCenter = cloudPos - dir * layerRadius;
			
			gridLocalCenter = transform.InverseTransformPoint(worldCenter);
			gridLocalRotation = Quaternion.Inverse(transform.rotation) * Quaternion.LookRotation(dir);
			
			float gridSize = range * 2f;
			// One ray per 4×4 block fills the whole block with the same distance, so a 64 map
			// needs 256 rays instead of 4096. UpdateDepthGrid later refines each pixel.
			int blockSize = 4;
			Quaternion worldRot = transform.rotation * gridLocalRotation;
			
			float camDist = Vector3.Distance(camPos, cloudPos);
			float rayLength = layerRadius - camDist + range;

			for (int y = 0; y < depthResolution; y += blockSize)
			{
				for (int x = 0; x < depthResolution; x += blockSize)
				{
					float hitDist = RaycastPixel(x, y, gridSize, worldCenter, worldRot, rayLength);
					
					for (int by = 0; by < blockSize; by++)
					{
						int py = y + by;
						if (py >= depthResolution) continue;
						
						for (int bx = 0; bx < blockSize; bx++)
						{
							int px = x + bx;
							if (px >= depthResolution) continue;
							
							depthColors[py * depthResolution + px].r = hitDist;
						}
					}
				}
			}

			depthTex.SetPixels(depthColors);
			depthTex.Apply();

			// Restarts the incremental scan so the coarse blocks are refined from the first pixel.
			updateIndex = 0;
		}

		private float RaycastPixel(int x, int y, float size, Vector3 worldCenter, Quaternion worldRot, float rayLength)
		{
			// Maps the pixel index to 0..1 inclusive, and the Max keeps a resolution of 1 from
			// dividing by zero. With Range 10, pixel 0 is offset -10 and pixel 63 of 64 is offset
			// +10.
			float u = (float)x / Mathf.Max(1, depthResolution - 1);
			float v = (float)y / Mathf.Max(1, depthResolution - 1);

			Vector3 localOffset = new Vector3((u - 0.5f) * size, (v - 0.5f) * size, 0f);
			Vector3 rayOrigin = worldCenter + worldRot * localOffset;
			Vector3 rayDir = worldRot * Vector3.forward;

			if (Physics.Raycast(rayOrigin, rayDir, out RaycastHit hit, rayLength, depthMask))
			{
				// A miss stores the full ray length, the same value as a hit at the ray's end.
				return hit.distance;
			}
			else
			{
				return rayLength;
			}
		}

		private void ApplyGlobalProperties()
		{
			float size = range * 2f;
			Vector3 worldCenter = transform.TransformPoint(gridLocalCenter);
			Quaternion worldRot = transform.rotation * gridLocalRotation;

			Matrix4x4 translate = Matrix4x4.Translate(new Vector3(0.5f, 0.5f, 0f));
			Matrix4x4 scale = Matrix4x4.Scale(new Vector3(1f / size, 1f / size, 1f));
			Matrix4x4 invTRS = Matrix4x4.TRS(worldCenter, worldRot, Vector3.one).inverse;
			
			// Applied right to left: the world point is taken into grid space (z stays as
			// world-unit depth along the rays), x/y are divided by the grid size, then shifted by
			// 0.5 so the grid spans 0..1. For example, a point 5 units right of centre with Range
			// 10 maps to 0.75.
			Matrix4x4 depthMatrix = translate * scale * invTRS;

			Shader.SetGlobalTexture(_SGT_PrecipitationDepthTex, depthTex);
			Shader.SetGlobalMatrix(_SGT_PrecipitationDepthMatrix, depthMatrix);
			Shader.SetGlobalFloat(_SGT_PrecipitationExists, 1.0f);
		}
	}
}

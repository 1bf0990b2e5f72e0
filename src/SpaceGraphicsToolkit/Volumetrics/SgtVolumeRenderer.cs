/*
 * Raymarches a volume into small offscreen textures and draws the result on a world-space quad
 * that covers the volume's bounding sphere on screen. Each LateUpdate picks a camera, crops the
 * quad with CalculateCroppedQuad, and syncs a private clone of the settings material. It then
 * sizes the render targets from the quad's screen footprint and renders pass 0 into a
 * checkerboard-reduced target. Pass 1 receives the previous frame's textures, transforms and
 * corners and writes full-size targets. Those become the new history, which is drawn with the
 * surface material. Subclasses feed the settings material through UpdateMaterialSettings,
 * HandleMaterial and GetAnimationData.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using Unity.Mathematics;
using CW.Common;

namespace SpaceGraphicsToolkit.Volumetrics
{
	public abstract class SgtVolumeRenderer : MonoBehaviour
	{
		/// <summary>
		/// Shader property IDs are resolved once per type and shared by every instance, for both
		/// the cloned material and the property block.
		/// </summary>
		private static readonly int _SGT_LocalToWorld = Shader.PropertyToID("_SGT_LocalToWorld");
		private static readonly int _SGT_WorldToLocal = Shader.PropertyToID("_SGT_WorldToLocal");
		private static readonly int _SGT_CameraPos = Shader.PropertyToID("_SGT_CameraPos");
		private static readonly int _SGT_StepData = Shader.PropertyToID("_SGT_StepData");
		private static readonly int _SGT_Color = Shader.PropertyToID("_SGT_Color");
		private static readonly int _SGT_TAABlend = Shader.PropertyToID("_SGT_TAABlend");
		private static readonly int _SGT_ColorMap = Shader.PropertyToID("_SGT_ColorMap");
		private static readonly int _SGT_DepthMap = Shader.PropertyToID("_SGT_DepthMap");
		private static readonly int _SGT_DepthFade = Shader.PropertyToID("_SGT_DepthFade");
		private static readonly int _SGT_VolumeSize = Shader.PropertyToID("_SGT_VolumeSize");
		private static readonly int _SGT_OldColorMap = Shader.PropertyToID("_SGT_OldColorMap");
		private static readonly int _SGT_OldDepthMap = Shader.PropertyToID("_SGT_OldDepthMap");
		private static readonly int _SGT_OldLocalToWorld = Shader.PropertyToID("_SGT_OldLocalToWorld");
		private static readonly int _SGT_OldWorldToLocal = Shader.PropertyToID("_SGT_OldWorldToLocal");
		private static readonly int _SGT_OldCameraPos = Shader.PropertyToID("_SGT_OldCameraPos");
		private static readonly int _SGT_AnimationData = Shader.PropertyToID("_SGT_AnimationData");
		private static readonly int _SGT_ObjectToWorld = Shader.PropertyToID("_SGT_ObjectToWorld");
		private static readonly int _SGT_WorldToObject = Shader.PropertyToID("_SGT_WorldToObject");
		private static readonly int _SGT_QuadCorner0 = Shader.PropertyToID("_SGT_QuadCorner0");
		private static readonly int _SGT_QuadCorner1 = Shader.PropertyToID("_SGT_QuadCorner1");
		private static readonly int _SGT_QuadCorner2 = Shader.PropertyToID("_SGT_QuadCorner2");
		private static readonly int _SGT_QuadCorner3 = Shader.PropertyToID("_SGT_QuadCorner3");
		private static readonly int _SGT_OldQuadCorner0 = Shader.PropertyToID("_SGT_OldQuadCorner0");
		private static readonly int _SGT_OldQuadCorner1 = Shader.PropertyToID("_SGT_OldQuadCorner1");
		private static readonly int _SGT_OldQuadCorner2 = Shader.PropertyToID("_SGT_OldQuadCorner2");
		private static readonly int _SGT_OldQuadCorner3 = Shader.PropertyToID("_SGT_OldQuadCorner3");
		private static readonly int _SGT_VolumeCenter = Shader.PropertyToID("_SGT_VolumeCenter");
		private static readonly int _SGT_VolumeRadius = Shader.PropertyToID("_SGT_VolumeRadius");
		private static readonly int _SGT_CheckerboardOffset = Shader.PropertyToID("_SGT_CheckerboardOffset");
		private static readonly int _SGT_CheckerboardData = Shader.PropertyToID("_SGT_CheckerboardData");
		private static readonly int _SGT_AccumData = Shader.PropertyToID("_SGT_AccumData");

		/// <summary>
		/// Orders in which CheckerPhase visits the cells of a 2×2 and a 4×4 block; each table lists
		/// every cell index exactly once.
		/// </summary>
		private static readonly int[] Order2 = { 0, 3, 1, 2 };
		private static readonly int[] Order4 = { 0, 10, 5, 15, 8, 2, 13, 7, 4, 14, 1, 11, 12, 6, 9, 3 };

		[SerializeField]
		private Vector3 size = new Vector3(1f, 1f, 1f);
		[SerializeField]
		private float radius = 1000f;
		[SerializeField]
		private float depthFade = 100f;
		/// <summary>
		/// Sent to the shader as 2/stepCount, so the default 32 gives 0.0625.
		/// </summary>
		[SerializeField]
		[Range(8, 512)]
		private int stepCount = 32;
		[SerializeField]
		[Range(1f, 1.1f)]
		private float scaleStep = 1f;
		/// <summary>
		/// Divides the camera's pixel size to give the largest render target allowed.
		/// </summary>
		[SerializeField]
		[Range(1, 8)]
		private int downscale = 1;
		/// <summary>
		/// Side of the checkerboard block; pass 0 renders at renderW/checkerboard by
		/// renderH/checkerboard, and a different cell is picked each frame.
		/// </summary>
		[SerializeField]
		[Range(1, 8)]
		private int checkerboard = 1;
		[SerializeField]
		[Range(0f, 1f)]
		private float taa = 0.9f;

		[SerializeField]
		[FormerlySerializedAs("nebulaMaterial")]
		private Material surfaceMaterial;

		[SerializeField]
		private Material settingsMaterial;

		[SerializeField]
		private Camera observer;

		/// <summary>
		/// Corners in the order (low x, low y), (high x, low y), (high x, high y), (low x, high y),
		/// matching the proxy mesh UVs; reused as mesh vertices and shader inputs.
		/// </summary>
		private readonly Vector3[] currentCorners = new Vector3[4];

		[System.NonSerialized]
		private Bounds bounds;

		[System.NonSerialized]
		private Material clonedSettingsMaterial;
		/// <summary>
		/// Set by OnEnable, OnValidate and the SettingsMaterial setter, and cleared only by a
		/// successful SyncSettingsMaterial.
		/// </summary>
		[System.NonSerialized]
		private bool materialDirty = true;
		[System.NonSerialized]
		private Material sourceSettingsMaterial;

		[System.NonSerialized]
		private Mesh proxyMesh;

		[System.NonSerialized]
		private MaterialPropertyBlock properties;

		/// <summary>
		/// Pooled temporary texture holding last frame's pass 1 colour output; it is owned here
		/// until released in OnDisable, on a size change or when replaced.
		/// </summary>
		[System.NonSerialized]
		private RenderTexture historyColorRT;

		[System.NonSerialized]
		private RenderTexture historyDepthRT;

		/// <summary>
		/// These old* fields hold last frame's transforms, camera position and corners and are sent
		/// to pass 1 as the _SGT_Old* values.
		/// </summary>
		private Matrix4x4 oldLocalToWorld = Matrix4x4.identity;

		private Matrix4x4 oldWorldToLocal = Matrix4x4.identity;

		private Vector3 oldWorldCameraPos = Vector3.zero;

		private Vector3 oldQuadCorner0 = Vector3.zero;

		private Vector3 oldQuadCorner1 = Vector3.zero;

		private Vector3 oldQuadCorner2 = Vector3.zero;

		private Vector3 oldQuadCorner3 = Vector3.zero;

		[System.NonSerialized]
		private int lastSettingsMaterialCRC;

		/// <summary>
		/// Incremented once per rendered frame and used to pick the checkerboard phase.
		/// </summary>
		[System.NonSerialized]
		private int frameIndex;

		/// <summary>
		/// Counts frames with history, capped at 256, and is reset to 0 whenever history was
		/// released.
		/// </summary>
		[System.NonSerialized]
		private int accumFrames;

		/// <summary>
		/// Reused each RenderMRT call so binding two targets allocates no array.
		/// </summary>
		private readonly RenderBuffer[] mrtBuffers = new RenderBuffer[2];

		public Material SurfaceMaterial
		{
			get
			{
				return surfaceMaterial;
			}
			set
			{
				surfaceMaterial = value;
			}
		}

		public Material SettingsMaterial
		{
			get
			{
				return settingsMaterial;
			}
			// Reassigning the same material does not mark it dirty; only a different reference
			// forces a resync.
			set
			{
				if (settingsMaterial != value)
				{
					settingsMaterial = value;
					materialDirty = true;
				}
			}
		}

		public Camera Observer
		{
			get
			{
				return observer;
			}
			set
			{
				observer = value;
			}
		}

		public Vector3 Size
		{
			get
			{
				return size;
			}
			set
			{
				size = value;
			}
		}

		public float Radius
		{
			get
			{
				return radius;
			}
			set
			{
				radius = value;
			}
		}

		public float DepthFade
		{
			get
			{
				return depthFade;
			}
			set
			{
				depthFade = value;
			}
		}

		public int StepCount
		{
			get
			{
				return stepCount;
			}
			set
			{
				stepCount = value;
			}
		}

		public float ScaleStep
		{
			get
			{
				return scaleStep;
			}
			set
			{
				scaleStep = value;
			}
		}

		public int Downscale
		{
			get
			{
				return downscale;
			}
			set
			{
				// Values below 1 are raised to 1, so LateUpdate never divides by zero.
				downscale = Mathf.Max(1, value);
			}
		}

		public int Checkerboard
		{
			get
			{
				return checkerboard;
			}
			set
			{
				checkerboard = Mathf.Max(1, value);
			}
		}

		public float TAA
		{
			get
			{
				return taa;
			}
			set
			{
				taa = value;
			}
		}

		public Bounds Bounds
		{
			get
			{
				return bounds;
			}
			set
			{
				bounds = value;
			}
		}

		/// <summary>
		/// Maps a frame number to a cell index in [0, cb*cb); the double modulo keeps negative
		/// frames in range. For cb 2 and 4 it uses the tables; otherwise it steps by 5, or by 7
		/// when cb is 5 because 5 divides 25. Each multiplier is coprime to cb*cb for cb 1 to 8, so
		/// every cell is visited once per cb*cb frames. Example: cb 3, frame 1 gives r 1 and
		/// (5+3)%9 = 8.
		/// </summary>
		private static int CheckerPhase(int frame, int cb)
		{
			int d = cb * cb;
			int r = ((frame % d) + d) % d;

			if (cb == 2)
			{
				return Order2[r];
			}
			else if (cb == 4)
			{
				return Order4[r];
			}
			else
			{
				return (r * (cb == 5 ? 7 : 5) + 3) % d;
			}
		}

		/// <summary>
		/// Creates the clone on first access when a settings material is assigned; returns null
		/// when none is.
		/// </summary>
		public Material ClonedSettingsMaterial
		{
			get
			{
				if (clonedSettingsMaterial == null && settingsMaterial != null)
				{
					SyncSettingsMaterial();
				}

				return clonedSettingsMaterial;
			}
		}

		public RenderTexture HistoryColorRT
		{
			get
			{
				return historyColorRT;
			}
		}

		public RenderTexture HistoryDepthRT
		{
			get
			{
				return historyDepthRT;
			}
		}

		public Vector3[] CurrentCorners
		{
			get
			{
				return currentCorners;
			}
		}

		/// <summary>
		/// The first call creates a temporary clone. Later calls copy the source's properties into
		/// it and then restore the clone's previous keyword list. Does nothing, and leaves the
		/// dirty flag set, when no settings material is assigned.
		/// </summary>
		public void SyncSettingsMaterial()
		{
			if (settingsMaterial != null)
			{
				if (clonedSettingsMaterial == null)
				{
					clonedSettingsMaterial = CwHelper.CreateTempMaterial(settingsMaterial.name + " (Clone)", settingsMaterial);
				}
				else
				{
					var previousKeywords = clonedSettingsMaterial.shaderKeywords;
					clonedSettingsMaterial.CopyPropertiesFromMaterial(settingsMaterial);
					clonedSettingsMaterial.shaderKeywords = previousKeywords;
				}

				sourceSettingsMaterial = settingsMaterial;
				materialDirty = false;
			}
		}

		/// <summary>
		/// Builds the four-vertex quad whose vertices LateUpdate overwrites each frame; triangles
		/// 0-2-1 and 0-3-2 split it along the 0-2 diagonal. HideFlags.DontSave keeps the mesh out
		/// of saved scenes.
		/// </summary>
		protected virtual void OnEnable()
		{
			properties ??= new MaterialPropertyBlock();

			proxyMesh = new Mesh() { hideFlags = HideFlags.DontSave };
			proxyMesh.vertices = currentCorners;
			proxyMesh.uv = new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
			proxyMesh.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
			materialDirty = true;
		}

		/// <summary>
		/// Returns both history textures to the pool and destroys the clone and mesh, so
		/// re-enabling starts with no history.
		/// </summary>
		protected virtual void OnDisable()
		{
			if (historyColorRT != null)
			{
				RenderTexture.ReleaseTemporary(historyColorRT);
			}

			if (historyDepthRT != null)
			{
				RenderTexture.ReleaseTemporary(historyDepthRT);
			}

			historyColorRT = null;
			historyDepthRT = null;

			if (clonedSettingsMaterial != null)
			{
				CwHelper.Destroy(clonedSettingsMaterial);
				clonedSettingsMaterial = null;
			}

			DestroyImmediate(proxyMesh);
			proxyMesh = null;
		}

		protected virtual void OnValidate()
		{
			materialDirty = true;
		}

		/// <summary>
		/// Measures how far along the camera's forward axis the bounds reach, using the box point
		/// closest to a spot 1e9 units ahead. If that depth exceeds the far clip distance, the box
		/// is scaled toward the camera by far/depth. Example: far 1000, depth 4000 gives ratio
		/// 0.25, so a centre 2000 units ahead moves to 500 and the size shrinks to a quarter.
		/// </summary>
		public static Bounds ScaleToFarClipPlane(Bounds bounds, Camera camera)
		{
			var cameraPosition = camera.transform.position;
			var cameraForward = camera.transform.forward;
			var clipPlaneDistance = camera.farClipPlane;
			var farReference = cameraPosition + cameraForward * 1e9f;
			var depth = Vector3.Dot(bounds.ClosestPoint(farReference) - cameraPosition, cameraForward);
			if (depth <= clipPlaneDistance || depth <= 0f)
			{
				return bounds;
			}
			var ratio = clipPlaneDistance / depth;
			var newCenter = cameraPosition + (bounds.center - cameraPosition) * ratio;
			var newSize = bounds.size * ratio;

			return new Bounds(newCenter, newSize);
		}

		/// <summary>
		/// Binds the two targets as MRT outputs with the colour target's depth buffer, then draws a
		/// full-viewport quad with the given pass. sRGB writes are turned off for the draw. The
		/// previous active texture and sRGB state are restored afterwards.
		/// </summary>
		private void RenderMRT(RenderTexture colorTarget, RenderTexture depthTarget, int pass)
		{
			var active = RenderTexture.active;
			var sRGBWrite = GL.sRGBWrite;
			GL.sRGBWrite = false;

			mrtBuffers[0] = colorTarget.colorBuffer;
			mrtBuffers[1] = depthTarget.colorBuffer;
			Graphics.SetRenderTarget(mrtBuffers, colorTarget.depthBuffer);
			(clonedSettingsMaterial != null ? clonedSettingsMaterial : settingsMaterial).SetPass(pass);

			GL.PushMatrix();
			GL.LoadOrtho();
			GL.Begin(GL.QUADS);
			GL.TexCoord2(0f, 0f); GL.Vertex3(0f, 0f, 0f);
			GL.TexCoord2(0f, 1f); GL.Vertex3(0f, 1f, 0f);
			GL.TexCoord2(1f, 1f); GL.Vertex3(1f, 1f, 0f);
			GL.TexCoord2(1f, 0f); GL.Vertex3(1f, 0f, 0f);
			GL.End();
			GL.PopMatrix();

			GL.sRGBWrite = sRGBWrite;
			RenderTexture.active = active;
		}

		// Builds the world-space quad covering the on-screen part of the volume's bounding sphere.
		// Returns false when the sphere is entirely off screen or outside the clip range.
		private bool CalculateCroppedQuad(Camera cam, Vector3[] corners)
		{
			// World radius of the bounding sphere uses the largest absolute axis scale. Example:
			// lossy scale (2,1,3), size 1, radius 1000 gives 3000.
			Vector3 lossyScale = Vector3.Scale(transform.lossyScale, size);
			float lossyScaleMax = Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Max(Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z)));
			double r = radius * lossyScaleMax;

			// Object origin in camera space, with depth positive in front of the camera.
			Vector3 obsPosF = cam.worldToCameraMatrix.MultiplyPoint3x4(transform.position);
			// Unity camera space looks down -z, so z is negated to make depth positive in front.
			var obsPos = new double3(obsPosF.x, obsPosF.y, -obsPosF.z);
			var depth = obsPos.z;

			var nearPlaneDist = (double)cam.nearClipPlane;
			var farPlaneDist = (double)cam.farClipPlane;

			var orthographic = cam.orthographic;

			// Ignore the far plane
			farPlaneDist = double.MaxValue;

			// Rejects a sphere with no radius or one lying wholly behind the near plane; the far
			// test never fires because the far distance is double.MaxValue.
			if (r <= 0.0 || depth + r < nearPlaneDist || depth - r > farPlaneDist)
			{
				return false;
			}

			var P = cam.projectionMatrix;
			// Off-centre projection terms from the matrix; they are zero for a symmetric frustum.
			var ox = orthographic ? P.m03 : -P.m02;
			var oy = orthographic ? P.m13 : -P.m12;

			// Clip-space extent of the bounding sphere along one axis.
			void Interval(double c, double scale, double o, out double lo, out double hi)
			{
				if (orthographic)
				{
					lo = scale * (c - r) + o;
					hi = scale * (c + r) + o;
				}
				else
				{
					// Angle of the centre from the view axis, plus or minus the half-angle the
					// sphere subtends in that plane. Example: c 0, depth 10, r 5 gives delta 30°,
					// so the extent is ±tan 30° times the scale.
					var center = math.atan2(c, depth);
					var delta = math.asin(r / math.sqrt(c * c + depth * depth));
					lo = scale * math.tan(center - delta) + o;
					hi = scale * math.tan(center + delta) + o;
				}

				if (lo > hi) { var t = lo; lo = hi; hi = t; }
			}

			var lx = 0.0;
			var hx = 1.0;
			var ly = 0.0;
			var hy = 1.0;

			// When the camera is inside the sphere, or the sphere crosses the near plane, the
			// projection is not bounded, so the full screen 0..1 is kept.
			if (!(obsPos.x * obsPos.x + obsPos.y * obsPos.y + obsPos.z * obsPos.z <= r * r) && depth - r > nearPlaneDist)
			{
				Interval(obsPos.x, P.m00, ox, out lx, out hx);
				Interval(obsPos.y, P.m11, oy, out ly, out hy);
				// Clip range −1..1 becomes viewport 0..1.
				lx = lx * 0.5 + 0.5;
				hx = hx * 0.5 + 0.5;
				ly = ly * 0.5 + 0.5;
				hy = hy * 0.5 + 0.5;

				// The sphere projects entirely outside the viewport, so nothing is drawn.
				if (hx <= 0.0 || lx >= 1.0 || hy <= 0.0 || ly >= 1.0)
				{
					return false;
				}

				lx = math.max(lx, 0.0);
				hx = math.min(hx, 1.0);
				ly = math.max(ly, 0.0);
				hy = math.min(hy, 1.0);
			}

			// The quad sits at the far side of the sphere, never closer than just past the near
			// plane. Example: depth 100, r 20 gives D 120.
			var D = math.min(math.max(depth + r, nearPlaneDist * 1.001), farPlaneDist * 0.999);
			var w = orthographic ? 1.0 : D;

			Vector3 CameraToWorld(double u, double v)
			{
				// Inverts the projection at depth D: viewport u maps to NDC 2u−1, the offset is
				// removed, and the result is scaled by w/m00, where w is 1 for orthographic
				// cameras.
				var camLocal = new Vector3(
					(float)((2.0 * u - 1.0 - ox) * w / P.m00),
					(float)((2.0 * v - 1.0 - oy) * w / P.m11),
					(float)-D);

				return cam.cameraToWorldMatrix.MultiplyPoint3x4(camLocal);
			}

			corners[0] = CameraToWorld(lx, ly);
			corners[1] = CameraToWorld(hx, ly);
			corners[2] = CameraToWorld(hx, hy);
			corners[3] = CameraToWorld(lx, hy);

			return true;
		}

		/// <summary>Called in <see cref="LateUpdate"/> to update the settings material before rendering.</summary>
		protected virtual void UpdateMaterialSettings(Material mat)
		{
		}

		/// <summary>Called in <see cref="LateUpdate"/> before rendering.</summary>
		protected virtual void HandleMaterial()
		{
		}

		/// <summary>Returns the animation data passed to the settings material.</summary>
		protected virtual Vector4 GetAnimationData()
		{
			return Vector4.zero;
		}

		protected virtual void LateUpdate()
		{
			// Falls back to Camera.main when no observer is set.
			var cam = observer != null ? observer : Camera.main;

			if (cam == null || surfaceMaterial == null || settingsMaterial == null)
			{
				return;
			}

			// When the sphere is off screen, the history and old values are kept untouched and
			// nothing is drawn this frame.
			if (CalculateCroppedQuad(cam, currentCorners) == false)
			{
				return;
			}

			// Calculate and cache stuff
			var lossyScale  = Vector3.Scale(transform.lossyScale, size);
			var maxScale    = Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Max(Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z)));
			var boundRadius = radius * maxScale;
			// Maps the unit local volume to world space scaled by size*radius; its inverse goes to
			// the shader alongside it.
			var localToWorld = transform.localToWorldMatrix * Matrix4x4.Scale(size * radius);
			var worldToLocal = localToWorld.inverse;

			// Get clone settings material
			if (clonedSettingsMaterial == null || sourceSettingsMaterial != settingsMaterial || materialDirty == true)
			{
				SyncSettingsMaterial();
			}

			// Apply settings
			UpdateMaterialSettings(clonedSettingsMaterial);
			HandleMaterial();

			// Screen-space bounds of the projected quad.
			var ssMinX = float.MaxValue;
			var ssMaxX = float.MinValue;
			var ssMinY = float.MaxValue;
			var ssMaxY = float.MinValue;

			// Screen-space rectangle of the quad, used only to size the render targets.
			for (var i = 0; i < 4; i++)
			{
				var ss = cam.WorldToScreenPoint(currentCorners[i]);
				ssMinX = Mathf.Min(ssMinX, ss.x); ssMaxX = Mathf.Max(ssMaxX, ss.x);
				ssMinY = Mathf.Min(ssMinY, ss.y); ssMaxY = Mathf.Max(ssMaxY, ss.y);
			}

			// Decide screen-based resolution
			var dsFactor = Mathf.Max(1, downscale);
			var cbFactor = Mathf.Max(1, checkerboard);
			// Camera size divided by downscale, but never below 16 pixels.
			var fullW = Mathf.Max(16, cam.pixelWidth  / dsFactor);
			var fullH = Mathf.Max(16, cam.pixelHeight / dsFactor);
			var quadPixW = Mathf.CeilToInt(ssMaxX - ssMinX);
			var quadPixH = Mathf.CeilToInt(ssMaxY - ssMinY);
			var desiredW = Mathf.Min(quadPixW, fullW);
			var desiredH = Mathf.Min(quadPixH, fullH);

			// Round to 64 pixel multiples
			var gridStep = 64;
			// Rounds up to a multiple of 64 and clamps it to [64, full]. Example: desired 130
			// gives ceil(2.03)*64 = 192.
			var renderW  = Mathf.Clamp(Mathf.CeilToInt(desiredW / (float)gridStep) * gridStep, gridStep, fullW);
			var renderH  = Mathf.Clamp(Mathf.CeilToInt(desiredH / (float)gridStep) * gridStep, gridStep, fullH);
			// Truncates to a multiple of the checkerboard factor so the reduced size divides
			// exactly. Example: 192 with factor 5 gives 190 and a reduced width of 38.
			renderW = Mathf.Max(cbFactor, (renderW / cbFactor) * cbFactor);
			renderH = Mathf.Max(cbFactor, (renderH / cbFactor) * cbFactor);
			var renderWC = renderW / cbFactor;
			var renderHC = renderH / cbFactor;

			// Release history if the grid grew, or shrank by at least two grid steps
			if (historyColorRT != null)
			{
				if (historyColorRT.width != renderW || historyColorRT.height != renderH)
				{
					if (renderW > historyColorRT.width || renderH > historyColorRT.height || renderW <= historyColorRT.width - gridStep * 2 || renderH <= historyColorRT.height - gridStep * 2)
					{
						RenderTexture.ReleaseTemporary(historyColorRT);
						RenderTexture.ReleaseTemporary(historyDepthRT);
						historyColorRT = null;
						historyDepthRT = null;
					}
				}
			}

			var hasHistory = historyColorRT != null;

			// Allocate back buffers
			var descriptor          = new RenderTextureDescriptor(renderWC, renderHC, RenderTextureFormat.ARGBHalf, 0, 0) { sRGB = false };
			var descriptorDepth     = new RenderTextureDescriptor(renderWC, renderHC, RenderTextureFormat.RFloat  , 0, 0) { sRGB = false };
			var descriptorFull      = new RenderTextureDescriptor(renderW , renderH , RenderTextureFormat.ARGBHalf, 0, 0) { sRGB = false };
			var descriptorFullDepth = new RenderTextureDescriptor(renderW , renderH , RenderTextureFormat.RFloat  , 0, 0) { sRGB = false };
			var colorRT = RenderTexture.GetTemporary(descriptor);
			var depthRT = RenderTexture.GetTemporary(descriptorDepth);
			colorRT.filterMode = depthRT.filterMode = FilterMode.Point;

			// Render current texture
			frameIndex++;
			var cbPhase = CheckerPhase(frameIndex, cbFactor);
			var cbCol   = cbPhase % cbFactor;
			var cbRow   = cbPhase / cbFactor;
			accumFrames = hasHistory ? Mathf.Min(accumFrames + 1, 256) : 0;
			// Offsets the chosen cell from the block centre in full-resolution UV units. Example:
			// factor 2, column 1 gives 0.5/renderW. The z and w components carry the full size.
			var cbOffset = new Vector4(
				(cbCol + 0.5f - 0.5f * cbFactor) / renderW,
				(cbRow + 0.5f - 0.5f * cbFactor) / renderH,
				renderW,
				renderH
			);
			// The frame number is masked to 0..1023 before it reaches the shader.
			var cbData = new Vector4(cbFactor, frameIndex & 1023, cbCol, cbRow);
			var accumData = new Vector4(accumFrames, hasHistory ? 1f : 0f, renderWC, renderHC);
			clonedSettingsMaterial.SetVector (_SGT_CheckerboardOffset, cbOffset);
			clonedSettingsMaterial.SetVector (_SGT_CheckerboardData, cbData);
			clonedSettingsMaterial.SetVector (_SGT_AccumData, accumData);
			clonedSettingsMaterial.SetMatrix (_SGT_LocalToWorld, localToWorld);
			clonedSettingsMaterial.SetMatrix (_SGT_WorldToLocal, worldToLocal);
			clonedSettingsMaterial.SetVector (_SGT_CameraPos, cam.transform.position);
			clonedSettingsMaterial.SetVector (_SGT_StepData, new Vector2(2.0f / stepCount, scaleStep));
			clonedSettingsMaterial.SetFloat  (_SGT_TAABlend, taa);
			clonedSettingsMaterial.SetVector (_SGT_AnimationData, GetAnimationData());
			clonedSettingsMaterial.SetVector (_SGT_VolumeSize, size);
			clonedSettingsMaterial.SetVector (_SGT_QuadCorner0, currentCorners[0]);
			clonedSettingsMaterial.SetVector (_SGT_QuadCorner1, currentCorners[1]);
			clonedSettingsMaterial.SetVector (_SGT_QuadCorner2, currentCorners[2]);
			clonedSettingsMaterial.SetVector (_SGT_QuadCorner3, currentCorners[3]);
			clonedSettingsMaterial.SetVector (_SGT_VolumeCenter, transform.position);
			clonedSettingsMaterial.SetFloat  (_SGT_VolumeRadius, boundRadius);
			RenderMRT(colorRT, depthRT, 0);

			// Denoise
			var resultColorRT = RenderTexture.GetTemporary(descriptorFull);
			var resultDepthRT = RenderTexture.GetTemporary(descriptorFullDepth);
			resultColorRT.filterMode = resultDepthRT.filterMode = FilterMode.Bilinear;
			resultColorRT.wrapMode = resultDepthRT.wrapMode = TextureWrapMode.Clamp;

			clonedSettingsMaterial.SetTexture(_SGT_ColorMap, colorRT);
			clonedSettingsMaterial.SetTexture(_SGT_DepthMap, depthRT);

			// Without history, the current reduced textures, transforms and corners are bound as
			// the "old" inputs so pass 1 always has every value set.
			if (historyColorRT != null && historyDepthRT != null)
			{
				clonedSettingsMaterial.SetTexture(_SGT_OldColorMap, historyColorRT);
				clonedSettingsMaterial.SetTexture(_SGT_OldDepthMap, historyDepthRT);
				clonedSettingsMaterial.SetMatrix(_SGT_OldLocalToWorld, oldLocalToWorld);
				clonedSettingsMaterial.SetMatrix(_SGT_OldWorldToLocal, oldWorldToLocal);
				clonedSettingsMaterial.SetVector(_SGT_OldCameraPos, oldWorldCameraPos);
				clonedSettingsMaterial.SetVector(_SGT_OldQuadCorner0, oldQuadCorner0);
				clonedSettingsMaterial.SetVector(_SGT_OldQuadCorner1, oldQuadCorner1);
				clonedSettingsMaterial.SetVector(_SGT_OldQuadCorner2, oldQuadCorner2);
				clonedSettingsMaterial.SetVector(_SGT_OldQuadCorner3, oldQuadCorner3);
			}
			else
			{
				clonedSettingsMaterial.SetTexture(_SGT_OldColorMap, colorRT);
				clonedSettingsMaterial.SetTexture(_SGT_OldDepthMap, depthRT);
				clonedSettingsMaterial.SetMatrix(_SGT_OldLocalToWorld, localToWorld);
				clonedSettingsMaterial.SetMatrix(_SGT_OldWorldToLocal, worldToLocal);
				clonedSettingsMaterial.SetVector(_SGT_OldCameraPos, cam.transform.position);
				clonedSettingsMaterial.SetVector(_SGT_OldQuadCorner0, currentCorners[0]);
				clonedSettingsMaterial.SetVector(_SGT_OldQuadCorner1, currentCorners[1]);
				clonedSettingsMaterial.SetVector(_SGT_OldQuadCorner2, currentCorners[2]);
				clonedSettingsMaterial.SetVector(_SGT_OldQuadCorner3, currentCorners[3]);
			}

			RenderMRT(resultColorRT, resultDepthRT, 1);

			// Release texture back to pool
			RenderTexture.ReleaseTemporary(colorRT);
			RenderTexture.ReleaseTemporary(depthRT);

			// Release history in case a new one is created
			if (Application.isPlaying)
			{
				if (historyColorRT != null)
				{
					RenderTexture.ReleaseTemporary(historyColorRT);
				}
				if (historyDepthRT != null)
				{
					RenderTexture.ReleaseTemporary(historyDepthRT);
				}
			}

			// Store results
			historyColorRT   = resultColorRT;
			historyDepthRT   = resultDepthRT;
			oldLocalToWorld  = localToWorld;
			oldWorldToLocal  = worldToLocal;
			oldWorldCameraPos = cam.transform.position;
			oldQuadCorner0   = currentCorners[0];
			oldQuadCorner1   = currentCorners[1];
			oldQuadCorner2   = currentCorners[2];
			oldQuadCorner3   = currentCorners[3];

			// Draw result texture back to screen
			if (historyColorRT != null && historyDepthRT != null)
			{
				// Vertices are already in world space, which is why the object matrices below are
				// set to identity.
				proxyMesh.vertices = currentCorners;
				proxyMesh.RecalculateBounds();
				properties.SetMatrix(_SGT_LocalToWorld, localToWorld);
				properties.SetMatrix(_SGT_WorldToLocal, worldToLocal);
				properties.SetTexture(_SGT_ColorMap, historyColorRT);
				properties.SetTexture(_SGT_DepthMap, historyDepthRT);
				properties.SetFloat(_SGT_DepthFade, depthFade);

				var tintMat = clonedSettingsMaterial != null ? clonedSettingsMaterial : settingsMaterial;

				// Copies the tint only when the material defines it; otherwise any value left in
				// the block from earlier frames stays.
				if (tintMat.HasProperty(_SGT_Color))
				{
					properties.SetColor(_SGT_Color, tintMat.GetColor(_SGT_Color));
				}

				// Box spans 2×radius times the lossy scale around the object's position, then is
				// pulled inside the far clip distance.
				bounds = new Bounds(transform.position, lossyScale * radius * 2);

				properties.SetMatrix(_SGT_ObjectToWorld, Matrix4x4.identity);
				properties.SetMatrix(_SGT_WorldToObject, Matrix4x4.identity);
				bounds = ScaleToFarClipPlane(bounds, cam);
				// Draws a single procedural instance with the surface material, with no shadows,
				// using blended light probes and the object's layer.
				Graphics.DrawMeshInstancedProcedural(proxyMesh, 0, surfaceMaterial, bounds, 1, properties, ShadowCastingMode.Off, false, gameObject.layer, null, LightProbeUsage.BlendProbes, null);
			}
		}
	}
}

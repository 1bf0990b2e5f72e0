using CW.Common;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpaceGraphicsToolkit.Cloud
{
	/// <summary>This component allows you to apply rain or snow particles to nearby <b>SgtCloud</b> objects.</summary>
	[AddComponentMenu("Space Graphics Toolkit/SGT Cloud Precipitation")]
	public class SgtCloudPrecipitation : MonoBehaviour
	{
		/// <summary>If your cloud uses multiple layers, then this allows you to select which layer this rain/snow will effect. 0 = Innermost, 1 = 2nd, etc etc.</summary>
		public int CloudLayerIndex { set { cloudLayerIndex = value; } get { return cloudLayerIndex; } } [SerializeField]
		[Range(0, 3)] private int cloudLayerIndex;

		/// <summary>This allows you to set the material used to render the rain/snow particles.</summary>
		public Material Material { set { material = value; } get { return material; } } [SerializeField]
		private Material material;

		/// <summary>This allows you to adjust the maximum number of rain/snow particles that can be visible.</summary>
		public int Count { set { count = value; } get { return count; } } [SerializeField]
		private int count = 5000;

		/// <summary>This allows you to adjust the +- distance each particle can move around the cloud immediately in front of the camera.</summary>
		public float Range { set { range = value; } get { return range; } } [SerializeField]
		private float range = 10.0f;

		/// <summary>This allows you to adjust the cloud coverage threshold that causes rain/snow particles to begin appearing.</summary>
		public float CoverageThreshold { set { coverageThreshold = value; } get { return coverageThreshold; } } [SerializeField]
		[Range(0.0f, 1.0f)] private float coverageThreshold = 0.5f;

		/// <summary>This allows you to modify the texture used for rain particles.</summary>
		public Texture2D RainTex { set { rainTex = value; } get { return rainTex; } } [SerializeField]
		private Texture2D rainTex;

		/// <summary>This allows you to adjust the opacity of the rain.</summary>
		public float RainAmount { set { rainAmount = value; } get { return rainAmount; } } [SerializeField]
		[Range(0.0f, 10.0f)] private float rainAmount = 1.0f;

		/// <summary>This allows you to adjust the fall speed of rain.</summary>
		public float RainSpeed { set { rainSpeed = value; } get { return rainSpeed; } } [SerializeField]
		private float rainSpeed = 0.5f;

		/// <summary>This allows you to adjust the brightness of rain relative to the scene lighting.</summary>
		public float RainBrightness { set { rainBrightness = value; } get { return rainBrightness; } } [SerializeField]
		private float rainBrightness = 1.0f;

		/// <summary>This allows you to adjust the width of the rain.</summary>
		public float RainThickness { set { rainThickness = value; } get { return rainThickness; } } [SerializeField]
		private float rainThickness = 0.02f;

		/// <summary>This allows you to adjust the +- random length of the rain.</summary>
		public float RainLength { set { rainLength = value; } get { return rainLength; } } [SerializeField]
		private float rainLength = 0.2f;

		/// <summary>This allows you to modify the texture used for snow particles.</summary>
		public Texture2D SnowTex { set { snowTex = value; } get { return snowTex; } } [SerializeField]
		private Texture2D snowTex;

		/// <summary>This allows you to adjust the opacity of the snow.</summary>
		public float SnowAmount { set { snowAmount = value; } get { return snowAmount; } } [SerializeField]
		[Range(0.0f, 10.0f)] private float snowAmount = 1.0f;

		/// <summary>This allows you to adjust the fall speed of snow.</summary>
		public float SnowSpeed { set { snowSpeed = value; } get { return snowSpeed; } } [SerializeField]
		private float snowSpeed = 0.05f;

		/// <summary>This allows you to adjust the brightness of snow relative to the scene lighting.</summary>
		public float SnowBrightness { set { snowBrightness = value; } get { return snowBrightness; } } [SerializeField]
		private float snowBrightness = 1.0f;

		/// <summary>This allows you to adjust the size of the snow.</summary>
		public float SnowSize { set { snowSize = value; } get { return snowSize; } } [SerializeField]
		private float snowSize = 0.03f;

		/// <summary>This allows you to adjust the frequency at which snow sways left and right.</summary>
		public float SnowSwayFreq { set { snowSwayFreq = value; } get { return snowSwayFreq; } } [SerializeField]
		private float snowSwayFreq = 0.5f;

		/// <summary>This allows you to adjust the amplitude at which snow sways left and right.</summary>
		public float SnowSwayAmp { set { snowSwayAmp = value; } get { return snowSwayAmp; } } [SerializeField]
		private float snowSwayAmp = 2.0f;

		/// <summary>This allows you to adjust the depth below the outer radius of the cloud below which snow will no longer appear.</summary>
		public float SnowMinHeight { set { snowMinHeight = value; } get { return snowMinHeight; } } [SerializeField]
		private float snowMinHeight;

		/// <summary>This allows you to configure which layer(s) of colliders will block parts of the precipitation.</summary>
		public LayerMask DepthMask { set { depthMask = value; } get { return depthMask; } } [SerializeField]
		private LayerMask depthMask = -1;

		/// <summary>This allows you to adjust how far below the <b>SnowMinHeight</b> +- this value, snow will gradually fade out over.</summary>
		public float SnowMinHeightFalloff { set { snowMinHeightFalloff = value; } get { return snowMinHeightFalloff; } } [SerializeField]
		private float snowMinHeightFalloff = 100.0f;

		/// <summary>Should the precipitation mesh cast shadows?</summary>
		public bool CastShadows { set { castShadows = value; } get { return castShadows; } } [SerializeField]
		private bool castShadows;

		/// <summary>This allows you to multiply the velocity of the camera to stretch the precipitation (e.g. to simulate the wipers going) by this amount.</summary>
		public float CameraVelocityMultiplier { set { cameraVelocityMultiplier = value; } get { return cameraVelocityMultiplier; } } [SerializeField]
		private float cameraVelocityMultiplier = 0.01f;

		/// <summary>This allows you to cap the velocity of the camera when stretching the precipitation.</summary>
		public float CameraVelocityCap { set { cameraVelocityCap = value; } get { return cameraVelocityCap; } } [SerializeField]
		private float cameraVelocityCap = 25.0f;

		/// <summary>This allows you to fade the camera-velocity-stretching in/out over this long (based on the velocity-capped speed).</summary>
		public float CameraVelocityFade { set { cameraVelocityFade = value; } get { return cameraVelocityFade; } } [SerializeField]
		[Range(0.0f, 1.0f)] private float cameraVelocityFade = 0.25f;

		/// <summary>This method allows you to query the rain and snow amounts at a specific world point. All rain and snow particles will replicate this.</summary>
		/// <param name="worldPos">The world position to query the weather.</param>
		/// <param name="outRain">The rain (0..1) amount.</param>
		/// <param name="outSnow">The snow (0..1) amount.</param>
		public void GetWeatherIntensity(Vector3 worldPos, out float outRain, out float outSnow)
		{
			// Both amounts stay zero when there is no parent cloud or when its coverage texture is
			// not a Texture2D.
			outRain = 0.0f;
			outSnow = 0.0f;

			if (cachedCloud == null)
				return;

			var coverageTexture = cachedCloud.CoverageTex as Texture2D;

			if (coverageTexture == null)
				return;

			var localPosition = cachedCloud.transform.InverseTransformPoint(worldPos);
			var coverage   = 0.0f;

			// An unreadable texture leaves coverage at zero, and the remap below turns that into
			// no precipitation at any threshold.
			if (coverageTexture != null && coverageTexture.isReadable == true)
			{
				// Red is used when the layer index falls outside the cloud's layer list.
				var coverageChannel = SgtCloud.ChannelType.Red;

				if (cachedCloud.CloudLayers != null && cloudLayerIndex >= 0 && cloudLayerIndex < cachedCloud.CloudLayers.Count)
				{
					coverageChannel = cachedCloud.CloudLayers[cloudLayerIndex].SampleChannel;
				}

				// Only the direction from the cloud centre matters here, so every height along one
				// direction reads the same texel.
				var coordinate = SgtCloud.DirectionToEquirectangular(localPosition);
				var color      = coverageTexture.GetPixelBilinear(coordinate.x, coordinate.y);

				switch (coverageChannel)
				{
					case SgtCloud.ChannelType.Red:   coverage = color.r; break;
					case SgtCloud.ChannelType.Green: coverage = color.g; break;
					case SgtCloud.ChannelType.Blue:  coverage = color.b; break;
					case SgtCloud.ChannelType.Alpha: coverage = color.a; break;
				}
			}

			// Remaps coverage above the threshold to 0..1. For example, threshold 0.5 and coverage
			// 0.75 give 0.25 / 0.5 = 0.5. The 0.0001 floor prevents division by zero when the
			// threshold is 1.
			var coverageAmount = Mathf.Clamp01((coverage - this.coverageThreshold) / Mathf.Max(0.0001f, 1.0f - this.coverageThreshold));

			// Ground radius is the sky's inner mesh radius when a sky exists, otherwise the
			// cloud's inner radius.
			var coreRadius   = cachedCloud.Sky != null ? cachedCloud.Sky.InnerMeshRadius : cachedCloud.InnerRadius;
			var cloudCenter  = cachedCloud.transform.position;
			var rayDir       = (cloudCenter - worldPos).normalized;

			// A query at the exact cloud centre has no direction, so a fixed one keeps the raycast
			// valid.
			if (rayDir == Vector3.zero) rayDir = Vector3.down;

			var originDist   = Vector3.Distance(worldPos, cloudCenter);
			var surfaceHeight = 0.0f;

			// Casts from the query point toward the centre, no further than the centre, so the
			// first collider hit is the surface below. Its height above the ground radius decides
			// snow versus rain.
			if (Physics.Raycast(worldPos, rayDir, out RaycastHit hit, originDist, depthMask))
			{
				var hitDistance = Vector3.Distance(hit.point, cloudCenter);
				surfaceHeight   = Mathf.Max(0.0f, hitDistance - coreRadius);
			}

			// Without a hit the height stays 0, so with the default SnowMinHeight of 0 everything
			// falls as rain. For example, a surface 150 above the ground with SnowMinHeight 0 and
			// falloff 100 gives 1.5, which clamps to 1, so all snow.
			var snowShare = Mathf.Clamp01((surfaceHeight - this.snowMinHeight) / Mathf.Max(0.0001f, this.snowMinHeightFalloff));

			// Rain takes whatever share snow leaves, so the two always add to 1 before scaling.
			var rainShare = 1.0f - snowShare;

			// Without a matching layer, the midpoint between inner and outer radius is used.
			var layerMidpoint = 0.5f;

			if (cachedCloud.CloudLayers != null && cloudLayerIndex >= 0 && cloudLayerIndex < cachedCloud.CloudLayers.Count)
			{
				var cloudLayer = cachedCloud.CloudLayers[cloudLayerIndex];
				layerMidpoint = (cloudLayer.Bottom + cloudLayer.Top) * 0.5f;
			}

			// Bottom and Top act as fractions between InnerRadius and OuterRadius, and Mathf.Lerp
			// clamps them to that span.
			var layerRadius = Mathf.Lerp(cachedCloud.InnerRadius, cachedCloud.OuterRadius, layerMidpoint);
			var dist        = localPosition.magnitude;
			// The fade width is 10% of the gap between ground and layer; for example, ground 100
			// and layer 110 give 1. The floor keeps both smoothstep edges apart.
			var layerBlend  = Mathf.Max(0.0001f, layerRadius - coreRadius) * 0.1f;
			// Precipitation fades out below the ground radius and above the layer radius, and is
			// full strength in between.
			var innerMask   = ShaderSmoothStep(coreRadius - layerBlend, coreRadius, dist);
			var outerMask   = 1.0f - ShaderSmoothStep(layerRadius, layerRadius + layerBlend, dist);
			var layerMask   = innerMask * outerMask;

			// The amount sliders scale the result, so values above 1 are possible.
			outRain = coverageAmount * rainShare * rainAmount * layerMask;
			outSnow = coverageAmount * snowShare * snowAmount * layerMask;
		}

		/// <summary>
		/// This is the same curve as HLSL smoothstep. Equal edges would divide by zero, which the
		/// floor on layerBlend prevents.
		/// </summary>
		private float ShaderSmoothStep(float edge0, float edge1, float x)
		{
			float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
			return t * t * (3.0f - 2.0f * t);
		}

		/// <summary>If you modify the <b>Count</b> or <b>Range</b>, etc, then call this method to recreate the mesh at runtime.</summary>
		public void MarkMeshDirty()
		{
			// The next weather update finds a null mesh and rebuilds it from the current Count.
			DestroyImmediate(generatedMesh);
		}

		private static int _SGT_StretchDirection = Shader.PropertyToID("_SGT_StretchDirection");
		private static int _SGT_WrapSize = Shader.PropertyToID("_SGT_WrapSize");
		private static int _SGT_Offset = Shader.PropertyToID("_SGT_Offset");
		private static int _SGT_Brightness = Shader.PropertyToID("_SGT_Brightness");
		private static int _SGT_RainTex = Shader.PropertyToID("_SGT_RainTex");
		private static int _SGT_RainData = Shader.PropertyToID("_SGT_RainData");
		private static int _SGT_RainAmount = Shader.PropertyToID("_SGT_RainAmount");
		private static int _SGT_SnowTex = Shader.PropertyToID("_SGT_SnowTex");
		private static int _SGT_SnowData = Shader.PropertyToID("_SGT_SnowData");
		private static int _SGT_SnowSway = Shader.PropertyToID("_SGT_SnowSway");
		private static int _SGT_CameraVelocityData = Shader.PropertyToID("_SGT_CameraVelocityData");

		[System.NonSerialized]
		private Mesh generatedMesh;

		[System.NonSerialized]
		private MaterialPropertyBlock properties;

		/// <summary>
		/// Accumulates the movement of this transform, wrapped into 0..2*Range, and is sent to the
		/// shader as _SGT_Offset.
		/// </summary>
		[System.NonSerialized]
		private Vector3 offset;

		/// <summary>
		/// Starts at the origin, so the first check adds the whole position, wrapped.
		/// </summary>
		[System.NonSerialized]
		private Vector3 expectedPosition;

		[System.NonSerialized]
		private SgtCloud cachedCloud;

		protected virtual void OnEnable()
		{
			if (properties == null)
			{
				properties = new MaterialPropertyBlock();
			}

			// Without a parent cloud, HandleUpdateWeather is never subscribed, so none of the
			// shader values are set here.
			cachedCloud = GetComponentInParent<SgtCloud>();

			if (cachedCloud != null)
			{
				cachedCloud.OnUpdateWeather += HandleUpdateWeather;
			}

			GenerateMesh();

			// The built-in pipeline raises onPreCull and scriptable pipelines raise
			// beginCameraRendering, so subscribing to both covers either.
			Camera.onPreCull += HandleCameraPreRender;
			RenderPipelineManager.beginCameraRendering += HandleCameraPreRender;
		}

		protected virtual void OnDisable()
		{
			if (cachedCloud != null)
			{
				cachedCloud.OnUpdateWeather -= HandleUpdateWeather;
			}

			Camera.onPreCull -= HandleCameraPreRender;
			RenderPipelineManager.beginCameraRendering -= HandleCameraPreRender;
			DestroyImmediate(generatedMesh);
		}

		private void HandleUpdateWeather(Bounds bounds, Camera finalCamera)
		{
			if (cachedCloud == null)
				return;

			// Must run before _SGT_Offset is written, so the offset matches the current position.
			CheckPosition();

			var cloudPosition = (double3)(float3)transform.position;
			var camDir        = math.normalize((double3)(float3)finalCamera.transform.position - cloudPosition);
			var brightness    = CalculateBrightness(camDir);

			float outRain, outSnow;
			GetWeatherIntensity(finalCamera.transform.position, out outRain, out outSnow);

			// One side of the wrap box; for example, Range 10 gives 20 with a reciprocal of 0.05.
			var wrapSize = range * 2.0f;

			properties.SetFloat(_SGT_Brightness, brightness);
			properties.SetVector(_SGT_WrapSize, new Vector4(wrapSize, CwHelper.Reciprocal(wrapSize), 0.0f, 0.0f)); // Size of one side of the box, plus the reciprocal (for fast shader division)
			properties.SetVector(_SGT_Offset, offset);

			properties.SetTexture(_SGT_RainTex, rainTex != null ? rainTex : Texture2D.whiteTexture); // The sprite to draw
			properties.SetVector(_SGT_RainData, new Vector4(rainSpeed, rainBrightness, rainLength, rainThickness)); // Rain speed, brightness, length, thickness
			properties.SetFloat(_SGT_RainAmount, outRain);

			properties.SetTexture(_SGT_SnowTex, snowTex != null ? snowTex : Texture2D.whiteTexture); // The sprite to draw
			properties.SetVector(_SGT_SnowData, new Vector4(snowSpeed, snowBrightness, snowSize, outSnow)); // Snow speed, brightness, size, amount
			properties.SetVector(_SGT_SnowSway, new Vector4(snowSwayFreq, snowSwayAmp, 0.0f, 0.0f)); // Frequency, amplitude

			// The w component is left at 0.
			properties.SetVector(_SGT_CameraVelocityData, new Vector4(cameraVelocityMultiplier, cameraVelocityCap, cameraVelocityFade));

			// Rebuilds the mesh after MarkMeshDirty or OnDisable destroyed it.
			if (generatedMesh == null)
			{
				GenerateMesh();
			}
		}

		private float CalculateBrightness(double3 camNormal)
		{
			var brightness = 0.0f;

			if (cachedCloud != null && cachedCloud.Sky != null)
			{
				// Light is full when the dot product with the light direction is 0.1 or more, and
				// none at -0.1 or less. At 0 the value is half the intensity. Without a sky,
				// brightness stays 0.
				var brightnessLight  =  math.smoothstep(0.0f, 1.0f, math.saturate(math.dot((float3)camNormal, (float3)cachedCloud.Sky.LightDirection) * 5.0f + 0.5f)) * cachedCloud.Sky.LightIntensity;

				brightness += brightnessLight;
			}

			return brightness;
		}

		private void CheckPosition()
		{
			var position = transform.position;

			if (expectedPosition != position)
			{
				offset           += position - expectedPosition;
				// With Range 10, an offset of 23 becomes 3 and an offset of -2 becomes 18.
				offset.x          = Mathf.Repeat(offset.x, range * 2.0f);
				offset.y          = Mathf.Repeat(offset.y, range * 2.0f);
				offset.z          = Mathf.Repeat(offset.z, range * 2.0f);
				expectedPosition  = position;
			}
		}

		private void HandleCameraPreRender(ScriptableRenderContext context, Camera camera)
		{
			HandleCameraPreRender(camera);
		}

		private void HandleCameraPreRender(Camera camera)
		{
			// Nothing is drawn between MarkMeshDirty and the next weather update, or when no
			// material is set.
			if (generatedMesh != null && material != null)
			{
				var dir = Vector3.Normalize(transform.position - camera.transform.position);

				// A camera at this object's position gives no direction, so down is used.
				if (dir.sqrMagnitude == 0.0f)
				{
					dir = Vector3.down;
				}

				properties.SetVector(_SGT_StretchDirection, dir);

				// Drawn per camera at that camera's position, so the particle box always surrounds
				// the viewer.
				Graphics.DrawMesh(generatedMesh, Matrix4x4.Translate(camera.transform.position), material, gameObject.layer, camera, 0, properties, castShadows, false);
			}
		}

		private void GenerateMesh()
		{
			// Each particle needs four corners and two triangles; for example, 5000 particles need
			// 20000 vertices and 30000 indices.
			var verts   = new Vector3[count * 4];
			var texcs   = new Vector4[count * 4];
			var indices = new int[count * 6];

			for (var j = 0; j < count; j++)
			{
				// Centres lie in a unit cube around the draw origin. All four corners share one
				// centre, so any visible size must come from the shader using the corner signs in
				// the UVs.
				var center = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f));
				var random = Random.value;

				verts[j * 4    ] = center;
				verts[j * 4 + 1] = center;
				verts[j * 4 + 2] = center;
				verts[j * 4 + 3] = center;

				// The xy components are the corner sign, z is plus or minus 0.5, and w is one
				// random value shared by the whole particle.
				texcs[j * 4    ] = new Vector4(-1.0f,  1.0f, 0.5f, random);
				texcs[j * 4 + 1] = new Vector4( 1.0f,  1.0f,-0.5f, random);
				texcs[j * 4 + 2] = new Vector4(-1.0f, -1.0f, 0.5f, random);
				texcs[j * 4 + 3] = new Vector4( 1.0f, -1.0f,-0.5f, random);

				// Triangles (0,1,2) and (3,2,1) form the quad.
				indices[j * 6    ] = j * 4;
				indices[j * 6 + 1] = j * 4 + 1;
				indices[j * 6 + 2] = j * 4 + 2;
				indices[j * 6 + 3] = j * 4 + 3;
				indices[j * 6 + 4] = j * 4 + 2;
				indices[j * 6 + 5] = j * 4 + 1;
			}

			generatedMesh = new Mesh();
			generatedMesh.hideFlags = HideFlags.HideAndDontSave | HideFlags.NotEditable;
			// 32-bit indices are needed once Count exceeds 16384, since 16-bit indices reach only
			// vertex 65535.
			generatedMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			generatedMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100.0f); // Make the bounds large enough that it never needs to be culled
			generatedMesh.SetVertices(verts);
			generatedMesh.SetUVs(0, texcs);
			generatedMesh.SetTriangles(indices, 0);
		}
	}
}

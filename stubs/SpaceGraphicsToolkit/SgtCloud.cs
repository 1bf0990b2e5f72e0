// Stands in for the planet-rendering asset's SgtCloud: a cloud shell around its transform, with coverage layers, an optional sky and a per-camera weather event.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpaceGraphicsToolkit.Cloud
{
	/// <summary>A cloud shell between <b>InnerRadius</b> and <b>OuterRadius</b> around this transform. Each frame it raises <b>OnUpdateWeather</b> once for every camera.</summary>
	public class SgtCloud : MonoBehaviour
	{
		/// <summary>The channel of <b>CoverageTex</b> that a layer reads its coverage from.</summary>
		public enum ChannelType
		{
			Red,
			Green,
			Blue,
			Alpha
		}

		/// <summary>One layer of the shell.</summary>
		[Serializable]
		public class CloudLayer
		{
			/// <summary>The coverage channel of this layer.</summary>
			public ChannelType SampleChannel;

			/// <summary>The bottom of the layer, as a fraction between InnerRadius (0) and OuterRadius (1).</summary>
			public float Bottom;

			/// <summary>The top of the layer, as a fraction between InnerRadius (0) and OuterRadius (1).</summary>
			public float Top = 1.0f;
		}

		/// <summary>The sky the cloud sits in: its ground radius and its light.</summary>
		public class SkyInfo
		{
			/// <summary>The radius of the ground under the sky.</summary>
			public float InnerMeshRadius;

			/// <summary>The direction towards the light, normalized.</summary>
			public Vector3 LightDirection = Vector3.up;

			/// <summary>The brightness of the light.</summary>
			public float LightIntensity = 1.0f;
		}

		/// <summary>The equirectangular coverage map; each layer reads one of its channels.</summary>
		public Texture CoverageTex { set { coverageTex = value; } get { return coverageTex; } } [SerializeField]
		private Texture coverageTex;

		/// <summary>The layers, innermost first.</summary>
		public List<CloudLayer> CloudLayers { set { cloudLayers = value; } get { return cloudLayers; } } [SerializeField]
		private List<CloudLayer> cloudLayers = new List<CloudLayer>();

		/// <summary>The radius of the bottom of the shell.</summary>
		public float InnerRadius { set { innerRadius = value; } get { return innerRadius; } } [SerializeField]
		private float innerRadius = 1.0f;

		/// <summary>The radius of the top of the shell.</summary>
		public float OuterRadius { set { outerRadius = value; } get { return outerRadius; } } [SerializeField]
		private float outerRadius = 1.1f;

		/// <summary>The sky around the cloud, or null when it has none.</summary>
		public SkyInfo Sky { set { sky = value; } get { return sky; } }
		private SkyInfo sky;

		/// <summary>Raised once a frame for every camera, with the world bounds of the shell.</summary>
		public event Action<Bounds, Camera> OnUpdateWeather;

		/// <summary>Maps a direction from the cloud centre to equirectangular coordinates: x is the longitude (0..1 around the Y axis, 0.5 along +X), y the latitude (0 at the south pole, 1 at the north pole).</summary>
		public static Vector2 DirectionToEquirectangular(Vector3 direction)
		{
			var length = direction.magnitude;

			// A zero direction has no angle, so it maps to the centre of the map.
			if (length == 0.0f)
			{
				return new Vector2(0.5f, 0.5f);
			}

			var longitude = Mathf.Atan2(direction.z, direction.x);
			var latitude  = Mathf.Asin(Mathf.Clamp(direction.y / length, -1.0f, 1.0f));

			return new Vector2(longitude / (Mathf.PI * 2.0f) + 0.5f, latitude / Mathf.PI + 0.5f);
		}

		protected virtual void LateUpdate()
		{
			if (OnUpdateWeather == null)
				return;

			var bounds = new Bounds(transform.position, Vector3.one * (outerRadius * 2.0f));

			foreach (var camera in FindObjectsOfType<Camera>())
			{
				if (camera.isActiveAndEnabled == true)
				{
					OnUpdateWeather(bounds, camera);
				}
			}
		}
	}
}

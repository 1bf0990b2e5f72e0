// Stands in for the planet-rendering asset's SgtSphereLandscape: a spherical landscape of a given radius, its albedo and the cameras it is seen from.
using UnityEngine;

namespace SpaceGraphicsToolkit.Landscape
{
	/// <summary>A landscape wrapped around a sphere centred on this transform.</summary>
	public class SgtSphereLandscape : SgtLandscape
	{
		/// <summary>The radius of the sphere before features add their heights.</summary>
		public double Radius { set { radius = value; } get { return radius; } } [SerializeField]
		private double radius = 1.0;

		/// <summary>The colour texture wrapped around the sphere.</summary>
		public Texture AlbedoTex { set { albedoTex = value; } get { return albedoTex; } } [SerializeField]
		private Texture albedoTex;

		/// <summary>Should features that can, give each point a normal from the geometry they add?</summary>
		public bool UseGeometryNormals { set { useGeometryNormals = value; } get { return useGeometryNormals; } } [SerializeField]
		private bool useGeometryNormals;

		/// <summary>Gives the world position of the first camera the landscape is seen from, or returns false when there is none.</summary>
		public bool TryGetFirstObserverWorldPosition(ref Vector3 position)
		{
			foreach (var camera in FindObjectsOfType<Camera>())
			{
				if (camera.isActiveAndEnabled == true)
				{
					position = camera.transform.position;

					return true;
				}
			}

			return false;
		}
	}
}

// Stands in for the planet-rendering asset's CwHelper: the small shared helpers its components call.
using UnityEngine;

namespace CW.Common
{
	public static class CwHelper
	{
		/// <summary>Returns 1 / value, or 0 for 0 so that callers never divide by zero.</summary>
		public static float Reciprocal(float value)
		{
			return value != 0.0f ? 1.0f / value : 0.0f;
		}

		/// <summary>Clones the source material under the given name, kept out of saved scenes.</summary>
		public static Material CreateTempMaterial(string name, Material source)
		{
			var material = new Material(source);

			material.name      = name;
			material.hideFlags = HideFlags.DontSave;

			return material;
		}

		/// <summary>Destroys the object the way the current mode allows: at the end of the frame in play mode, at once otherwise.</summary>
		public static void Destroy(Object o)
		{
			if (o == null)
				return;

			if (Application.isPlaying == true)
			{
				Object.Destroy(o);
			}
			else
			{
				Object.DestroyImmediate(o);
			}
		}
	}
}

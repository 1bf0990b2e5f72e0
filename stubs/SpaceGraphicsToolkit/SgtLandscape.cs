// Stands in for the planet-rendering asset's SgtLandscape: the base of a landscape whose features add heights to batches of surface points.
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace SpaceGraphicsToolkit.Landscape
{
	/// <summary>The base of every landscape. Its mesh belongs to the renderer, which draws nothing here.</summary>
	public abstract class SgtLandscape : MonoBehaviour
	{
		/// <summary>A batch of surface points: features add to <b>Heights</b> for each unit vector in <b>Directions</b>, in jobs chained on <b>Handle</b>.</summary>
		public class PendingPoints
		{
			/// <summary>Unit vectors from the landscape centre, in its local space.</summary>
			public NativeArray<double3> Directions;

			/// <summary>The height of each point, in landscape units, that features add to.</summary>
			public NativeArray<double> Heights;

			/// <summary>The last job writing this batch; each feature schedules after it and stores its own.</summary>
			public JobHandle Handle { get; set; }
		}

		/// <summary>A triangle of the landscape's subdivision.</summary>
		public struct Triangle
		{
			/// <summary>How many times the base triangle was split to give this one (0 = base).</summary>
			public int Depth;
		}

		/// <summary>The points of one triangle, which may also carry a surface normal for each point.</summary>
		public class PendingTriangle : PendingPoints
		{
			/// <summary>The triangle these points belong to.</summary>
			public Triangle Triangle;

			private NativeArray<float4> surfaceNormals;

			/// <summary>Returns the normal array (one per direction, xyz = normal), created on first call.</summary>
			public NativeArray<float4> RequireSurfaceNormals()
			{
				if (surfaceNormals.IsCreated == false)
				{
					surfaceNormals = new NativeArray<float4>(Directions.Length, Allocator.Persistent);
				}

				return surfaceNormals;
			}
		}

		/// <summary>Asks for the mesh to be built again from the features. Drawing is inert here, so there is no mesh to rebuild.</summary>
		public void MarkForRebuild()
		{
		}
	}
}

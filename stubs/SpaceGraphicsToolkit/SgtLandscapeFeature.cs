// Stands in for the planet-rendering asset's SgtLandscapeFeature: a child of a landscape that shapes it through the hooks the landscape calls.
using UnityEngine;

namespace SpaceGraphicsToolkit.Landscape
{
	/// <summary>The base of every feature. A feature sits under its landscape and adds to its points in <b>ScheduleCpu</b>.</summary>
	public abstract class SgtLandscapeFeature : MonoBehaviour
	{
		/// <summary>The landscape found among this object's parents when the feature was enabled.</summary>
		[System.NonSerialized]
		protected SgtLandscape cachedLandscape;

		/// <summary>Called when the landscape gathers the textures its features use.</summary>
		public virtual void RegisterTextures()
		{
		}

		/// <summary>Called before the landscape schedules a rebuild.</summary>
		public virtual void Prepare()
		{
		}

		/// <summary>Called when the landscape releases what its features prepared.</summary>
		public virtual void Dispose()
		{
		}

		/// <summary>Schedules the jobs that add this feature's heights to the pending points, chained on <b>pending.Handle</b>.</summary>
		public virtual void ScheduleCpu(SgtLandscape.PendingPoints pending)
		{
		}

		/// <summary>Asks the landscape to rebuild with this feature's current state.</summary>
		public void MarkForRebuild()
		{
			if (cachedLandscape != null)
			{
				cachedLandscape.MarkForRebuild();
			}
		}

		protected virtual void OnEnable()
		{
			cachedLandscape = GetComponentInParent<SgtLandscape>();

			MarkForRebuild();
		}

		protected virtual void OnDisable()
		{
			MarkForRebuild();
		}
	}
}

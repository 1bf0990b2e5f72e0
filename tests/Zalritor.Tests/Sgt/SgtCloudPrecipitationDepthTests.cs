/*
 * Checks that SgtCloudPrecipitationDepth spends a fixed number of rays a second, one camera
 * pre-cull at a time, carrying the fractional ray into the next frame. updateIndex counts the rays
 * cast so far and updateAccumulator keeps the leftover fraction; both are private and read through
 * reflection.
 */
using System.Reflection;
using SpaceGraphicsToolkit.Cloud;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Zalritor.Tests.Sgt
{
	[Collection("Engine")]
	public class SgtCloudPrecipitationDepthTests
	{
		[Fact]
		public void DepthGridCastsItsRayBudgetAndCarriesTheRemainder()
		{
			Engine.Boot();
			// One frame of 1/60 s sets the frame time the per-frame budget is taken from.
			Engine.Step(1, 1f / 60f);
			var camera = new GameObject("Camera").AddComponent<Camera>();
			// The camera sits at 990, between the cloud's inner radius of 900 and outer radius of
			// 1100.
			camera.transform.position = new Vector3(0f, 990f, 0f);
			var cloud = new GameObject("Cloud").AddComponent<SgtCloud>();
			cloud.InnerRadius = 900f;
			cloud.OuterRadius = 1100f;
			var depth = new GameObject("Depth").AddComponent<SgtCloudPrecipitationDepth>();
			depth.transform.SetParent(cloud.transform, false);
			var index = typeof(SgtCloudPrecipitationDepth).GetField("updateIndex", BindingFlags.NonPublic | BindingFlags.Instance);
			var accumulator = typeof(SgtCloudPrecipitationDepth).GetField("updateAccumulator", BindingFlags.NonPublic | BindingFlags.Instance);

			// 500 rays a second at 60 frames a second: 8 rays, then 8 more with 0.67 left, then 9 with nothing left.
			Camera.onPreCull(camera);
			Assert.Equal(8, (int)index.GetValue(depth));
			Assert.Equal(1f / 3f, (float)accumulator.GetValue(depth), 3);

			Camera.onPreCull(camera);
			Camera.onPreCull(camera);
			// Three frames cast 8 + 8 + 9 = 25 rays in all.
			Assert.Equal(25, (int)index.GetValue(depth));
			Assert.Equal(0f, (float)accumulator.GetValue(depth), 3);
		}
	}
}

/*
 * Checks three parts of SgtVolumeRenderer: the checkerboard phase order, the scaling of bounds
 * into the camera's far plane, and the quad cropped to the view. The private methods are reached
 * through reflection, and the public ScaleToFarClipPlane is called directly. Volume is the empty
 * subclass added as the component under test.
 */
using System.Linq;
using System.Reflection;
using SpaceGraphicsToolkit.Volumetrics;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Zalritor.Tests.Sgt
{
	[Collection("Engine")]
	public class SgtVolumeRendererTests
	{
		sealed class Volume : SgtVolumeRenderer
		{
		}

		/// <summary>
		/// Looked up once and shared by every case of the theory.
		/// </summary>
		static readonly MethodInfo checkerPhase = typeof(SgtVolumeRenderer).GetMethod("CheckerPhase", BindingFlags.NonPublic | BindingFlags.Static);

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		[InlineData(4)]
		[InlineData(5)]
		public void CheckerPhaseVisitsEveryCellOncePerCycle(int checkerboard)
		{
			var cells = checkerboard * checkerboard;
			// For a board of 3, frames 1 to 9 must give the phases 0 to 8 in some order, so each
			// cell is visited once per cycle of nine frames.
			var phases = Enumerable.Range(1, cells).Select(frame => (int)checkerPhase.Invoke(null, new object[] { frame, checkerboard })).ToArray();

			Assert.Equal(Enumerable.Range(0, cells), phases.OrderBy(p => p));
		}

		[Fact]
		public void ScaleToFarClipPlanePullsDeepBoundsInsideTheFarPlane()
		{
			Engine.Boot();
			var camera = new GameObject("Camera").AddComponent<Camera>();
			camera.farClipPlane = 1000f;

			// The deepest point is 4000 away, so the ratio is 0.25.
			var scaled = SgtVolumeRenderer.ScaleToFarClipPlane(new Bounds(new Vector3(0f, 0f, 3500f), Vector3.one * 1000f), camera);
			// These bounds reach only z = 550, inside the far plane of 1000, and must come back
			// unchanged.
			var inside = new Bounds(new Vector3(0f, 0f, 500f), Vector3.one * 100f);

			// Every value is scaled by 0.25: the centre 3500 becomes 875 and the size 1000 becomes
			// 250.
			Assert.Equal(875f, scaled.center.z, 3);
			Assert.Equal(250f, scaled.size.x, 3);
			Assert.Equal(inside, SgtVolumeRenderer.ScaleToFarClipPlane(inside, camera));
		}

		[Fact]
		public void CroppedQuadCoversTheWholeViewFromInsideAndNothingBehind()
		{
			Engine.Boot();
			var camera = new GameObject("Camera").AddComponent<Camera>();
			// A vertical field of view of 90 degrees gives a half-height equal to the depth, so at
			// depth 1000 the quad spans y from -1000 to 1000 and x out to 1000 times the aspect.
			camera.fieldOfView = 90f;
			camera.nearClipPlane = 1f;
			camera.farClipPlane = 5000f;
			var volume = new GameObject("Volume").AddComponent<Volume>();
			var crop = typeof(SgtVolumeRenderer).GetMethod("CalculateCroppedQuad", BindingFlags.NonPublic | BindingFlags.Instance);
			var corners = new Vector3[4];

			// Inside the sphere the quad fills the view at the sphere's far depth (radius 1000).
			Assert.True((bool)crop.Invoke(volume, new object[] { camera, corners }));
			var x = 1000f * camera.aspect;
			var expected = new[] { new Vector3(-x, -1000f, 1000f), new Vector3(x, -1000f, 1000f), new Vector3(x, 1000f, 1000f), new Vector3(-x, 1000f, 1000f) };
			// Corners run bottom-left, bottom-right, top-right, top-left, and each must lie within
			// 0.5 of its expected point.
			for (var i = 0; i < 4; i++) Assert.True(Vector3.Distance(expected[i], corners[i]) < 0.5f, $"corner {i}: {corners[i]}");

			// A sphere wholly behind the camera gives no quad.
			volume.transform.position = new Vector3(0f, 0f, -3000f);
			// The same call now returns false, and the test does not check the corners.
			Assert.False((bool)crop.Invoke(volume, new object[] { camera, corners }));
		}
	}
}

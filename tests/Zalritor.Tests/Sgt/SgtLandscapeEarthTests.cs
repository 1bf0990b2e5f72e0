using System;
using System.IO;
using SpaceGraphicsToolkit;
using SpaceGraphicsToolkit.Landscape;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Sgt
{
	[Collection("Engine")]
	public sealed class SgtLandscapeEarthTests : IDisposable
	{
		const double Radius = 1000.0;
		readonly string folder = Path.Combine(Path.GetTempPath(), "sgt-earth-" + Guid.NewGuid().ToString("N"));

		public SgtLandscapeEarthTests()
		{
			// Global level 6 (8 tiles around): 200 m around the point (0.5, 0.5), 300 m in the tile above it.
			foreach (var (x, y) in new[] { (3, 3), (4, 3), (3, 4), (4, 4) }) Tile(6, x, y, 2, 32868);
			Tile(6, 4, 5, 2, 32918);
			// Level 3 (64 tiles around): 2000 m at (32, 32), a zero tile east of it, and nothing west of it.
			Tile(3, 32, 32, 2, 33768);
			Tile(3, 33, 32, 0, 0);
		}

		public void Dispose() => Directory.Delete(folder, true);

		void Tile(int level, int x, int y, int resolution, ushort raw)
		{
			var bytes = new byte[resolution * resolution * 2];
			for (var i = 0; i < bytes.Length; i += 2) { bytes[i] = (byte)raw; bytes[i + 1] = (byte)(raw >> 8); }
			Directory.CreateDirectory(Path.Combine(folder, level.ToString()));
			File.WriteAllBytes(Path.Combine(folder, level.ToString(), $"{x}_{y}.bin"), bytes);
		}

		// The unit direction whose Mercator coordinates are (u, v).
		static double3 Direction(double u, double v)
		{
			var longitude = (u - 0.5) * Math.PI * 2.0;
			var y = Math.Tanh((v - 0.5) * Math.PI * 2.0);
			var r = Math.Sqrt(1.0 - y * y);
			return new double3(r * Math.Cos(longitude), y, r * Math.Sin(longitude));
		}

		// Metres of relief the feature adds at each direction.
		static double[] Elevations(SgtLandscapeEarth earth, params double3[] directions)
		{
			var pending = new SgtLandscape.PendingPoints
			{
				Directions = new NativeArray<double3>(directions, Allocator.Persistent),
				Heights = new NativeArray<double>(directions.Length, Allocator.Persistent),
			};
			earth.ScheduleCpu(pending);
			pending.Handle.Complete();
			var metres = new double[directions.Length];
			for (var i = 0; i < metres.Length; i++) metres[i] = Math.Round(pending.Heights[i] * 6371000.0 / Radius, 3);
			pending.Directions.Dispose();
			pending.Heights.Dispose();
			return metres;
		}

		static SgtLandscapeEarth Earth(string folder)
		{
			var planet = new GameObject("Planet").AddComponent<SgtSphereLandscape>();
			planet.Radius = Radius;
			var go = new GameObject("Earth");
			go.transform.SetParent(planet.transform, false);
			var earth = go.AddComponent<SgtLandscapeEarth>();
			earth.SetDataFolder(folder);
			return earth;
		}

		[Fact]
		public void GlobalTilesGiveElevationsAtTheirMercatorPlace()
		{
			Engine.Boot();
			var earth = Earth(folder);

			Frames.Until(() => earth.Revision > 0, "the tiles", 0.1f);

			Assert.Null(earth.LastError);
			Assert.Equal(6, earth.CurrentDetailLevel);
			// (1, 0, 0) is the centre of the map, and 55.8° north (v = 5.5 / 8) lies in the 300 m row.
			Assert.Equal(new[] { 200.0, 300.0, 0.0 }, Elevations(earth, new double3(1.0, 0.0, 0.0), Direction(4.5 / 8, 5.5 / 8), new double3(-1.0, 0.0, 0.0)));
		}

		[Fact]
		public void ObserverAltitudeChoosesTheDetailLevel()
		{
			Engine.Boot();
			var camera = new GameObject("Camera").AddComponent<Camera>();
			// 70 units up is 11 half-widths of a finest tile (1000 * 2π / 512 / 2), so level 3.
			camera.transform.position = new Vector3((float)Radius + 70f, 0f, 0f);
			var earth = Earth(folder);

			Frames.Until(() => earth.CurrentDetailLevel == 3, "detail level 3", 0.1f);

			Assert.Null(earth.LastError);
			// The level 3 tile, the empty tile beside it (0 m, not the 200 m under it), and the missing one (the 200 m under it).
			Assert.Equal(new[] { 2000.0, 0.0, 200.0 }, Elevations(earth, Direction(32.5 / 64, 32.5 / 64), Direction(33.5 / 64, 32.5 / 64), Direction(31.5 / 64, 32.5 / 64)));
			UnityEngine.Object.Destroy(camera.gameObject);
		}

		[Fact]
		public void UnreadableDataIsReported()
		{
			Engine.Boot();
			var earth = Earth(folder + "-missing");

			Frames.Until(() => earth.LastError != null, "the error", 0.1f);

			Assert.Contains("not found", earth.LastError);
			Assert.Equal(0, earth.Revision);
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SpaceGraphicsToolkit
{
	// On-disk layout of an Earth data folder: "<level>/<x>_<y>.bin" is one elevation tile, for levels 0 (finest) to 6
	// (global, read whole); level L has Width(L) = 8 << (6 - L) tiles on each side of the Mercator square, x along u from
	// the -X axis and y along v from the southern row South(L) = 0 to North(L) = Width(L); a tile holds res×res
	// little-endian ushort samples, row-major from its south-west corner, one res per level, where 32768 means 0 m (steps
	// of 0.5 m at level 0, 1 m at level 1, 2 m above); an empty file is a resident zero tile, a missing file defers to the
	// coarser level; the optional "albedo.png" is the colour image of the whole globe.
	public static class EarthTilePack
	{
		public const int GlobalLevel = 6;

		public static int Width(int level) => 8 << (GlobalLevel - level);

		public static int South(int level) => 0;

		public static int North(int level) => Width(level);

		/// <summary>Packs a tile address into one int: level from bit 22, y from bit 11, x (wrapped around the globe) below.</summary>
		public static int Key(int level, int x, int y)
		{
			int width = Width(level);
			x = ((x % width) + width) % width;
			return (level << 22) | (y << 11) | x;
		}

		/// <summary>The detail wanted: a tile of one level. Level 6 always means the global window (6, 0, 0).</summary>
		public readonly struct Window : IEquatable<Window>
		{
			public readonly int Level;
			public readonly int X;
			public readonly int Y;

			public Window(int level, int x, int y)
			{
				Level = level;
				X = x;
				Y = y;
			}

			public bool Equals(Window other) => Level == other.Level && X == other.X && Y == other.Y;

			public override bool Equals(object obj) => obj is Window other && Equals(other);

			public override int GetHashCode() => (Level * 397 ^ X) * 397 ^ Y;
		}

		/// <summary>The tiles read for one window. A null tile is known to be missing, an empty one is a zero tile.</summary>
		public sealed class Snapshot
		{
			public byte[] Albedo { get; set; }
			public Dictionary<int, ushort[]> Tiles { get; } = new Dictionary<int, ushort[]>();
			public int[] Resolutions { get; } = new int[GlobalLevel + 1];
			public int Reads { get; internal set; }
		}

		/// <summary>
		/// Reads every tile of level 6, and for each level from the window's up to 5, the window's tile (shifted to that
		/// level) and two tiles around it. Tiles the previous snapshot holds are taken from it, not read again.
		/// </summary>
		public static Snapshot ReadWindow(string folder, Window window, Snapshot previous, CancellationToken token)
		{
			if (Directory.Exists(folder) == false) throw new DirectoryNotFoundException($"Earth data folder not found: {folder}");
			var snapshot = new Snapshot();
			string albedo = Path.Combine(folder, "albedo.png");
			// The albedo is wanted once a dataset, with its first window.
			if (previous == null && File.Exists(albedo)) snapshot.Albedo = File.ReadAllBytes(albedo);
			for (int y = South(GlobalLevel); y < North(GlobalLevel); ++y)
				for (int x = 0; x < Width(GlobalLevel); ++x) Fetch(folder, GlobalLevel, x, y, previous, snapshot, token);
			for (int level = window.Level; level < GlobalLevel; ++level)
			{
				int delta = level - window.Level;
				int centreX = window.X >> delta;
				int centreY = window.Y >> delta;
				for (int y = Math.Max(centreY - 2, South(level)); y <= Math.Min(centreY + 2, North(level) - 1); ++y)
					for (int x = centreX - 2; x <= centreX + 2; ++x) Fetch(folder, level, x, y, previous, snapshot, token);
			}
			return snapshot;
		}

		static void Fetch(string folder, int level, int x, int y, Snapshot previous, Snapshot snapshot, CancellationToken token)
		{
			int key = Key(level, x, y);
			if (snapshot.Tiles.ContainsKey(key)) return;
			token.ThrowIfCancellationRequested();
			string path = Path.Combine(folder, level.ToString(), $"{key & 0x7FF}_{y}.bin");
			if (previous == null || previous.Tiles.TryGetValue(key, out ushort[] tile) == false)
			{
				tile = File.Exists(path) ? Decode(File.ReadAllBytes(path), path) : null;
				if (tile != null) snapshot.Reads++;
			}
			if (tile != null && tile.Length > 0)
			{
				int resolution = (int)Math.Round(Math.Sqrt(tile.Length));
				int known = snapshot.Resolutions[level];
				if (known != 0 && known != resolution) throw new InvalidDataException($"{path} is {resolution}×{resolution}, but level {level} is {known}×{known}");
				snapshot.Resolutions[level] = resolution;
			}
			snapshot.Tiles.Add(key, tile);
		}

		static ushort[] Decode(byte[] bytes, string path)
		{
			int count = bytes.Length / 2;
			int resolution = (int)Math.Round(Math.Sqrt(count));
			if ((bytes.Length & 1) != 0 || resolution * resolution != count) throw new InvalidDataException($"{path} is not a square tile of 16-bit samples ({bytes.Length} bytes)");
			var samples = new ushort[count];
			for (int i = 0; i < count; ++i) samples[i] = (ushort)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
			return samples;
		}
	}
}

/*
 * Streams Earth elevation tiles from a folder on a background task and adds them as radial relief
 * to a parent sphere landscape, with optional normals, using Burst jobs. In play mode, Tick runs
 * every frame. It picks a tile window from the observer's altitude and position, starts
 * EarthTilePack.ReadWindow through Task.Run, and later passes the finished snapshot to Publish.
 * Publish copies the snapshot into native containers and marks the sphere for rebuild. ScheduleCpu
 * reads those containers and the published window through an ElevationSampler, chaining jobs onto
 * each pending handle. It records the handles in readers so ReleaseNativeData can complete them
 * before disposing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SpaceGraphicsToolkit.Landscape;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpaceGraphicsToolkit
{
	[ExecuteAlways]
	[DisallowMultipleComponent]
	[AddComponentMenu("Space Graphics Toolkit/SGT Landscape Earth")]
	public sealed class SgtLandscapeEarth : SgtLandscapeFeature
	{
		/// <summary>
		/// Samples are in metres, so ScheduleCpu uses this to scale them to planet units: a sphere
		/// radius of 6371 gives 0.001 units per metre before exaggeration.
		/// </summary>
		const double EarthRadiusMetres = 6371000.0;

		/// <summary>
		/// Maps a tile key to the tile's first index in samples, or to -1 for a tile read with no
		/// samples.
		/// </summary>
		NativeParallelHashMap<int, int> offsets;
		/// <summary>
		/// Indexed by level; a zero entry makes SampleHeight skip that level.
		/// </summary>
		NativeArray<int> resolutions;
		NativeArray<ushort> samples;
		/// <summary>
		/// Combined handle of every scheduled job that reads offsets, resolutions or samples.
		/// </summary>
		JobHandle readers;
		Task<EarthTilePack.Snapshot> loading;
		CancellationTokenSource cancellation;
		EarthTilePack.Snapshot current;
		/// <summary>
		/// Window of the latest read started; published is the window of the snapshot now in the
		/// native containers.
		/// </summary>
		EarthTilePack.Window requested;
		EarthTilePack.Window published;
		/// <summary>
		/// Set once a read of requested has started, so a failed read is not retried until the
		/// desired window changes.
		/// </summary>
		bool attempted;
		/// <summary>
		/// Real time before which a finished read is not published, limiting publishes to one per
		/// half second.
		/// </summary>
		double nextPublication;
		string activeFolder;
		Texture2D generatedAlbedo;

		[SerializeField] [Tooltip("Absolute local folder or a folder relative to StreamingAssets.")]
		private string dataFolder = "PlanetForgeEarth";

		[SerializeField] [Min(0f)] [Tooltip("Multiply radial relief after converting metres to planet units.")]
		private float elevationExaggeration = 1f;

		public string DataFolder => dataFolder;
		public int CurrentDetailLevel { get; private set; } = EarthTilePack.GlobalLevel;
		public int ResidentTiles => offsets.IsCreated ? offsets.Count() : 0;
		public int LastTileReads { get; private set; }
		public int Revision { get; private set; }
		public string LastError { get; private set; }

		public void SetDataFolder(string folder)
		{
			dataFolder = folder;
			// ReloadDataset clears activeFolder, so the next Tick starts reading the new folder.
			ReloadDataset();
		}

		[ContextMenu("Reload Earth Dataset")]
		public void ReloadDataset()
		{
			ResetDataset();
			MarkForRebuild();
		}

		public override void RegisterTextures()
		{
		}

		public override void Prepare()
		{
		}

		public override void Dispose()
		{
		}

		protected override void OnEnable()
		{
			base.OnEnable();
		}

		protected override void OnDisable()
		{
			ResetDataset();
			base.OnDisable();
		}

		private void Update()
		{
			if (Application.IsPlaying(gameObject)) Tick();
		}

		void Tick()
		{
			// Works only while this component is a direct child of a sphere landscape.
			if (!(cachedLandscape is SgtSphereLandscape sphere) || transform.parent != sphere.transform) return;
			if (activeFolder != dataFolder)
			{
				ResetDataset();
				activeFolder = dataFolder;
				// Each folder gets a fresh token; ResetDataset cancels and disposes the old one.
				cancellation = new CancellationTokenSource();
				sphere.MarkForRebuild();
			}

			if (string.IsNullOrWhiteSpace(activeFolder)) return;
			// The first read always fetches the global window; later reads follow the observer.
			var desired = current == null ? new EarthTilePack.Window(EarthTilePack.GlobalLevel, 0, 0) : FindWindow(sphere);
			var now = Time.realtimeSinceStartupAsDouble;
			if (loading != null && loading.IsCompleted && now >= nextPublication)
			{
				try
				{
					// GetResult rethrows a failed read's own exception, which is reported below.
					var snapshot = loading.GetAwaiter().GetResult();
					// Publish the screen-coherent base immediately, then polish fine detail.
					if (current == null || requested.Equals(desired))
					{
						Publish(sphere, snapshot);
						published = requested;
						nextPublication = now + 0.5;
					}
					else
					{
						// A stale result is dropped and requested may be read again for the new
						// desired window.
						attempted = false;
					}

					LastError = null;
				}
				catch (Exception exception)
				{
					ReportFailure(exception);
				}
				finally
				{
					// Clearing loading in every case lets a new read start later in this same
					// Tick.
					loading = null;
				}
			}

			// Nothing is started while a read is in flight, when this window was already tried, or
			// when it is already on show.
			if (loading != null || (attempted && desired.Equals(requested)) || (current != null && desired.Equals(published))) return;
			requested = desired;
			attempted = true;
			try
			{
				string folder = Path.IsPathRooted(activeFolder) ? activeFolder : Path.Combine(Application.streamingAssetsPath, activeFolder);
				var token = cancellation.Token;
				// Copies into locals so the background read never touches the component's fields.
				var previous = current;
				loading = Task.Run(() => EarthTilePack.ReadWindow(folder, desired, previous, token));
			}
			catch (Exception exception)
			{
				ReportFailure(exception);
			}
		}

		void ReportFailure(Exception exception)
		{
			LastError = exception.Message;
			Debug.LogWarning($"Planet Forge Earth: {LastError}", this);
		}

		static EarthTilePack.Window FindWindow(SgtSphereLandscape sphere)
		{
			var observer = default(Vector3);
			if (sphere.TryGetFirstObserverWorldPosition(ref observer) == false) return new EarthTilePack.Window(EarthTilePack.GlobalLevel, 0, 0);
			double3 localPosition = (float3)sphere.transform.InverseTransformPoint(observer);
			double distance = math.length(localPosition);
			// Positions within one unit of the centre fall back to the global window.
			if (distance < 1.0) return new EarthTilePack.Window(EarthTilePack.GlobalLevel, 0, 0);
			// Distance from the surface defines the screen-space scale of a true
			// tangent sample. Keep two local samples spanning the selected source tile.
			double finestWidth = sphere.Radius * ((math.PI * 2.0) / EarthTilePack.Width(0));
			double altitude = math.max(0.0, distance - sphere.Radius);
			// finestWidth is one level-0 tile's equatorial width; altitude 4 × finestWidth gives
			// log2(8) = 3, so level 3; altitudes below finestWidth give level 0.
			int level = math.clamp((int)math.floor(math.log2(math.max(1.0, altitude / (finestWidth * 0.5)))), 0, EarthTilePack.GlobalLevel);
			if (level == EarthTilePack.GlobalLevel) return new EarthTilePack.Window(level, 0, 0);
			double2 projected = Project(localPosition / distance) * EarthTilePack.Width(level);
			return new EarthTilePack.Window(level, (int)math.floor(projected.x), (int)math.floor(projected.y));
		}

		static double2 Project(double3 direction)
		{
			// Mercator mapping: u is longitude as a 0–1 fraction, v is 0.5 at the equator, and the
			// clamp keeps the log finite at the poles.
			double u = math.atan2(direction.z, direction.x) / (math.PI * 2.0) + 0.5;
			double clampedY = math.clamp(direction.y, -1.0 + 1e-8, 1.0 - 1e-8);
			double v = math.log((1.0 + clampedY) / (1.0 - clampedY)) / (math.PI * 4.0) + 0.5;
			// Wraps u = 1 back to 0.
			return new double2(u - math.floor(u), v);
		}

		void Publish(SgtSphereLandscape sphere, EarthTilePack.Snapshot snapshot)
		{
			// Albedo is decoded only when the sphere has none, and the texture is kept in
			// generatedAlbedo so ResetDataset can remove it.
			if (snapshot.Albedo != null && sphere.AlbedoTex == null)
			{
				var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Earth Cartographic Albedo", hideFlags = HideFlags.DontSave, wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp };
				if (ImageConversion.LoadImage(texture, snapshot.Albedo, true)) sphere.AlbedoTex = generatedAlbedo = texture;
				else
				{
					DestroyTexture(texture);
					Debug.LogWarning("Planet Forge Earth could not decode its albedo.", this);
				}
			}

			snapshot.Albedo = null;
			int sampleCount = 0;
			// Sizes one flat array holding every tile's samples back to back.
			foreach (var tile in snapshot.Tiles.Values) if (tile != null) sampleCount += tile.Length;
			// Completes pending reader jobs before their containers are freed.
			ReleaseNativeData();
			offsets = new NativeParallelHashMap<int, int>(snapshot.Tiles.Count, Allocator.Persistent);
			resolutions = new NativeArray<int>(snapshot.Resolutions, Allocator.Persistent);
			samples = new NativeArray<ushort>(sampleCount, Allocator.Persistent);
			int cursor = 0;
			CurrentDetailLevel = EarthTilePack.GlobalLevel;
			foreach (var pair in snapshot.Tiles)
			{
				// Null tiles get no key, so Tap falls back to coarser levels there.
				if (pair.Value == null) continue;
				// CurrentDetailLevel ends as the smallest pair.Key >> 22 value among non-null
				// tiles.
				CurrentDetailLevel = math.min(CurrentDetailLevel, pair.Key >> 22);
				if (pair.Value.Length == 0) offsets.Add(pair.Key, -1);
				else
				{
					offsets.Add(pair.Key, cursor);
					NativeArray<ushort>.Copy(pair.Value, 0, samples, cursor, pair.Value.Length);
					cursor += pair.Value.Length;
				}
			}
			current = snapshot;
			LastTileReads = snapshot.Reads;
			Revision++;
			sphere.MarkForRebuild();
		}

		void ResetDataset()
		{
			cancellation?.Cancel();
			cancellation?.Dispose();
			cancellation = null;
			if (loading != null)
			{
				// Observes a failing abandoned read's exception so it is not left unobserved.
				_ = loading.ContinueWith(task => { _ = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
				loading = null;
			}
			ReleaseNativeData();
			if (generatedAlbedo != null)
			{
				// The sphere's albedo is cleared only if it is still the generated texture.
				if (cachedLandscape is SgtSphereLandscape sphere && sphere.AlbedoTex == generatedAlbedo) sphere.AlbedoTex = null;
				DestroyTexture(generatedAlbedo);
				generatedAlbedo = null;
			}
			activeFolder = null;
			current = null;
			attempted = false;
			nextPublication = 0.0;
			LastError = null;
			LastTileReads = 0;
			CurrentDetailLevel = EarthTilePack.GlobalLevel;
		}

		static void DestroyTexture(Texture2D texture)
		{
			if (Application.isPlaying) Destroy(texture); else DestroyImmediate(texture);
		}

		void ReleaseNativeData()
		{
			// Jobs must finish before the containers they read are disposed.
			readers.Complete();
			readers = default;
			if (offsets.IsCreated) offsets.Dispose();
			if (resolutions.IsCreated) resolutions.Dispose();
			if (samples.IsCreated) samples.Dispose();
		}

		/// <summary>The sampler is small, copied value-state only, and therefore Burst/IL2CPP-safe.</summary>
		struct ElevationSampler
		{
			[ReadOnly] public NativeParallelHashMap<int, int> Offsets;
			[ReadOnly] public NativeArray<int> Resolutions;
			[ReadOnly] public NativeArray<ushort> Samples;
			public int Finest;
			public int WindowX;
			public int WindowY;

			public double SampleHeight(double3 direction)
			{
				double2 projected = Project(direction);
				double height = 0.0;
				// Foundation is global; finer variable-resolution local tiles are
				// faded in by the same topology tests used for feature LOD.
				for (int level = EarthTilePack.GlobalLevel; level >= Finest; --level)
				{
					int tileResolution = Resolutions[level];
					if (tileResolution == 0) continue;
					int width = EarthTilePack.Width(level);
					double2 cell = projected * width;
					double fade;
					if (level == EarthTilePack.GlobalLevel)
					{
						double latitudeEdge = math.min(cell.y - EarthTilePack.South(level), EarthTilePack.North(level) - cell.y);
						// The global level fades out within half a tile of its South and North
						// rows.
						fade = math.smoothstep(0.0, 0.5, latitudeEdge);
					}
					else
					{
						// Detail follows the observer, not the current screen tile.
						// A two-tile support keeps the transition stable while zooming.
						int delta = level - Finest;
						// Measures tiles from the centre of the observer's tile at this level;
						// with Finest 2, level 4 and WindowX 13, the centre is 13 >> 2 = 3, plus
						// 0.5.
						double dx = math.abs(cell.x - ((WindowX >> delta) + 0.5));
						// Takes the shorter way round in longitude.
						dx = math.min(dx, width - dx);
						double dy = math.abs(cell.y - ((WindowY >> delta) + 0.5));
						// Full weight within one tile, none beyond two.
						fade = 1.0 - math.smoothstep(1.0, 2.0, math.max(dx, dy));
					}
					if (fade > 0.0) height = math.lerp(height, Sample(level, tileResolution, cell, height), fade);
				}
				return height;
			}

			double Sample(int level, int resolution, double2 point, double parent)
			{
				// The half-sample shift makes a point at a sample's centre read that sample
				// exactly.
				double2 sample = point * resolution - 0.5;
				int2 cell = (int2)math.floor(sample);
				double2 t = sample - cell;
				double low = math.lerp(Tap(level, resolution, cell.x, cell.y, parent), Tap(level, resolution, cell.x + 1, cell.y, parent), t.x);
				double high = math.lerp(Tap(level, resolution, cell.x, cell.y + 1, parent), Tap(level, resolution, cell.x + 1, cell.y + 1, parent), t.x);
				return math.lerp(low, high, t.y);
			}

			double Tap(int level, int resolution, int x, int y, double parent)
			{
				// Floor division lets bilinear taps beside a tile edge read the neighbouring tile.
				int owningX = (int)math.floor((double)x / resolution);
				int owningY = (int)math.floor((double)y / resolution);
				// Rows outside the level's latitude range and tiles not loaded return the height
				// from coarser levels.
				if (owningY < EarthTilePack.South(level) || owningY >= EarthTilePack.North(level) || Offsets.TryGetValue(EarthTilePack.Key(level, owningX, owningY), out int offset) == false) return parent;
				// -1 is a resident answer, not a miss.
				if (offset < 0) return 0.0;
				int localX = x - owningX * resolution;
				int localY = y - owningY * resolution;
				int index = offset + localY * resolution + localX;
				// Stored unsigned around 32768; 33768 at level 1 reads as 1000 metres.
				double steps = Samples[index] - 32768;
				double metresPerStep = level == 0 ? 0.5 : level == 1 ? 1.0 : 2.0;
				return steps * metresPerStep;
			}
		}

		[BurstCompile]
		struct ElevationJob : IJob
		{
			[ReadOnly] public NativeArray<double3> Directions;
			[ReadOnly] public ElevationSampler Sampler;
			public NativeArray<double> Heights;
			public double Scale;

			public void Execute()
			{
				// Adds rather than overwrites, so heights from other features accumulate.
				for (int i = 0; i < Heights.Length; ++i) Heights[i] += Sampler.SampleHeight(Directions[i]) * Scale;
			}
		}

		/// <summary>Estimates surface gradients from the same finite samples as displacement.</summary>
		[BurstCompile]
		struct SurfaceNormalJob : IJob
		{
			[ReadOnly] public NativeArray<double3> Directions;
			[ReadOnly] public ElevationSampler Sampler;
			[WriteOnly] public NativeArray<float4> Normals;
			public double Scale;

			public void Execute()
			{
				// Uses the finest level that has data to size the difference step to one sample.
				int level = Sampler.Finest;
				while (level < EarthTilePack.GlobalLevel && Sampler.Resolutions[level] == 0) ++level;
				double angleStep = (math.PI * 2.0) / (EarthTilePack.Width(level) * Sampler.Resolutions[level]);
				for (int i = 0; i < Normals.Length; ++i)
				{
					double3 direction = Directions[i];
					// East is tangent along the latitude circle; the fallback covers a direction
					// exactly on the axis.
					double3 eastRaw = new double3(direction.z, 0.0, -direction.x);
					double3 east = math.normalizesafe(eastRaw, new double3(1.0, 0.0, 0.0));
					double3 north = math.cross(direction, east);
					// Near a pole, a map-sector diameter is comparatively short in XZ.
					// Keep the finite-difference arm comparable instead of collapsing it.
					double arm = angleStep * math.max(math.length(direction.xz), 0.01);
					double dEast = HeightDifference(direction, east * arm);
					double dNorth = HeightDifference(direction, north * arm);
					// Central differences over 2 × arm give slopes on the unit sphere; Scale turns
					// metres into fractions of Earth's radius, and subtracting the gradient tilts
					// the radial direction.
					double3 normal = math.normalize(direction - (east * dEast + north * dNorth) * (Scale / (2.0 * arm)));
					Normals[i] = new float4((float3)normal, 0f);
				}
			}

			double HeightDifference(double3 direction, double3 offset) => Sampler.SampleHeight(math.normalize(direction + offset)) - Sampler.SampleHeight(math.normalize(direction - offset));
		}

		public override void ScheduleCpu(SgtLandscape.PendingPoints pending)
		{
			// Does nothing until the first snapshot has been published.
			if (offsets.IsCreated == false || cachedLandscape is not SgtSphereLandscape sphere) return;
			var sampler = new ElevationSampler { Offsets = offsets, Resolutions = resolutions, Samples = samples, Finest = published.Level, WindowX = published.X, WindowY = published.Y };
			var job = new ElevationJob { Directions = pending.Directions, Heights = pending.Heights, Sampler = sampler, Scale = sphere.Radius / EarthRadiusMetres * elevationExaggeration };
			pending.Handle = job.Schedule(pending.Handle);
			// Normals are computed only for triangles deeper than five when the sphere uses
			// geometry normals.
			if (sphere.UseGeometryNormals && pending is SgtLandscape.PendingTriangle triangle && triangle.Triangle.Depth > 5)
			{
				var normalJob = new SurfaceNormalJob { Directions = pending.Directions, Normals = triangle.RequireSurfaceNormals(), Sampler = sampler, Scale = elevationExaggeration / EarthRadiusMetres };
				pending.Handle = normalJob.Schedule(pending.Handle);
			}
			// A finished handle is replaced; otherwise handles are combined, so ReleaseNativeData
			// waits for every reader.
			if (readers.IsCompleted)
			{
				readers.Complete();
				readers = pending.Handle;
			}
			else readers = JobHandle.CombineDependencies(readers, pending.Handle);
		}
	}
}

using System.Reflection;
using SpaceGraphicsToolkit.Cloud;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Zalritor.Tests.Sgt
{
	[Collection("Engine")]
	public class SgtCloudPrecipitationTests
	{
		// A cloud of radius 100 to 110 whose layer spans the whole shell (so its mid radius is 105), with a
		// coverage map of 0.75 red and 0.25 green everywhere.
		static SgtCloud Cloud(SgtCloud.ChannelType channel)
		{
			var coverage = new Texture2D(4, 2, TextureFormat.RGBA32, false);
			var pixels = new Color[8];
			for (var i = 0; i < pixels.Length; i++) pixels[i] = new Color(0.75f, 0.25f, 0f, 0f);
			coverage.SetPixels(pixels);
			coverage.Apply();

			var cloud = new GameObject("Cloud").AddComponent<SgtCloud>();
			cloud.InnerRadius = 100f;
			cloud.OuterRadius = 110f;
			cloud.CoverageTex = coverage;
			cloud.CloudLayers.Add(new SgtCloud.CloudLayer { SampleChannel = channel, Bottom = 0f, Top = 1f });
			return cloud;
		}

		static SgtCloudPrecipitation Precipitation(SgtCloud cloud)
		{
			var go = new GameObject("Precipitation");
			if (cloud != null) go.transform.SetParent(cloud.transform, false);
			return go.AddComponent<SgtCloudPrecipitation>();
		}

		[Theory]
		// A surface 50 above the snow line with falloff 100 splits it half and half; 150 above is all snow.
		[InlineData(SgtCloud.ChannelType.Red, -50f, 102f, 0.25f, 0.25f)]
		[InlineData(SgtCloud.ChannelType.Red, -150f, 102f, 0f, 0.5f)]
		// Green coverage 0.25 is under the threshold.
		[InlineData(SgtCloud.ChannelType.Green, 0f, 102f, 0f, 0f)]
		// The shell mask: below the ground and above the layer there is none.
		[InlineData(SgtCloud.ChannelType.Red, 0f, 99f, 0f, 0f)]
		[InlineData(SgtCloud.ChannelType.Red, 0f, 106f, 0f, 0f)]
		public void WeatherIntensityFollowsCoverageSnowLineAndShell(SgtCloud.ChannelType channel, float snowMinHeight, float distance, float rain, float snow)
		{
			Engine.Boot();
			var precipitation = Precipitation(Cloud(channel));
			precipitation.SnowMinHeight = snowMinHeight;

			precipitation.GetWeatherIntensity(new Vector3(0f, distance, 0f), out var outRain, out var outSnow);

			Assert.Equal(rain, outRain, 3);
			Assert.Equal(snow, outSnow, 3);
		}

		[Fact]
		public void WeatherIntensityIsNoneWithoutACloud()
		{
			Engine.Boot();
			var precipitation = Precipitation(null);

			precipitation.GetWeatherIntensity(Vector3.zero, out var outRain, out var outSnow);

			Assert.Equal((0f, 0f), (outRain, outSnow));
		}

		[Fact]
		public void ParticleOffsetWrapsWithinTwiceTheRange()
		{
			Engine.Boot();
			new GameObject("Camera").AddComponent<Camera>();
			var precipitation = Precipitation(Cloud(SgtCloud.ChannelType.Red));
			var offset = typeof(SgtCloudPrecipitation).GetField("offset", BindingFlags.NonPublic | BindingFlags.Instance);

			// The cloud raises its weather update every frame; with Range 10, 23 wraps to 3 and -2 to 18.
			precipitation.transform.position = new Vector3(23f, -2f, 0f);
			Engine.Step();
			Assert.Equal(new Vector3(3f, 18f, 0f), (Vector3)offset.GetValue(precipitation));

			precipitation.transform.position += new Vector3(19f, 0f, 0f);
			Engine.Step();
			Assert.Equal(new Vector3(2f, 18f, 0f), (Vector3)offset.GetValue(precipitation));
		}
	}
}

using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Example;
using MelonLoader;
using UnityEngine;
using Xunit;

// The stand-ins hold global state (scene, time, menu), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeatherMod.Tests
{
    public class WeatherTests
    {
        // A host started in a fresh folder, whose UserData/WeatherMod/ holds the given sound files.
        private static Host Start(params (string Name, byte[] Bytes)[] sounds)
        {
            var dir = Directory.CreateTempSubdirectory("weather").FullName;
            Directory.SetCurrentDirectory(dir);
            Directory.CreateDirectory(SoundDir);
            foreach (var (name, bytes) in sounds) File.WriteAllBytes(Path.Combine(SoundDir, name), bytes);
            var host = new Host();
            host.Start();
            return host;
        }

        private static string SoundDir => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "WeatherMod");

        private static void Run(Host host, params string[] lines)
        {
            foreach (var line in lines) Assert.True(host.Run(line));
        }

        private static float Rate(string system) => Host.Part<ParticleSystem>(system).emission.rateOverTime.constantMax;

        private static float Tilt(string system) => Host.Tilt(Host.Part<ParticleSystem>(system).transform.rotation * Vector3.forward);

        [Fact]
        public void HostLoadsTheModThroughMelonInfoAndRainFallsAboveTheCamera()
        {
            var host = Start();
            Assert.Equal("Weather", host.Info.Name);
            Assert.IsType<Mod>(host.Mod);

            Run(host, "Rain on", "wait 0.2");
            Assert.Equal(Camera.main.transform.position.y + 8f, GameObject.Find("WeatherRoot").transform.position.y, 4);
            Assert.Equal(2800f, Rate("Rain"));
            Assert.Equal(0f, Tilt("Rain"), 2);
        }

        [Fact]
        public void InitialisedModPutsTheWeatherPageWithItsEntriesInOrder()
        {
            Page.Root = new Page("BoneMenu", Color.white);
            var mod = new Mod { LoggerInstance = new MelonLogger.Instance("Weather") };
            mod.OnInitializeMelon();

            var page = Assert.Single(Page.Root.Pages);
            Assert.Equal("Weather", page.Name);
            Assert.Equal(new[] { "Rain", "Snow", "Intensity", "Rain Volume", "Sky Darkness", "Wind", "Thunder", "Puddles",
                                 "Screen Droplets", "Snow Buildup" }, page.Elements.Select(e => e.ElementName));
        }

        [Fact]
        public void OvercastSkyShowsATintedCopyOfTheSkyboxAndGivesTheLevelsOwnBack()
        {
            var host = Start();
            var tint = host.LevelSky.GetColor("_Tint");
            Run(host, "Rain on", "wait 3");
            var sky = RenderSettings.skybox;
            Assert.NotSame(host.LevelSky, sky);
            Assert.Equal(Color.Lerp(tint, new Color(0.50f, 0.54f, 0.58f), 0.7f), sky.GetColor("_Tint"));
            Assert.Equal(1.3f * 0.58f, sky.GetFloat("_Exposure"), 4);

            Run(host, "Rain off", "wait 3");
            Assert.Same(host.LevelSky, RenderSettings.skybox);
            Assert.Equal(tint, host.LevelSky.GetColor("_Tint"));
            Assert.Equal(1.3f, host.LevelSky.GetFloat("_Exposure"));
        }

        [Fact]
        public void PackagedSoundsAreExtractedToAnEmptyUserDataFolder()
        {
            var host = Start();
            Run(host, "Rain on", "wait 0.1");
            Assert.True(File.Exists(Path.Combine(SoundDir, "rain.wav")));
            Assert.True(File.Exists(Path.Combine(SoundDir, "thunder.wav")));
            Assert.True(Host.Source("WeatherRain").isPlaying);
            Assert.NotNull(Host.Source("WeatherThunder"));
        }
    }
}

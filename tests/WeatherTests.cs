/*
 * Each test starts a Host in a new temporary working directory, optionally seeded with WAV files,
 * then drives it with text commands such as "Rain on", "wait 0.2", "key F2" or "scene Second". It
 * then inspects the scene objects, render settings and audio sources the mod left behind, finding
 * them by name. Start must run before SoundDir is used, because SoundDir is resolved from whatever
 * working directory the latest Start set. Wav builds synthetic PCM files for the loader tests.
 * DropsMoving samples screen drops across one frame, and WatchThunder steps frame by frame to time
 * the thunder.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Example;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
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
            // The working directory is changed before the host starts, so the relative UserData
            // path the mod uses lands inside this fresh folder. The sound files are written before
            // host.Start, so the mod finds them on its first load.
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
            // Every command must report success, so a misspelled or unsupported command fails the
            // test at that command rather than being ignored.
            foreach (var line in lines) Assert.True(host.Run(line));
        }

        /// <summary>
        /// Reads the top of the emission rate curve: 2800 for rain and 900 for snow at intensity 1,
        /// and 0 once the system is switched off.
        /// </summary>
        private static float Rate(string system) => Host.Part<ParticleSystem>(system).emission.rateOverTime.constantMax;

        private static float Tilt(string system) => Host.Tilt(Host.Part<ParticleSystem>(system).transform.rotation * Vector3.forward);

        private static RectTransform[] Drops() =>
            UnityEngine.Object.FindObjectsOfType<RectTransform>().Where(t => t.name == "Drop").ToArray();

        // How many drops moved as expected over one frame; a drop that wraps around the screen does not.
        private static int DropsMoving(Host host, Func<Vector2, Vector2, bool> moved)
        {
            // Drops are matched to their earlier positions by index, so the count is meaningful
            // only if both searches return the drops in the same order.
            var before = Drops().Select(d => d.anchoredPosition).ToArray();
            Run(host, "wait 0.02");
            return Drops().Where((d, i) => moved(before[i], d.anchoredPosition)).Count();
        }

        // A PCM WAV file, with an optional chunk before its data chunk and a data length that may claim more bytes.
        private static byte[] Wav(short channels, int rate, short bits, int dataBytes, byte[] chunkBefore = null, int claimMore = 0)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // The fmt chunk is the fixed 16-byte PCM layout with format tag 1. For example, 2
            // channels at 32000 Hz and 16 bits give a byte rate of 128000 and a block align of 4.
            w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate);
            w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            if (chunkBefore != null) w.Write(chunkBefore);
            // The length field can exceed the zero bytes actually written. With dataBytes 400 and
            // claimMore 1000, the header says 1400, but only 400 bytes follow.
            w.Write("data"u8); w.Write(dataBytes + claimMore); w.Write(new byte[dataBytes]);
            return stream.ToArray();
        }

        // The frames, within 11 s, of the first flash and of the first rumble played at a pitch of its own.
        private static (int Flash, int Rumble) WatchThunder(Host host)
        {
            // A value of -1 means the event was not seen within the watched frames.
            int flash = -1, rumble = -1;
            for (int frame = 0; frame < 11 * Host.FramesPerSecond; frame++)
            {
                Run(host, "wait 0.02");
                var source = Host.Source("WeatherThunder");
                if (flash < 0 && Host.Part<Image>("Flash").color.a > 0f) flash = frame;
                // A rumble counts only while its source plays at a pitch other than 1, so playback
                // at the default pitch does not register.
                if (rumble < 0 && source.isPlaying && source.pitch != 1f) rumble = frame;
            }
            return (flash, rumble);
        }

        [Fact]
        public void HostLoadsTheModThroughMelonInfoAndRainFallsAboveTheCamera()
        {
            var host = Start();
            Assert.Equal("Weather", host.Info.Name);
            Assert.IsType<Mod>(host.Mod);

            Run(host, "Rain on", "wait 0.2");
            // The weather root sits 8 units above the camera's height, compared to 4 decimal
            // places.
            Assert.Equal(Camera.main.transform.position.y + 8f, GameObject.Find("WeatherRoot").transform.position.y, 4);
            Assert.Equal(2800f, Rate("Rain"));
            Assert.Equal(0f, Tilt("Rain"), 2);
        }

        [Fact]
        public void InitialisedModPutsTheWeatherPageWithItsEntriesInOrder()
        {
            // A new root page is installed so that Assert.Single sees only the page this mod adds.
            // The logger is assigned by hand because no Host loads this Mod.
            Page.Root = new Page("BoneMenu", Color.white);
            var mod = new Mod { LoggerInstance = new MelonLogger.Instance("Weather") };
            mod.OnInitializeMelon();

            var page = Assert.Single(Page.Root.Pages);
            Assert.Equal("Weather", page.Name);
            // The comparison is ordered, so reordering the menu entries fails this test.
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
            // The expected tint moves 70% of the way from the level's tint toward a grey-blue. The
            // exposure is the level's 1.3 scaled by 0.58, which is 0.754.
            Assert.Equal(Color.Lerp(tint, new Color(0.50f, 0.54f, 0.58f), 0.7f), sky.GetColor("_Tint"));
            Assert.Equal(1.3f * 0.58f, sky.GetFloat("_Exposure"), 4);

            Run(host, "Rain off", "wait 3");
            // The same material instance is back, with its tint and exposure unchanged, so only
            // the copy was ever darkened.
            Assert.Same(host.LevelSky, RenderSettings.skybox);
            Assert.Equal(tint, host.LevelSky.GetColor("_Tint"));
            Assert.Equal(1.3f, host.LevelSky.GetFloat("_Exposure"));
        }

        [Fact]
        public void PackagedSoundsAreExtractedToAnEmptyUserDataFolder()
        {
            var host = Start();
            Run(host, "Rain on", "wait 0.1");
            // With no files present, both packaged sounds are written out, and the rain source
            // plays from them.
            Assert.True(File.Exists(Path.Combine(SoundDir, "rain.wav")));
            Assert.True(File.Exists(Path.Combine(SoundDir, "thunder.wav")));
            Assert.True(Host.Source("WeatherRain").isPlaying);
            Assert.NotNull(Host.Source("WeatherThunder"));
        }

        [Fact]
        public void RainFollowsTheCameraAndF2TogglesIt()
        {
            var host = Start();
            Run(host, "key F2", "wait 0.1");
            Assert.Equal(2800f, Rate("Rain"));
            Camera.main.transform.position = new Vector3(5f, 3f, -2f);
            Run(host, "wait 0.02");
            // The camera moved to (5, 3, -2) and the root followed one frame later to (5, 11, -2),
            // keeping the 8-unit offset.
            Assert.Equal(new Vector3(5f, 11f, -2f), GameObject.Find("WeatherRoot").transform.position);

            Run(host, "Rain off");
            Assert.Equal(0f, Rate("Rain"));
            // Switching rain off zeroes its emission but leaves the weather root in place.
            Assert.NotNull(GameObject.Find("WeatherRoot"));
            // Here F2 toggles the rain off again, so the key is a toggle rather than an on switch.
            Run(host, "Rain on", "key F2", "wait 0.02");
            Assert.Equal(0f, Rate("Rain"));
        }

        [Fact]
        public void SnowFallsWithNoiseAndF3TogglesIt()
        {
            var host = Start();
            Run(host, "Snow on");
            Assert.Equal(900f, Rate("Snow"));
            Assert.True(Host.Part<ParticleSystem>("Snow").noise.enabled);
            Run(host, "key F3", "wait 0.02");
            Assert.Equal(0f, Rate("Snow"));
        }

        [Fact]
        public void IntensityScalesRainAndSnow()
        {
            var host = Start();
            Run(host, "Rain on", "Snow on", "Intensity 2");
            // Intensity multiplies both base rates: 2800 × 2 is 5600, and 900 × 2 is 1800.
            Assert.Equal(5600f, Rate("Rain"));
            Assert.Equal(1800f, Rate("Snow"));
        }

        [Fact]
        public void WindTiltsBothSystemsAndLeansAndDriftsTheScreenDrops()
        {
            var host = Start();
            Run(host, "Rain on", "Wind 4", "wait 0.1");
            Assert.Equal(20f, Tilt("Rain"), 3);
            // Snow is tilted as well, even though it was never switched on.
            Assert.Equal(20f, Tilt("Snow"), 3);
            Assert.All(Drops(), d => Assert.Equal(-16f, Host.Tilt(d.localRotation * Vector3.down), 3));
            // Drops that wrap around the screen edge break the 4-unit step, so the test only
            // requires more than half of them to move by it.
            Assert.True(DropsMoving(host, (a, b) => Math.Abs(b.x - a.x - 4f) < 0.01f) > Drops().Length / 2);
        }

        [Fact]
        public void RainSoundPlaysTheUsersRecordingWhileItRains()
        {
            var host = Start(("rain.wav", Wav(2, 32000, 16, 12800)));
            Run(host, "Rain on");
            var rain = Host.Source("WeatherRain");
            // 12800 data bytes at 2 channels × 2 bytes per sample give 3200 sample frames.
            Assert.Equal((2, 32000, 3200), (rain.clip.channels, rain.clip.frequency, rain.clip.samples));
            Assert.True(rain.isPlaying && rain.loop);
            // The rain volume starts at 0.4 until the Rain Volume entry changes it.
            Assert.Equal(0.4f, rain.volume);
            Run(host, "Rain Volume 0.8");
            Assert.Equal(0.8f, rain.volume);
            Run(host, "Rain off");
            Assert.False(rain.isPlaying);
        }

        // A fade takes 2.5 s of frames; float steps may need one frame more, hence 2.6 s.
        [Fact]
        public void OvercastSkyFadesInAppliesSkyDarknessAndFadesBackExactly()
        {
            var host = Start();
            // Single also asserts that the scene has exactly one light.
            var sun = UnityEngine.Object.FindObjectsOfType<Light>().Single();
            var fogColor = RenderSettings.fogColor;
            Run(host, "Rain on", "wait 2.6");
            Assert.True(RenderSettings.fog);
            Assert.Equal(FogMode.Exponential, RenderSettings.fogMode);
            // With sky darkness at 0.7, the fog density lands 70% of the way from 0.01 to 0.025,
            // which is 0.0205.
            Assert.Equal(Mathf.Lerp(0.01f, 0.025f, 0.7f), RenderSettings.fogDensity, 6);
            Assert.Equal(0.72f, RenderSettings.ambientIntensity, 5);
            Assert.Equal(0.58f, sun.intensity, 5);
            Assert.Equal(0.7f, Host.Part<Volume>("WeatherColorGrade").weight, 5);

            Run(host, "Sky Darkness 0.5", "wait 0.02");
            // One frame after the change, the new darkness is in effect. Ambient 0.72 at darkness
            // 0.7 and 0.8 at darkness 0.5 both fit 1 − 0.4 × darkness.
            Assert.Equal(0.8f, RenderSettings.ambientIntensity, 5);
            Assert.Equal(0.5f, Host.Part<Volume>("WeatherColorGrade").weight, 5);

            Run(host, "Rain off", "wait 2.6");
            Assert.False(RenderSettings.fog);
            // After the fade back, fog mode, density, ambient and sun return to the level's
            // starting values of Linear, 0.01, 1 and 1.
            Assert.Equal((FogMode.Linear, 0.01f, 1f, 1f), (RenderSettings.fogMode, RenderSettings.fogDensity, RenderSettings.ambientIntensity, sun.intensity));
            Assert.Equal(fogColor, RenderSettings.fogColor);
        }

        [Fact]
        public void ThunderFlashesThenRumblesUnlessSwitchedOff()
        {
            // Intensity 3 is set before rain starts so that a strike can happen within the 11
            // seconds watched. The mono 16-bit 8000 Hz file holds 16000 samples.
            var host = Start(("thunder.wav", Wav(1, 8000, 16, 32000)));
            Run(host, "Intensity 3", "Rain on");
            var (flash, rumble) = WatchThunder(host);
            // The flash has to come first, and the rumble strictly later.
            Assert.True(flash >= 0 && rumble > flash, $"flash at frame {flash}, rumble at frame {rumble}");

            host = Start(("thunder.wav", Wav(1, 8000, 16, 32000)));
            // With Thunder off, neither a flash nor a pitched rumble occurs in the same 11 seconds
            // of heavy rain.
            Run(host, "Intensity 3", "Thunder off", "Rain on");
            Assert.Equal((-1, -1), WatchThunder(host));
        }

        [Fact]
        public void PuddlesFormOnTheGroundInRainAndDryUp()
        {
            // The search is repeated each time, so puddles that were removed no longer count.
            Transform[] Shown() => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "Puddle").ToArray();
            var host = Start();
            Run(host, "Rain on", "wait 10");
            var shown = Shown();
            Assert.NotEmpty(shown);
            // Each lies flat on the ground, facing up, and stays there as the player climbs.
            Camera.main.transform.position += Vector3.up * 2f;
            Run(host, "wait 0.02");
            // Puddles stay at height 0.02, within 1e-4, after the camera rises 2 units, so they
            // are not tied to the camera's height.
            Assert.All(shown, p => Assert.True(Math.Abs(p.position.y - 0.02f) < 1e-4f && Host.Facing(p).y > 0.999f));
            Run(host, "Rain off", "wait 5");
            Assert.Empty(Shown());
            // With Puddles off, 10 seconds of rain leave no puddle at all.
            Run(host, "Puddles off", "Rain on", "wait 10");
            Assert.Empty(Shown());
        }

        [Fact]
        public void ScreenDropsRunDownWhileItRains()
        {
            var host = Start();
            Run(host, "Rain on", "wait 0.1");
            var canvas = Host.Part<Canvas>("WeatherDropletsCanvas");
            Assert.True(canvas.enabled);
            // Screen drops run downward, so their anchored y decreases. Drops that wrap back to
            // the top are why only a majority is required.
            Assert.True(DropsMoving(host, (a, b) => b.y < a.y) > Drops().Length / 2);
            Run(host, "Screen Droplets off");
            // No wait is needed: the canvas is disabled as soon as the command runs.
            Assert.False(canvas.enabled);
        }

        [Fact]
        public void SnowBuildsUpOnTheGroundAndMelts()
        {
            var host = Start();
            Run(host, "Snow on", "wait 5");
            var cover = Host.Part<Renderer>("SnowBuildup");
            Assert.True(cover.gameObject.activeSelf);
            Camera.main.transform.position += Vector3.up;
            Run(host, "wait 0.02");
            // The cover stays at height 0.01 after the camera climbs one unit.
            Assert.Equal(0.01f, cover.transform.position.y, 4);
            Assert.True(Host.Facing(cover.transform).y > 0.999f);
            // The alpha and width are captured here so the next 5 seconds can be checked for
            // growth in both.
            var (alpha, size) = (cover.material.color.a, cover.transform.localScale.x);
            Run(host, "wait 5");
            Assert.True(cover.material.color.a > alpha && cover.transform.localScale.x > size);
            Run(host, "Snow off", "wait 3");
            // Three seconds after snow stops, the cover object is deactivated rather than
            // destroyed.
            Assert.False(cover.gameObject.activeSelf);
        }

        [Fact]
        public void NewSceneRainsAtOnceAndFadesFromItsOwnLight()
        {
            var host = Start();
            Run(host, "Rain on", "wait 3", "scene Second");
            // In the new scene, rain is at full rate at once, with no wait.
            Assert.Equal(2800f, Rate("Rain"));
            var sun = UnityEngine.Object.FindObjectsOfType<Light>().Single();
            sun.intensity = 2f;
            Run(host, "wait 0.02");
            // One frame after loading, ambient is still near 1, so the overcast fade restarts from
            // the new scene's lighting instead of jumping to the old target.
            Assert.True(RenderSettings.ambientIntensity > 0.99f);
            Run(host, "wait 2.6");
            // The new scene's own sun of 2 is scaled by 0.58, giving 1.16, rather than being set
            // to the first scene's value.
            Assert.Equal(2f * 0.58f, sun.intensity, 5);
        }

        [Fact]
        public void RainSoundFilesThatCannotBeReadAreRefusedAndOddOnesStillLoad()
        {
            var stdout = Console.Out;
            foreach (var (bytes, warning) in new[] { ("not a wave file, just text that runs past 44 bytes"u8.ToArray(), "rain.wav is not a valid WAV file."),
                                                     (Wav(1, 22050, 8, 100), "rain.wav must be a 16-bit PCM WAV.") })
            {
                var log = new StringWriter();
                // The warnings are captured through the console. The finally block restores
                // standard output even when a command or assertion throws.
                Console.SetOut(log);
                try { Run(Start(("rain.wav", bytes)), "Rain on"); }
                finally { Console.SetOut(stdout); }
                Assert.Contains("[Weather] [Warning] " + warning, log.ToString());
                Assert.Null(Host.Source("WeatherRain"));
                // A refused sound leaves no rain audio source, but the particles still fall at the
                // normal rate.
                Assert.Equal(2800f, Rate("Rain"));
            }

            // A 7-byte chunk with its pad byte before the data, and a data chunk that claims 1000 bytes more.
            var oddChunk = "LIST"u8.ToArray().Concat(BitConverter.GetBytes(7)).Concat(new byte[8]).ToArray();
            // Both files hold 400 data bytes, which is 100 stereo 16-bit frames. The loader must
            // step over the padded chunk and read only the bytes actually present.
            foreach (var bytes in new[] { Wav(2, 32000, 16, 400, oddChunk), Wav(2, 32000, 16, 400, null, 1000) })
            {
                Run(Start(("rain.wav", bytes)), "Rain on");
                var clip = Host.Source("WeatherRain").clip;
                Assert.Equal((2, 32000, 100), (clip.channels, clip.frequency, clip.samples));
            }
        }
    }
}

// The example host: it does the game's and MelonLoader's part for the mod, and no more. It builds a
// plain scene, loads WeatherMod.dll through its MelonInfo attribute, runs frames at 60 a second, presses
// the Weather page's entries and prints what the scene shows and sounds.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Drives one session: Start must run once first, since Run and the frame loop call the Mod it
    /// sets, and each Run either acts on the scene at once or advances the clock through RunFrames.
    /// </summary>
    public class Host
    {
        public const int FramesPerSecond = 60;
        /// <summary>
        /// Time.time is divided out of this count each frame rather than summed from deltaTime, so
        /// frame 90 gives exactly 1.5 and no rounding error builds up over a long run.
        /// </summary>
        private int _frame;
        private int _sceneIndex;
        /// <summary>
        /// Queued by the key command; the next frame that runs sees it pressed and then clears it,
        /// so one command is one press, and it waits here while no frame runs.
        /// </summary>
        private KeyCode _pendingKey;

        public MelonInfoAttribute Info { get; private set; }
        public MelonMod Mod { get; private set; }
        public Material LevelSky { get; private set; }

        /// <summary>
        /// Clock, input, coroutines and menu root are reset before the mod is loaded, so anything
        /// the mod adds to the menu in OnInitializeMelon lands on the root that Press searches.
        /// </summary>
        public void Start()
        {
            Time.time = 0f;
            Input.KeyDownThisFrame = KeyCode.None;
            MelonCoroutines.StopAll();
            Page.Root = new Page("BoneMenu", Color.white);
            BuildScene();
            var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "WeatherMod.dll"));
            Info = asm.GetCustomAttribute<MelonInfoAttribute>()
                   ?? throw new InvalidOperationException("WeatherMod.dll has no MelonInfo attribute.");
            // SystemType must name a MelonMod with a public parameterless constructor, or this
            // line throws.
            Mod = (MelonMod)Activator.CreateInstance(Info.SystemType);
            Mod.LoggerInstance = new MelonLogger.Instance(Info.Name);
            Mod.OnInitializeMelon();
            Mod.OnSceneWasInitialized(_sceneIndex, "Start");
        }

        // Runs one command; false ends the program.
        public bool Run(string line)
        {
            // Empty pieces are dropped, so "  wait   2 " gives ["wait", "2"] and a blank line does
            // nothing.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            var rest = string.Join(" ", words.Skip(1));
            // A command with the wrong word count falls through to Press, so "look now" is tried
            // as entry "look" with value "now" and reported as unknown.
            switch (words[0])
            {
                case "quit": return false;
                case "look" when words.Length == 1: Look(); return true;
                case "key" when words.Length == 2:
                    // Enum.TryParse also accepts numbers, so "283" gives F2; IsDefined refuses
                    // numbers that name no member, and None is refused because it means no key.
                    if (Enum.TryParse(rest, out KeyCode key) && key != KeyCode.None && Enum.IsDefined(key)) _pendingKey = key;
                    else Say("unknown key: " + rest);
                    return true;
                case "wait" when words.Length == 2:
                    if (TryNumber(rest, out var seconds)) RunFrames(seconds);
                    else Say("not a number: " + rest);
                    return true;
                case "scene" when words.Length > 1:
                    // The old scene, with the mod's objects in it, is rebuilt before the mod hears
                    // of the new one; the index given goes 1, 2 and so on, and the name may hold
                    // spaces.
                    BuildScene();
                    Mod.OnSceneWasInitialized(++_sceneIndex, rest);
                    return true;
            }
            // The last word is the value and the words before it the entry, so "Rain Amount 0.5"
            // sets entry "Rain Amount" to 0.5; a single word gives an empty entry name.
            Press(line, string.Join(" ", words.Take(words.Length - 1)), words[^1]);
            return true;
        }

        /// <summary>
        /// Only the page named Weather directly under the root is searched, by exact entry name;
        /// setting Value runs the entry's callback at once, before any frame, and a float entry
        /// clamps the number to its range.
        /// </summary>
        private void Press(string line, string entry, string value)
        {
            var page = Page.Root.Pages.FirstOrDefault(p => p.Name == "Weather");
            var element = page?.Elements.FirstOrDefault(e => e.ElementName == entry);
            if (element is BoolElement b && (value == "on" || value == "off")) b.Value = value == "on";
            else if (element is FloatElement f && TryNumber(value, out var v)) f.Value = v;
            else if (element == null) Say("unknown entry or command: " + line);
            else Say("not a value for " + entry + ": " + value);
        }

        private void RunFrames(float seconds)
        {
            // Each frame is 1/60 s, and the count is rounded with Math.Round's to-even rule: 0.5 s
            // runs 30 frames, 0.01 s runs 1, while 0.005 s or any negative time runs none.
            int frames = (int)Math.Round(seconds * FramesPerSecond);
            for (int i = 0; i < frames; i++)
            {
                _frame++;
                Time.time = (float)_frame / FramesPerSecond;
                Time.deltaTime = 1f / FramesPerSecond;
                Input.KeyDownThisFrame = _pendingKey;
                _pendingKey = KeyCode.None;
                Mod.OnUpdate();
                MelonCoroutines.Step();
            }
            // Between waits no key counts as down.
            Input.KeyDownThisFrame = KeyCode.None;
        }

        // A fresh plain level: ground, camera, sun, fog settings and a skybox, the old objects gone.
        private void BuildScene()
        {
            // Everything goes, the mod's objects included, and the render settings below return to
            // the level's values, so each scene starts from the same plain state.
            GameObject.ClearScene();
            GameObject.CreatePrimitive(PrimitiveType.Plane).name = "Ground";
            new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1.7f, 0f);
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1f;
            RenderSettings.fog = false;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogDensity = 0.01f;
            RenderSettings.fogColor = new Color(0.75f, 0.8f, 0.9f);
            RenderSettings.ambientIntensity = 1f;
            LevelSky = new Material(Shader.Find("Skybox/Procedural")) { name = "Level Sky" };
            LevelSky.SetColor("_Tint", new Color(0.5f, 0.6f, 0.8f));
            LevelSky.SetFloat("_Exposure", 1.3f);
            RenderSettings.skybox = LevelSky;
        }

        // One line a part of the weather, read from the scene's objects by their names.
        public void Look()
        {
            // GameObject.Find skips inactive objects, so a hidden WeatherRoot also reads as not
            // built yet.
            var root = GameObject.Find("WeatherRoot");
            Say("camera at " + Camera.main.transform.position + ", WeatherRoot " + (root == null ? "not built yet" : "at " + root.transform.position));
            foreach (var name in new[] { "Rain", "Snow" })
            {
                var ps = Part<ParticleSystem>(name);
                // The system's forward measured from straight down toward +X: (0, -1, 0) gives 0,
                // (1, -1, 0) gives 45 and (1, 0, 0) gives 90, with z ignored; the rate shown is
                // the upper bound of rateOverTime.
                Say(name + ": " + (ps == null ? "not built yet" : F(ps.emission.rateOverTime.constantMax) + " a second, tilted "
                    + F(Tilt(ps.transform.rotation * Vector3.forward)) + " degrees from down" + (ps.noise.enabled ? ", noise on" : "")));
            }
            var rain = Source("WeatherRain");
            Say("rain sound: " + (rain == null ? "none" : (rain.isPlaying ? "playing" : "stopped") + ", volume " + F(rain.volume)));
            Say("fog: " + (RenderSettings.fog ? "on" : "off") + ", " + RenderSettings.fogMode + ", density " + F(RenderSettings.fogDensity)
                + ", colour " + RenderSettings.fogColor + "; ambient " + F(RenderSettings.ambientIntensity)
                + "; sun " + F(UnityEngine.Object.FindObjectsOfType<Light>().First(l => l.type == LightType.Directional).intensity));
            var sky = RenderSettings.skybox;
            // Compared by reference to this scene's LevelSky, so a different material reads as
            // another even when its values are equal.
            Say("skybox: " + (sky == LevelSky ? "the level's own" : "another") + " material, _Tint " + sky.GetColor("_Tint")
                + ", _Exposure " + F(sky.GetFloat("_Exposure")));
            var volume = Part<Volume>("WeatherColorGrade");
            // The null-conditionals keep the profile unread until the volume exists.
            var components = volume?.profile.components;
            var adjustments = components?.OfType<ColorAdjustments>().First();
            Say("colour grading: " + (volume == null ? "not built yet" : "weight " + F(volume.weight)
                + ", post exposure " + F(adjustments.postExposure.value) + ", saturation " + F(adjustments.saturation.value)
                + ", temperature " + F(components.OfType<WhiteBalance>().First().temperature.value)
                + ", vignette " + F(components.OfType<Vignette>().First().intensity.value)));
            var flash = Part<Image>("Flash");
            var rumble = Source("WeatherThunder");
            Say("thunder: " + (rumble == null ? "not built yet" : "flash alpha " + F(flash.color.a) + ", rumble "
                + (rumble.isPlaying ? "playing" : "silent") + ", volume " + F(rumble.volume) + ", pitch " + F(rumble.pitch)));
            // Hidden puddles count here, so "not built yet" means none exist at all, while the
            // shown list leaves hidden ones out.
            var puddles = UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t.name == "Puddle").ToList();
            var shown = puddles.Where(t => t.gameObject.activeSelf).ToList();
            // Facing turns the quad's -Z into world space, so a quad at Euler(90, 0, 0) faces (0,
            // 1, 0); y above 0.999 lets about 2.6 degrees of lean still count as flat.
            Say("puddles: " + (puddles.Count == 0 ? "not built yet" : shown.Count + " shown, " + shown.Count(t => Facing(t).y > 0.999f) + " lying flat"
                + string.Concat(shown.Select(t => ", size " + F(t.localScale.x) + " at height " + F(t.position.y)))));
            var drops = Part<Canvas>("WeatherDropletsCanvas");
            Say("screen drops: " + (drops == null ? "not built yet" : (drops.enabled ? "shown" : "hidden")
                + ", first at " + Part<RectTransform>("Drop").anchoredPosition));
            var snow = Part<Renderer>("SnowBuildup");
            Say("snow cover: " + (snow == null ? "not built yet" : (snow.gameObject.activeSelf ? "shown" : "hidden")
                + ", alpha " + F(snow.material.color.a) + ", size " + F(snow.transform.localScale.x) + ", facing " + Facing(snow.transform)));
        }

        // The way a quad faces: along its -Z.
        public static Vector3 Facing(Transform quad) => quad.rotation * Vector3.forward * -1f;

        // A part of the weather by its object's name, shown or not.
        public static T Part<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>(true).FirstOrDefault(c => c.name == name);

        // An audio source on WeatherRoot by the name of its clip.
        public static AudioSource Source(string clipName) =>
            UnityEngine.Object.FindObjectsOfType<AudioSource>(true).FirstOrDefault(s => s.clip?.name == clipName);

        // Degrees from straight down, positive toward +X.
        public static float Tilt(Vector3 direction) =>
            (float)(Math.Atan2(direction.x, -direction.y) * 180.0 / Math.PI);

        /// <summary>
        /// Invariant culture with NumberStyles.Float: "0.5" and "1e-2" parse, while "0,5" fails
        /// whatever the system locale.
        /// </summary>
        private static bool TryNumber(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// At most three decimals with trailing zeros dropped: 1 gives "1" and 0.33333 gives
        /// "0.333".
        /// </summary>
        private static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        private static void Say(string text) => Console.WriteLine(text);
    }
}

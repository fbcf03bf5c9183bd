/*
 * Adds rain and snow to a Unity URP game as a MelonLoader mod, driven by a BoneMenu page and the
 * F2/F3 keys, which set shared flags and sliders. Turning either weather on calls Refresh, which
 * builds one camera-following root the first time: particle systems, audio sources, overlay
 * canvases and a global color grading volume, plus a puddle pool and a snow cover that lie on the
 * ground instead. OnUpdate then eases sky, thunder, puddles, visor drops and snow cover every
 * frame from those shared values. The level's fog, ambient, skybox and sun settings are captured
 * once per scene before being blended toward overcast, and a blend of zero puts them back. A scene
 * change drops every scene object reference and the capture, so the next Refresh rebuilds for the
 * new level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

[assembly: MelonInfo(typeof(WeatherMod.Mod), "Weather", "1.0.0", "WeatherMod")]

namespace WeatherMod
{
    public class Mod : MelonMod
    {
        /// <summary>
        /// Particles per second at Intensity 1; Apply multiplies by _intensity, so the 0.25 to 3
        /// slider range gives 700 to 8400 per second for rain.
        /// </summary>
        private const float RainRate = 2800f;   // dense rain
        /// <summary>
        /// Same scaling as rain: 225 to 2700 snowflakes per second across the Intensity range.
        /// </summary>
        private const float SnowRate = 900f;    // softer snow

        /// <summary>
        /// Parent of the particle systems, audio sources, canvases and grading volume; null means
        /// nothing has been built yet in this scene.
        /// </summary>
        private GameObject _root;
        private ParticleSystem _rain;
        private ParticleSystem _snow;
        private AudioSource _rainAudio;
        private AudioClip _rainClip;
        /// <summary>
        /// Copied to the rain AudioSource on every Refresh through UpdateAudio; the default matches
        /// the menu slider's start value.
        /// </summary>
        private float _rainVolume = 0.4f;

        // Sky/lighting change (eased in and out)
        private float _skyBlend;          // 0 = none, 1 = full overcast
        /// <summary>
        /// Scales the eased blend, so ApplySky gets _skyBlend * _skyAmount; at full blend with the
        /// default 0.7, b is 0.7.
        /// </summary>
        private float _skyAmount = 0.7f;  // how strong the change is (menu)
        /// <summary>
        /// Forces UpdateSky to reapply once even when the blend has not moved, for example when Sky
        /// Darkness changes while the blend rests at 1.
        /// </summary>
        private bool _skyDirty;
        /// <summary>
        /// Set by CaptureSky and cleared per scene, so the original values are read from each new
        /// level before they are altered.
        /// </summary>
        private bool _skyCaptured;
        private bool _origFog;
        private Color _origFogColor;
        private FogMode _origFogMode;
        private float _origFogDensity;
        private float _origAmbientIntensity;
        private Material _origSky;
        private Material _skyMat;
        /// <summary>
        /// Record which of the three skybox properties the copied material has; ApplySky writes
        /// only those.
        /// </summary>
        private bool _hasTint, _hasSkyTint, _hasExposure;
        private Color _origTint, _origSkyTint;
        private float _origExposure;
        /// <summary>
        /// Parallel lists: _sunOrig[i] is the intensity _sunLights[i] had when the sky was
        /// captured.
        /// </summary>
        private readonly List<Light> _sunLights = new List<Light>();
        private readonly List<float> _sunOrig = new List<float>();

        // URP post-processing volume (color grading)
        private Volume _weatherVolume;
        /// <summary>
        /// Overrides on the runtime volume profile; they stay null if BuildWeatherVolume fails, and
        /// ApplyWeatherVolume checks each one.
        /// </summary>
        private ColorAdjustments _gradeColor;
        private WhiteBalance _gradeWhite;
        private Vignette _gradeVignette;

        // Toggles
        private bool _rainOn, _snowOn;
        /// <summary>
        /// Multiplies emission rates and drop fall speed, and shortens the puddle spawn interval
        /// and the wait between thunder strikes.
        /// </summary>
        private float _intensity = 1f;
        /// <summary>
        /// Menu range is -10 to 10; it tilts the emitters 5 degrees per unit and pushes visor drops
        /// sideways 60 canvas units per second per unit.
        /// </summary>
        private float _wind;
        // Thunder
        private bool _thunderEnabled = true;
        private AudioClip _thunderClip;
        private AudioSource _thunderAudio;
        private UnityEngine.UI.Image _flashImage;
        /// <summary>
        /// Current overlay opacity; UpdateThunder lowers it by 2.2 per second, so a full flash
        /// fades in about 0.45 s.
        /// </summary>
        private float _flashAlpha;
        /// <summary>
        /// A negative value means no strike is scheduled; UpdateThunder then schedules one instead
        /// of firing.
        /// </summary>
        private float _nextThunderTime = -1f;

        // Puddles
        private bool _puddlesEnabled = true;
        /// <summary>
        /// Size of the puddle pool; TrySpawnPuddle finds no free slot once this many are active.
        /// </summary>
        private const int PuddleCount = 20;
        /// <summary>
        /// Parallel lists: _puddleTarget[i] is the full scale puddle i grows toward.
        /// </summary>
        private readonly List<Transform> _puddlePool = new List<Transform>();
        private readonly List<float> _puddleTarget = new List<float>();
        /// <summary>
        /// Time.time before which UpdatePuddles makes no new spawn attempt.
        /// </summary>
        private float _nextPuddleTime;
        private Material _puddleMat;

        // Rain on the visor
        private bool _dropletsEnabled = true;
        /// <summary>
        /// Parallel lists with _dropSpeed: speed k, in canvas units per second at Intensity 1,
        /// moves drop k.
        /// </summary>
        private Canvas _dropCanvas;
        private readonly List<RectTransform> _drops = new List<RectTransform>();
        private readonly List<float> _dropSpeed = new List<float>();

        // Snow buildup
        private bool _snowBuildupEnabled = true;
        /// <summary>
        /// Ground quad that whitens with _snowLevel, which runs from 0 (hidden) to 1 (full cover).
        /// </summary>
        private Transform _snowPlane;
        private float _snowLevel; // 0..1

        public override void OnInitializeMelon()
        {
            // The menu is built once at load and outlives scene changes, so the flags it sets
            // persist while scene objects are rebuilt.
            BuildMenu();
            LoggerInstance.Msg("Weather loaded. Open BoneMenu > Weather. (F2 = rain, F3 = snow as a backup.)");
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // Scene particles and skyboxes get destroyed on scene change.
            _root = null; _rain = null; _snow = null; _rainAudio = null;
            // Clearing the capture makes CaptureSky read the new level's settings, and a zero
            // blend makes the overcast ease in again from clear.
            _skyCaptured = false; _skyBlend = 0f; _skyMat = null; _origSky = null;
            _sunLights.Clear(); _sunOrig.Clear();
            _thunderAudio = null; _nextThunderTime = -1f; _flashImage = null; _flashAlpha = 0f;
            _puddlePool.Clear(); _puddleTarget.Clear(); _puddleMat = null; _nextPuddleTime = 0f;
            _dropCanvas = null; _drops.Clear(); _dropSpeed.Clear();
            _snowPlane = null; _snowLevel = 0f;
            _weatherVolume = null; _gradeColor = null; _gradeWhite = null; _gradeVignette = null;
            // Rebuilds at once if rain or snow was left on in the previous scene, because those
            // flags survive the reset above.
            Refresh();
        }

        public override void OnUpdate()
        {
            // Backup hotkeys in case the menu panel is awkward in VR.
            if (Input.GetKeyDown(KeyCode.F2))
            {
                _rainOn = !_rainOn;
                Refresh();
            }
            if (Input.GetKeyDown(KeyCode.F3))
            {
                _snowOn = !_snowOn;
                Refresh();
            }

            // Each update runs even with weather off, so sky, puddles, drops and snow can fade or
            // shrink away after being turned off.
            var dt = Time.deltaTime;
            UpdateSky(dt);
            UpdateThunder(dt);
            UpdatePuddles(dt);
            UpdateScreenDroplets(dt);
            UpdateSnowGround(dt);

            // Keep the weather system high above the player.
            if (_root != null)
            {
                // The root sits 8 units above the camera; the particles simulate in world space,
                // so drops already emitted do not follow it.
                var cam = Camera.main;
                if (cam != null)
                    _root.transform.position = cam.transform.position + Vector3.up * 8f;
            }
        }

        private void BuildMenu()
        {
            // In each CreateFloat call the numbers after the color are the start value, step,
            // minimum and maximum.
            var page = BoneLib.BoneMenu.Page.Root.CreatePage("Weather", Color.cyan);
            page.CreateBool("Rain", Color.cyan, false, v => { _rainOn = v; Refresh(); });
            page.CreateBool("Snow", Color.white, false, v => { _snowOn = v; Refresh(); });
            page.CreateFloat("Intensity", Color.yellow, 1f, 0.25f, 0.25f, 3f,
                v => { _intensity = v; Refresh(); });
            page.CreateFloat("Rain Volume", Color.cyan, 0.4f, 0.1f, 0f, 1f,
                v => { _rainVolume = v; Refresh(); });
            page.CreateFloat("Sky Darkness", Color.gray, 0.7f, 0.1f, 0f, 1f,
                v => { _skyAmount = v; _skyDirty = true; });
            page.CreateFloat("Wind", Color.green, 0f, 1f, -10f, 10f,
                v => { _wind = v; Refresh(); });
            // Thunder, Puddles and Snow Buildup only set flags that the per-frame updates read.
            page.CreateBool("Thunder", Color.yellow, true, v => { _thunderEnabled = v; });
            page.CreateBool("Puddles", Color.blue, true, v => { _puddlesEnabled = v; });
            page.CreateBool("Screen Droplets", Color.cyan, true, v =>
            {
                _dropletsEnabled = v;
                // The canvas may not exist yet; BuildScreenDroplets reads _dropletsEnabled when it
                // creates it, and UpdateScreenDroplets also turns it off while rain is off.
                if (_dropCanvas != null) _dropCanvas.enabled = v;
            });
            page.CreateBool("Snow Buildup", Color.white, true, v => { _snowBuildupEnabled = v; });
        }

        private void Refresh()
        {
            // Builds lazily the first time either weather is on; later, turning both off only
            // zeroes emission rates and stops the rain sound.
            if ((_rainOn || _snowOn) && _root == null) Build();
            if (_root == null) return;
            Apply(_rain, _rainOn, RainRate);
            Apply(_snow, _snowOn, SnowRate);
            UpdateAudio();
        }

        private void Apply(ParticleSystem ps, bool on, float baseRate)
        {
            if (ps == null) return;
            // A rate of zero stops new particles while emitted ones live out their lifetime; for
            // example, Intensity 1.5 gives rain 4200 per second.
            ps.emission.rateOverTime = new ParticleSystem.MinMaxCurve(on ? baseRate * _intensity : 0f);
            // The 90-degree X turn points the emitter's forward axis downward, and the Z roll then
            // leans the fall sideways: Wind 4 tilts it 20 degrees.
            ps.transform.localRotation =
                Quaternion.Euler(0f, 0f, _wind * 5f) * Quaternion.Euler(90f, 0f, 0f);
        }

        private void Build()
        {
            // The root comes first because the parts below are parented to it; the puddles and the
            // snow cover are not, as they lie on the ground and the root follows the camera.
            _root = new GameObject("WeatherRoot");
            // MakeSystem returns null on failure, and Apply skips a null system.
            _rain = MakeSystem("Rain", false);
            _snow = MakeSystem("Snow", true);
            BuildAudio();
            BuildThunderAudio();
            BuildPuddlePool();
            BuildScreenDroplets();
            BuildSnowPlane();
            BuildWeatherVolume();
        }

        // Eases the change in/out and applies it.
        private void UpdateSky(float dt)
        {
            // The blend moves 0.4 per second, so a full change between clear and overcast takes
            // 2.5 seconds.
            float target = (_rainOn || _snowOn) ? 1f : 0f;
            float before = _skyBlend;
            _skyBlend = Mathf.MoveTowards(_skyBlend, target, dt * 0.4f);
            // Once the blend has reached its target and nothing is dirty, no RenderSettings are
            // written that frame.
            if (_skyBlend == before && !_skyDirty) return;
            _skyDirty = false;

            if (!_skyCaptured)
            {
                // Capture waits for the first nonzero blend, so the values saved are the level's
                // own and nothing needs restoring before then.
                if (_skyBlend <= 0f) return; // nothing to do while fully clear
                CaptureSky();
            }
            ApplySky(_skyBlend * _skyAmount);
        }

        private void CaptureSky()
        {
            _skyCaptured = true;
            _origFog = RenderSettings.fog;
            _origFogColor = RenderSettings.fogColor;
            _origFogMode = RenderSettings.fogMode;
            _origFogDensity = RenderSettings.fogDensity;
            _origAmbientIntensity = RenderSettings.ambientIntensity;
            _origSky = RenderSettings.skybox;

            // Copy the skybox material so we can tint it without touching the asset.
            _skyMat = null;
            // Reset before probing, since CaptureSky runs again after every scene change.
            _hasTint = _hasSkyTint = _hasExposure = false;
            if (_origSky != null)
            {
                // Constructing a material from another copies it, so tints set on _skyMat leave
                // the level's skybox asset unchanged.
                _skyMat = new Material(_origSky);
                if (_skyMat.HasProperty("_Tint")) { _hasTint = true; _origTint = _skyMat.GetColor("_Tint"); }
                if (_skyMat.HasProperty("_SkyTint")) { _hasSkyTint = true; _origSkyTint = _skyMat.GetColor("_SkyTint"); }
                if (_skyMat.HasProperty("_Exposure")) { _hasExposure = true; _origExposure = _skyMat.GetFloat("_Exposure"); }
                if (!_hasTint && !_hasSkyTint && !_hasExposure)
                    LoggerInstance.Msg("This level's sky shader has no tint/exposure setting, so only fog and light are changed.");
            }

            // Find the directional "sun" light(s) and remember their original brightness.
            _sunLights.Clear();
            _sunOrig.Clear();
            // Only lights found at capture time are dimmed; a directional light added later keeps
            // its own intensity.
            foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (l.type == LightType.Directional) { _sunLights.Add(l); _sunOrig.Add(l.intensity); }
            }
        }

        private void ApplySky(float b)
        {
            // One grey is shared by the fog and the skybox tints so the horizon blends into the
            // fog.
            var grey = new Color(0.50f, 0.54f, 0.58f);

            // Always allow fog so the level stays hidden behind it.
            RenderSettings.fog = _origFog || b > 0f;
            // Exponential fog uses only density, which is why density lerps to 0.025; at b = 0 the
            // level's own fog flag and mode return.
            RenderSettings.fogMode = b > 0f ? FogMode.Exponential : _origFogMode;
            RenderSettings.fogColor = Color.Lerp(_origFogColor, grey, b);
            RenderSettings.fogDensity = Mathf.Lerp(_origFogDensity, 0.025f, b);
            // For b = 0.7 ambient ends at 0.72 of its original value, the sun at 0.58, and fog
            // density 70% of the way to 0.025.
            RenderSettings.ambientIntensity = Mathf.Lerp(_origAmbientIntensity, _origAmbientIntensity * 0.6f, b);

            for (int i = 0; i < _sunLights.Count; i++)
            {
                // Skips lights destroyed since capture; the index still matches _sunOrig because
                // neither list is pruned.
                if (_sunLights[i] != null) _sunLights[i].intensity = Mathf.Lerp(_sunOrig[i], _sunOrig[i] * 0.40f, b);
            }

            if (_skyMat != null)
            {
                // The tints go toward the fog's grey and the exposure down as the sun's intensity goes; the
                // copy is shown while b > 0 and the level's own material again at b = 0.
                if (_hasTint) _skyMat.SetColor("_Tint", Color.Lerp(_origTint, grey, b));
                if (_hasSkyTint) _skyMat.SetColor("_SkyTint", Color.Lerp(_origSkyTint, grey, b));
                if (_hasExposure) _skyMat.SetFloat("_Exposure", Mathf.Lerp(_origExposure, _origExposure * 0.40f, b));
                RenderSettings.skybox = b > 0f ? _skyMat : _origSky;
            }

            // The grading volume follows the same b, so the post-processing change eases in and
            // out with the fog.
            ApplyWeatherVolume(b);
        }

        // A global URP color grading volume that desaturates/darkens while weather is on.
        private void BuildWeatherVolume()
        {
            try
            {
                // Failure here leaves the three override fields and the volume null, and
                // ApplyWeatherVolume then does nothing.
                var go = new GameObject("WeatherColorGrade");
                go.transform.SetParent(_root.transform, false);
                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                _gradeColor = profile.Add<ColorAdjustments>(true);
                _gradeWhite = profile.Add<WhiteBalance>(true);
                _gradeVignette = profile.Add<Vignette>(true);
                _weatherVolume = go.AddComponent<Volume>();
                // Global means it applies wherever the camera is; priority 100 lets it win over
                // level volumes of lower priority, and weight 0 keeps it off until ApplySky.
                _weatherVolume.isGlobal = true;
                _weatherVolume.priority = 100f;
                _weatherVolume.weight = 0f;
                _weatherVolume.profile = profile;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not build the weather color grading volume: " + ex.Message);
            }
        }

        private void ApplyWeatherVolume(float b)
        {
            if (_weatherVolume == null) return;
            // b reaches at most 1 because _skyAmount is limited to 0 to 1 by the menu; the clamp
            // keeps the weight in range regardless.
            _weatherVolume.weight = Mathf.Clamp01(b);
            if (_gradeColor != null)
            {
                // Each parameter needs its override state set, or the volume leaves that setting
                // to other volumes and defaults.
                _gradeColor.postExposure.overrideState = true;
                // At b = 0.7 this gives post exposure -0.77, contrast -10.5 and saturation -38.5.
                _gradeColor.postExposure.value = Mathf.Lerp(0f, -1.10f, b);   // darker
                _gradeColor.contrast.overrideState = true;
                _gradeColor.contrast.value = Mathf.Lerp(0f, -15f, b);          // washed out
                _gradeColor.saturation.overrideState = true;
                _gradeColor.saturation.value = Mathf.Lerp(0f, -55f, b);        // desaturated
                _gradeColor.colorFilter.overrideState = true;
                _gradeColor.colorFilter.value = Color.Lerp(new Color(1, 1, 1, 1), new Color(0.72f, 0.76f, 0.82f, 1), b); // cool overcast tint
            }
            if (_gradeWhite != null)
            {
                _gradeWhite.temperature.overrideState = true;
                // Negative temperature shifts the picture toward blue; at b = 1 it reaches -25.
                _gradeWhite.temperature.value = Mathf.Lerp(0f, -25f, b);       // cooler = overcast
                _gradeWhite.tint.overrideState = true;
                _gradeWhite.tint.value = Mathf.Lerp(0f, 6f, b);
            }
            if (_gradeVignette != null)
            {
                _gradeVignette.intensity.overrideState = true;
                _gradeVignette.intensity.value = Mathf.Lerp(0f, 0.30f, b);
                _gradeVignette.smoothness.overrideState = true;
                _gradeVignette.smoothness.value = 0.5f;                        // wider, softer falloff
                _gradeVignette.color.overrideState = true;
                _gradeVignette.color.value = Color.black;                      // the fade stays black, never white
            }
        }
        // ---- Rain sound (from a wav you can drop in) ----

        private void BuildAudio()
        {
            try
            {
                var clip = LoadRainClip();
                if (clip == null) return;
                // The sound lives on the root, so it is built once per scene together with the
                // particles.
                _rainAudio = _root.AddComponent<AudioSource>();
                _rainAudio.clip = clip;
                _rainAudio.loop = true;
                _rainAudio.playOnAwake = false;
                _rainAudio.spatialBlend = 0f; // plain 2D, can't fail on a distance
                _rainAudio.volume = _rainVolume;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not set up rain sound: " + ex.Message);
            }
        }

        private void UpdateAudio()
        {
            if (_rainAudio == null) return;
            // Volume is reapplied on every Refresh so slider changes take effect while the loop is
            // already playing.
            _rainAudio.volume = _rainVolume;
            if (_rainOn)
            {
                if (!_rainAudio.isPlaying) _rainAudio.Play();
            }
            else if (_rainAudio.isPlaying)
            {
                _rainAudio.Stop();
            }
        }

        // Rainfall recording from UserData/WeatherMod/rain.wav; if it is missing there,
        // a rain.wav packaged inside the mod .dll is extracted to that place first.
        private AudioClip LoadRainClip()
        {
            // A clip that loaded is kept across scenes, marked so unused-asset unloading skips it,
            // and reused without reading the file again.
            if (_rainClip != null) return _rainClip;
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "WeatherMod");
            var file = Path.Combine(dir, "rain.wav");
            // CreateDirectory does nothing when the folder exists, so this is harmless on every
            // call.
            Directory.CreateDirectory(dir);

            if (!File.Exists(file))
            {
                // Pull rain.wav out of the mod .dll if it was packaged there.
                var asm = Assembly.GetExecutingAssembly();
                // A packaged copy is written out only when no rain.wav is on disk, so a file the
                // user placed there takes precedence.
                foreach (var name in asm.GetManifestResourceNames())
                {
                    if (name.EndsWith("rain.wav", StringComparison.OrdinalIgnoreCase))
                    {
                        // File.Create overwrites the target, and leaving the loop after the first
                        // match still disposes both streams.
                        using (var s = asm.GetManifestResourceStream(name))
                        using (var fs = File.Create(file))
                        {
                            s.CopyTo(fs);
                            break;
                        }
                    }
                }
            }

            // Checked again because there may have been no packaged resource to extract.
            if (!File.Exists(file))
            {
                LoggerInstance.Warning("rain.wav not found: " + file);
                return null;
            }

            var clip = ParseWav(File.ReadAllBytes(file), "WeatherRain");
            if (clip != null) { clip.hideFlags = HideFlags.DontUnloadUnusedAsset; _rainClip = clip; LoggerInstance.Msg("Rain sound loaded from " + file); }
            return clip;
        }

        private AudioClip ParseWav(byte[] b, string name)
        {
            // 44 bytes is the size of a minimal canonical WAV header; the first four bytes must be
            // the RIFF tag.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
            {
                LoggerInstance.Warning("rain.wav is not a valid WAV file.");
                return null;
            }
            // Defaults used when no fmt chunk appears before the data chunk.
            int channels = 1, rate = 22050, bits = 16;
            int dataOffset = -1, dataLen = 0;
            // Chunks begin after the 12-byte RIFF header: tag, size and form type.
            int i = 12;
            while (i + 8 <= b.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(b, i, 4);
                int len = System.BitConverter.ToInt32(b, i + 4);
                int body = i + 8;
                // Standard fmt layout: channel count at offset 2, sample rate at 4 and bits per
                // sample at 14, all little-endian.
                if (id == "fmt ") { channels = System.BitConverter.ToInt16(b, body + 2); rate = System.BitConverter.ToInt32(b, body + 4); bits = System.BitConverter.ToInt16(b, body + 14); }
                else if (id == "data") { dataOffset = body; dataLen = System.Math.Min(len, b.Length - body); break; }
                // Chunks are padded to even length, so a 17-byte chunk places the next one at body
                // + 18.
                i = body + len + (len & 1);
            }
            if (dataOffset < 0 || bits != 16) { LoggerInstance.Warning("rain.wav must be a 16-bit PCM WAV."); return null; }
            // The samples count covers all channels interleaved, while AudioClip.Create takes
            // frames per channel: 88200 stereo data bytes give 44100 samples and 22050 frames.
            int samples = dataLen / 2;
            var data = new float[samples];
            for (int k = 0; k < samples; k++)
                data[k] = System.BitConverter.ToInt16(b, dataOffset + k * 2) / 32768f;
            var clip = AudioClip.Create(name, samples / channels, channels, rate, false);
            // Wraps the managed array in the IL2CPP array type that SetData expects.
            clip.SetData(new Il2CppStructArray<float>(data), 0);
            return clip;
        }

        // ---- Thunder ----

        // A thunder rumble plus a white flash on a full-screen white overlay.
        private void BuildThunderAudio()
        {
            try
            {
                var clip = LoadThunderClip();
                if (clip == null) return;
                _thunderAudio = _root.AddComponent<AudioSource>();
                _thunderAudio.clip = clip;
                _thunderAudio.loop = false;
                _thunderAudio.playOnAwake = false;
                _thunderAudio.spatialBlend = 0f;
                _thunderAudio.volume = 0.8f;

                // The flash overlay is built only when the thunder clip loads, so without
                // thunder.wav there is neither sound nor flash.
                BuildFlashOverlay();
                ScheduleNextThunder();
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not set up thunder: " + ex.Message);
            }
        }

        private void ScheduleNextThunder()
        {
            // More frequent in heavy rain.
            float wait = UnityEngine.Random.Range(8f, 25f) / Mathf.Max(_intensity, 0.3f);
            // At Intensity 1 strikes come every 8 to 25 s and at 3 every 2.7 to 8.3 s; the 0.3
            // floor makes the slider's 0.25 behave like 0.3.
            _nextThunderTime = Time.time + wait;
        }

        private void UpdateThunder(float dt)
        {
            // Fade the flash out.
            if (_flashImage != null && _flashAlpha > 0f)
            {
                // This fade runs before the rain check below, so a flash already shown still fades
                // out after rain is turned off.
                _flashAlpha = Mathf.MoveTowards(_flashAlpha, 0f, dt * 2.2f);
                var c = _flashImage.color;
                c.a = _flashAlpha;
                _flashImage.color = c;
            }

            if (!_thunderEnabled || !_rainOn || _thunderAudio == null) return;
            // After the schedule is cleared, the first eligible frame picks a time instead of
            // striking at once.
            if (_nextThunderTime < 0f) { ScheduleNextThunder(); return; }
            if (Time.time < _nextThunderTime) return;

            TriggerThunder();
            // Each strike schedules the next one from the current Intensity.
            ScheduleNextThunder();
        }

        private void TriggerThunder()
        {
            try
            {
                // Usually a single flash with a decaying tail; sometimes two quick ones.
                bool doubleFlash = UnityEngine.Random.value < 0.25f;

                // Double flashes start brighter, 0.85 to 1, than single ones at 0.4 to 0.7.
                if (_flashImage != null)
                    _flashAlpha = doubleFlash ? UnityEngine.Random.Range(0.85f, 1f) : UnityEngine.Random.Range(0.40f, 0.7f);

                // The coroutine raises the alpha again 0.08 to 0.18 s later, over whatever the
                // fade has left.
                if (doubleFlash) MelonCoroutines.Start(DoubleFlash());

                // The bang takes a moment after the flash, further off when the flash is dim.
                float delay = doubleFlash ? UnityEngine.Random.Range(0.10f, 0.40f) : UnityEngine.Random.Range(0.6f, 2.2f);
                // Double flashes are louder and nearer normal pitch; single ones are quieter and
                // lower, as a more distant strike.
                float vol = doubleFlash ? UnityEngine.Random.Range(0.9f, 1f) : UnityEngine.Random.Range(0.5f, 0.75f);
                float pitch = doubleFlash ? UnityEngine.Random.Range(0.95f, 1.05f) : UnityEngine.Random.Range(0.75f, 0.9f);
                // The delay runs in a coroutine so the frame update does not wait on it.
                MelonCoroutines.Start(PlayThunderAfterDelay(delay, vol, pitch));
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Thunder trigger failed: " + ex.Message);
            }
        }

        private IEnumerator DoubleFlash()
        {
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.08f, 0.18f));
            if (_flashImage != null) _flashAlpha = UnityEngine.Random.Range(0.6f, 0.9f);
        }

        private IEnumerator PlayThunderAfterDelay(float delay, float volume, float pitch)
        {
            yield return new WaitForSeconds(delay);
            // The source can be gone if the scene changed during the wait.
            if (_thunderAudio == null) yield break;
            _thunderAudio.volume = volume;
            _thunderAudio.pitch = pitch;
            _thunderAudio.Play();
        }

        private void BuildFlashOverlay()
        {
            var canvasGo = new GameObject("WeatherFlashCanvas");
            canvasGo.transform.SetParent(_root.transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 998 draws the flash above the droplet canvas at 997, so a flash covers the
            // drops.
            canvas.sortingOrder = 998;
            canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();

            var go = new GameObject("Flash");
            go.transform.SetParent(canvasGo.transform, false);
            _flashImage = go.AddComponent<UnityEngine.UI.Image>();
            _flashImage.color = new Color(1f, 1f, 1f, 0f);
            var rt = _flashImage.rectTransform;
            // Full-stretch anchors with zero offsets make the image fill the whole canvas.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // Not a raycast target, so the overlay does not block UI input beneath it.
            _flashImage.raycastTarget = false;
        }

        private AudioClip LoadThunderClip()
        {
            // Same folder, extraction and parsing path as LoadRainClip, using thunder.wav.
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "WeatherMod");
            var file = Path.Combine(dir, "thunder.wav");
            Directory.CreateDirectory(dir);
            if (!File.Exists(file))
            {
                var asm = Assembly.GetExecutingAssembly();
                foreach (var name in asm.GetManifestResourceNames())
                {
                    if (name.EndsWith("thunder.wav", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var s = asm.GetManifestResourceStream(name))
                        using (var fs = File.Create(file))
                        {
                            s.CopyTo(fs);
                            break;
                        }
                    }
                }
            }
            if (!File.Exists(file))
            {
                LoggerInstance.Warning("thunder.wav not found: " + file);
                return null;
            }
            var clip = ParseWav(File.ReadAllBytes(file), "WeatherThunder");
            if (clip != null) clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        // ---- Puddles ----

        // Wet sheen matched to the level: standard URP Lit shaders.
        private Material MakePuddleMaterial()
        {
            // The level's own lit shader, so the puddle lights up and looks like water.
            var names = new[] { "Universal Render Pipeline/Lit", "SLZ/LitMAS/LitMAS Standard", "Standard" };
            // The first shader found is used, so the order of the names sets the preference.
            foreach (var n in names)
            {
                var shader = Shader.Find(n);
                if (shader == null) continue;
                var m = new Material(shader);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.95f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.95f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.05f);
                // Base color and main color start with zero alpha so a new puddle is invisible;
                // UpdatePuddles raises the alpha as it grows.
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(0.03f, 0.04f, 0.06f, 0f));
                m.color = new Color(0.03f, 0.04f, 0.06f, 0f);
                LoggerInstance.Msg("Puddle shader: " + n);
                return m;
            }
            // Falls back to the particle material, which may be null; BuildPuddlePool then leaves
            // each quad's default material in place.
            return MakeMaterial();
        }

        private void BuildPuddlePool()
        {
            try
            {
                _puddleMat = MakePuddleMaterial();
                for (int k = 0; k < PuddleCount; k++)
                {
                    var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    go.name = "Puddle";
                    var col = go.GetComponent<Collider>();
                    // Removing the collider immediately keeps puddles from blocking physics and
                    // the downward raycasts that place later puddles.
                    if (col != null) UnityEngine.Object.DestroyImmediate(col);
                    // A Unity quad faces negative Z; turning it 90 degrees about X lays it flat
                    // facing up.
                    go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                    // Zero scale and an inactive object keep unused slots hidden until
                    // TrySpawnPuddle places them.
                    go.transform.localScale = Vector3.zero;
                    var r = go.GetComponent<Renderer>();
                    if (r != null && _puddleMat != null)
                    {
                        // Each puddle gets its own copy, so the alpha set per puddle in
                        // UpdatePuddles does not change the others.
                        r.material = new Material(_puddleMat); // private copy per puddle
                        r.material.color = new Color(0.03f, 0.04f, 0.06f, 0f);
                    }
                    go.SetActive(false);
                    _puddlePool.Add(go.transform);
                    _puddleTarget.Add(0f);
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not build puddles: " + ex.Message);
            }
        }

        private void UpdatePuddles(float dt)
        {
            if (_puddlePool.Count == 0) return;
            // When this is false, every active puddle shrinks toward zero and is deactivated for
            // reuse.
            bool growing = _rainOn && _puddlesEnabled;

            if (growing && Time.time >= _nextPuddleTime)
            {
                // The spawn interval shrinks with Intensity: 1.125 s at 0.25, 0.9 s at 1 and 0.3 s
                // at 3.
                _nextPuddleTime = Time.time + Mathf.Lerp(1.2f, 0.3f, Mathf.Clamp01(_intensity / 3f));
                TrySpawnPuddle();
            }

            for (int i = 0; i < _puddlePool.Count; i++)
            {
                var t = _puddlePool[i];
                if (t == null) continue;
                if (!t.gameObject.activeSelf) continue;
                float target = growing ? _puddleTarget[i] : 0f;
                // Scale changes 0.6 per second, so a puddle with target 2.2 takes about 3.7 s to
                // grow fully.
                float s = Mathf.MoveTowards(t.localScale.x, target, dt * 0.6f);
                // Z stays 1 because the quad is flat in its local X and Y.
                t.localScale = new Vector3(s, s, 1f);
                // Wet fades in as the puddle grows.
                var r = t.GetComponent<Renderer>();
                if (r != null)
                {
                    var c = r.material.color;
                    // Alpha is the fraction of full size times 0.75, e.g. 0.375 at 1.1 of 2.2;
                    // while shrinking the same ratio fades it out with its size.
                    c.a = Mathf.Clamp01(s / Mathf.Max(_puddleTarget[i], 0.01f)) * 0.75f;
                    r.material.color = c;
                }
                // Once shrunk below 0.01 the slot becomes free for TrySpawnPuddle.
                if (!growing && s <= 0.01f) t.gameObject.SetActive(false);
            }
        }

        private void TrySpawnPuddle()
        {
            var cam = Camera.main;
            if (cam == null) return;
            int slot = -1;
            for (int i = 0; i < _puddlePool.Count; i++)
                if (_puddlePool[i] == null || !_puddlePool[i].gameObject.activeSelf) { slot = i; break; }
            if (slot < 0) return;

            // The ray starts at a random point within 5 units sideways and 3 units above the
            // camera.
            var origin = cam.transform.position + new Vector3(
                UnityEngine.Random.Range(-5f, 5f), 3f, UnityEngine.Random.Range(-5f, 5f));
            // A 10-unit ray from 3 above finds ground up to 7 units below the camera on any layer,
            // ignoring triggers; a miss leaves the slot free.
            if (Physics.Raycast(origin, Vector3.down, out var hit, 10f, ~0, QueryTriggerInteraction.Ignore))
            {
                var t = _puddlePool[slot];
                // Lifted 0.02 along the surface normal so the quad does not flicker against the
                // ground.
                t.position = hit.point + hit.normal * 0.02f;
                // Tilts the flat quad to match the slope at the hit point.
                t.rotation = Quaternion.FromToRotation(Vector3.up, hit.normal) * Quaternion.Euler(90f, 0f, 0f);
                _puddleTarget[slot] = UnityEngine.Random.Range(0.6f, 2.2f);
                t.localScale = Vector3.zero;
                t.gameObject.SetActive(true);
            }
        }

        // ---- Raindrops running down the visor ----

        // Screen-space drops, only a UI layer, so no clipping or collider problems.
        private void BuildScreenDroplets()
        {
            try
            {
                var canvasGo = new GameObject("WeatherDropletsCanvas");
                canvasGo.transform.SetParent(_root.transform, false);
                _dropCanvas = canvasGo.AddComponent<Canvas>();
                _dropCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                _dropCanvas.sortingOrder = 997;
                canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();
                // Starts in the menu's state; UpdateScreenDroplets shows it only while rain is
                // also on.
                _dropCanvas.enabled = _dropletsEnabled;

                var sprite = MakeSoftCircleSprite();
                const int count = 14;
                for (int k = 0; k < count; k++)
                {
                    var go = new GameObject("Drop");
                    go.transform.SetParent(canvasGo.transform, false);
                    var img = go.AddComponent<UnityEngine.UI.Image>();
                    img.sprite = sprite;
                    img.color = new Color(0.80f, 0.90f, 1f, 0.35f);
                    img.raycastTarget = false;
                    var rt = img.rectTransform;
                    float w = UnityEngine.Random.Range(6f, 20f);
                    // A width of 10 gives a 5 by 26 streak.
                    rt.sizeDelta = new Vector2(w * 0.5f, w * 2.6f); // elongated, like a streak
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    // Start positions cover a 1920 by 1080 area around the canvas centre.
                    rt.anchoredPosition = new Vector2(UnityEngine.Random.Range(-960f, 960f),
                                                      UnityEngine.Random.Range(-540f, 540f));
                    _drops.Add(rt);
                    _dropSpeed.Add(UnityEngine.Random.Range(700f, 1400f));
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not build screen droplets: " + ex.Message);
            }
        }

        private void UpdateScreenDroplets(float dt)
        {
            if (_dropCanvas == null) return;
            bool on = _rainOn && _dropletsEnabled;
            // Comparing first avoids setting the enabled flag every frame.
            if (_dropCanvas.enabled != on) _dropCanvas.enabled = on;
            if (!on) return;

            // Drift sideways with the wind and run down the screen.
            float drift = _wind * 60f;
            // Wind 10 gives -40, clamped to -35; Wind -5 gives a 20-degree lean.
            float tilt = Mathf.Clamp(_wind * -4f, -35f, 35f);

            for (int k = 0; k < _drops.Count; k++)
            {
                var rt = _drops[k];
                if (rt == null) continue;
                var pos = rt.anchoredPosition;
                // A drop at speed 1000 and Intensity 1 falls about 16.7 units per frame at 60
                // frames per second.
                pos.y -= _dropSpeed[k] * _intensity * dt;
                pos.x += drift * dt;
                rt.localRotation = Quaternion.Euler(0f, 0f, tilt);
                // A drop that leaves the bottom or either side is put back at the top at a new
                // random X.
                if (pos.y < -560f || pos.x < -1000f || pos.x > 1000f)
                {
                    pos.y = 560f;
                    pos.x = UnityEngine.Random.Range(-960f, 960f);
                }
                rt.anchoredPosition = pos;
            }
        }

        private Sprite MakeSoftCircleSprite()
        {
            const int size = 32;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color32[size * size];
            float radius = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The 0.5 offset samples pixel centres, so the gradient is symmetric about the
                    // middle.
                    float dx = x - radius + 0.5f, dy = y - radius + 0.5f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / radius;
                    // Alpha falls linearly from the centre to zero at the radius, e.g. 127 halfway
                    // out; the corners beyond the radius stay fully transparent.
                    byte a = (byte)(Mathf.Clamp01(1f - d) * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(new Il2CppStructArray<Color32>(pixels));
            // Apply uploads the pixels to the GPU before the sprite uses the texture.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        // ---- Snow buildup ----

        // A large quad placed on the ground under the player.
        // It fades and grows as snow lands, so the ground appears to whiten.
        private void BuildSnowPlane()
        {
            try
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                go.name = "SnowBuildup";
                var col = go.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.DestroyImmediate(col);
                // Base size 14 by 14; UpdateSnowGround scales it up to 42 by 42 at full cover.
                go.transform.localScale = new Vector3(14f, 14f, 1f);
                var r = go.GetComponent<Renderer>();
                if (r != null)
                {
                    var m = MakeMaterial();
                    if (m != null)
                    {
                        r.material = new Material(m);
                        // Zero alpha so the cover is invisible until snow builds up.
                        r.material.color = new Color(0.95f, 0.97f, 1f, 0f);
                    }
                }
                go.SetActive(false);
                _snowPlane = go.transform;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not build snow buildup plane: " + ex.Message);
            }
        }

        private void UpdateSnowGround(float dt)
        {
            if (_snowPlane == null) return;
            // Snow builds at 0.02 per second, 50 s to full cover, and melts at 0.15 per second,
            // about 6.7 s from full to gone.
            bool on = _snowOn && _snowBuildupEnabled;
            // Slow to build, quicker to melt away.
            _snowLevel = Mathf.MoveTowards(_snowLevel, on ? 1f : 0f, dt * (on ? 0.02f : 0.15f));
            // Hides the quad only after it has fully melted, so the fade-out is seen.
            if (!on && _snowLevel <= 0.001f)
            {
                if (_snowPlane.gameObject.activeSelf) _snowPlane.gameObject.SetActive(false);
                return;
            }
            if (!_snowPlane.gameObject.activeSelf) _snowPlane.gameObject.SetActive(true);

            var cam = Camera.main;
            // A 20-unit ray down from the camera places the cover; on a miss it stays where it was
            // last placed.
            if (cam != null && Physics.Raycast(cam.transform.position, Vector3.down,
                                               out var hit, 20f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Lifted 0.01 against 0.02 for puddles, so puddles sit above the snow.
                _snowPlane.position = hit.point + hit.normal * 0.01f;
                _snowPlane.rotation = Quaternion.FromToRotation(Vector3.up, hit.normal) * Quaternion.Euler(90f, 0f, 0f);
            }

            // Size grows from 1 to 3 times the base with the snow level, e.g. 28 by 28 at half
            // cover.
            float s = Mathf.Lerp(1f, 3f, _snowLevel);
            _snowPlane.localScale = new Vector3(14f * s, 14f * s, 1f);
            var r = _snowPlane.GetComponent<Renderer>();
            if (r != null)
            {
                var c = r.material.color;
                // Alpha peaks at 0.9, so the ground is never fully covered.
                c.a = _snowLevel * 0.9f;
                r.material.color = c;
            }
        }

        private ParticleSystem MakeSystem(string name, bool snow)
        {
            try
            {
                var go = new GameObject(name);
                go.transform.SetParent(_root.transform, false);
                // Apply later overwrites this rotation with the wind tilt on every Refresh.
                go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

                var ps = go.AddComponent<ParticleSystem>();
                // Stopped and cleared first, since Unity rejects changes to properties such as
                // duration while the system is playing.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var main = ps.main;
                main.loop = true;
                main.duration = 5f;
                // World space keeps emitted particles in place while the root follows the camera.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = snow ? 7000 : 14000;
                // Rain falls 14 to 18 units per second for 1 to 1.4 s, 14 to 25 units from 8
                // above; snow drifts 5 to about 18 units over its life.
                main.startLifetime = new ParticleSystem.MinMaxCurve(snow ? 5.0f : 1.0f, snow ? 8.0f : 1.4f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(snow ? 1.0f : 14f, snow ? 2.2f : 18f);
                main.startSize = new ParticleSystem.MinMaxCurve(snow ? 0.03f : 0.015f,
                                                                snow ? 0.07f : 0.03f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    snow ? new Color(1f, 1f, 1f, 0.85f) : new Color(0.7f, 0.82f, 0.95f, 0.45f),
                    snow ? new Color(0.92f, 0.95f, 1f, 1f) : new Color(0.8f, 0.9f, 1f, 0.6f));
                // No gravity, so motion comes from the start speed and, for snow, the noise
                // module.
                main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);

                var emission = ps.emission;
                emission.enabled = true;
                // The system starts silent; Apply sets the real rate.
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);

                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                // A 24 by 24 box that the 90-degree turn lays horizontal above the player.
                shape.scale = new Vector3(24f, 24f, 0.1f);

                if (snow)
                {
                    var noise = ps.noise;
                    noise.enabled = true;
                    noise.strength = new ParticleSystem.MinMaxCurve(0.4f);
                    noise.frequency = 0.5f;
                }

                var rend = go.GetComponent<ParticleSystemRenderer>();
                if (rend != null)
                {
                    var mat = MakeMaterial();
                    if (mat != null) rend.material = mat;
                    if (!snow)
                    {
                        // Stretch mode with length scale 6 draws rain as streaks along its
                        // velocity.
                        rend.renderMode = ParticleSystemRenderMode.Stretch;
                        rend.lengthScale = 6f;
                    }
                }

                // Plays at zero rate, so later Apply calls only need to change the emission rate.
                ps.Play();
                return ps;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not build " + name + ": " + ex.Message);
                return null;
            }
        }

        // Prefer the URP Particles/Unlit shader that matches the level's render
        // pipeline, then fall back to others.
        private Material MakeMaterial()
        {
            // Returns null when none of these is found; callers then keep their renderer's default
            // material.
            var candidates = new[]
            {
                "Universal Render Pipeline/Particles/Unlit",
                "Sprites/Default",
                "Particles/Standard Unlit",
                "Hidden/Internal-Colored",
            };
            foreach (var n in candidates)
            {
                var sh = Shader.Find(n);
                if (sh != null)
                {
                    LoggerInstance.Msg("Weather shader: " + n);
                    return new Material(sh);
                }
            }
            LoggerInstance.Warning("No particle shader found; using the default material.");
            return null;
        }
    }
}

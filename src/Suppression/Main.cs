/*
 * Registers the mod with MelonLoader, links BoneLib game hooks to SuppressionManager handlers, and
 * defines persistent settings with an in-game BoneMenu to edit them. Settings.Init must run before
 * Settings.BuildMenu, because the menu reads each entry's current Value when it builds its
 * controls. Each late update calls SuppressionManager.Tick and then Settings.Tick. Menu edits
 * change the settings at once, but the write to disk is put off until edits pause.
 */
using System;
using BoneLib;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(SuppressionMod.Main), "Suppression", "1.0.0", "")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace SuppressionMod
{
    public class Main : MelonMod
    {
        /// <summary>
        /// Real-time moment before which further tick errors are not logged. It starts at zero, so
        /// the first error is always logged.
        /// </summary>
        private float _nextErrorLog;

        public override void OnInitializeMelon()
        {
            // Entries must exist before BuildMenu reads their Value, or the menu would dereference
            // null fields.
            Settings.Init();
            Hooking.OnPostFireGun += SuppressionManager.OnGunFired;
            Hooking.OnLevelUnloaded += SuppressionManager.Reset;
            // The lambda drops the hook's level argument because OnLevelLoaded takes none.
            Hooking.OnLevelLoaded += _ => SuppressionManager.OnLevelLoaded();
            Settings.BuildMenu();
            MelonLogger.Msg("Suppression loaded. Open BoneMenu -> Suppression.");
        }

        public override void OnLateUpdate()
        {
            // Both ticks share one try. If SuppressionManager.Tick throws, Settings.Tick is
            // skipped that frame, and any pending save waits for a frame that gets through.
            try
            {
                SuppressionManager.Tick();
                Settings.Tick();
            }
            catch (Exception e)
            {
                // Errors are limited to one log every five seconds, in real time. Example: an
                // error at 10.0 is logged and sets the limit to 15.0. Errors at 12.0 are dropped,
                // and one at 15.1 is logged.
                float now = Time.realtimeSinceStartup;
                if (now > _nextErrorLog)
                {
                    _nextErrorLog = now + 5f;
                    MelonLogger.Error("[Suppression] tick error: " + e);
                }
            }
        }
    }

    public static class Settings
    {
        private static MelonPreferences_Category _cat;

        public static MelonPreferences_Entry<bool> Enabled;
        public static MelonPreferences_Entry<float> Intensity;
        public static MelonPreferences_Entry<float> MaxDistance;
        public static MelonPreferences_Entry<float> VisualSeconds;
        public static MelonPreferences_Entry<bool> Debug;
        public static MelonPreferences_Entry<float> Vignette;
        public static MelonPreferences_Entry<float> Darken;
        public static MelonPreferences_Entry<float> OverlayScale;
        public static MelonPreferences_Entry<float> DirVignette;
        public static MelonPreferences_Entry<bool> PostFx;
        public static MelonPreferences_Entry<float> Blur;
        public static MelonPreferences_Entry<float> Contrast;
        public static MelonPreferences_Entry<float> Desaturate;
        public static MelonPreferences_Entry<float> Chroma;
        public static MelonPreferences_Entry<float> Distortion;
        public static MelonPreferences_Entry<float> MuffleStrength;
        public static MelonPreferences_Entry<float> MuffleSeconds;
        public static MelonPreferences_Entry<float> MuffleMinHz;
        public static MelonPreferences_Entry<float> RingVolume;
        public static MelonPreferences_Entry<float> RingSeconds;
        public static MelonPreferences_Entry<bool> WhizEnabled;
        public static MelonPreferences_Entry<float> Whiz;
        public static MelonPreferences_Entry<float> WhizDistance;
        public static MelonPreferences_Entry<float> Heart;

        public static void Init()
        {
            // Values are saved under these key strings, not the field names, so Debug is stored as
            // "DebugLog". Changing a key string leaves the value saved under the old key unused.
            _cat = MelonPreferences.CreateCategory("Suppression");
            Enabled = _cat.CreateEntry("Enabled", true);
            Intensity = _cat.CreateEntry("Intensity", 1.0f);
            MaxDistance = _cat.CreateEntry("MaxDistance", 3.0f);
            VisualSeconds = _cat.CreateEntry("VisualSeconds", 3.0f);
            Debug = _cat.CreateEntry("DebugLog", false);
            Vignette = _cat.CreateEntry("Vignette", 0.85f);
            Darken = _cat.CreateEntry("Darken", 0.18f);
            OverlayScale = _cat.CreateEntry("OverlayScale", 1.0f);
            DirVignette = _cat.CreateEntry("DirectionalVignette", 0.6f);
            PostFx = _cat.CreateEntry("PostEffects", true);
            Blur = _cat.CreateEntry("Blur", 0.7f);
            Contrast = _cat.CreateEntry("Contrast", 22f);
            Desaturate = _cat.CreateEntry("Desaturate", 15f);
            Chroma = _cat.CreateEntry("ChromaticAberration", 0.25f);
            Distortion = _cat.CreateEntry("LensDistortion", 0f);
            MuffleStrength = _cat.CreateEntry("MuffleStrength", 1.0f);
            MuffleSeconds = _cat.CreateEntry("MuffleSeconds", 2.0f);
            MuffleMinHz = _cat.CreateEntry("MuffleMinHz", 700f);
            RingVolume = _cat.CreateEntry("RingVolume", 0.06f);
            RingSeconds = _cat.CreateEntry("RingSeconds", 0.9f);
            WhizEnabled = _cat.CreateEntry("WhizEnabled", false);
            Whiz = _cat.CreateEntry("WhizVolume", 0.8f);
            WhizDistance = _cat.CreateEntry("WhizDistance", 12f);
            Heart = _cat.CreateEntry("HeartbeatVolume", 0f);
        }

        public static void BuildMenu()
        {
            var page = BoneLib.BoneMenu.Page.Root.CreatePage("Suppression", Color.yellow, 0, true);

            AddBool(page, "Enabled", Enabled);
            // The last three arguments are the step, minimum and maximum. Here Intensity moves in
            // steps of 0.1 between 0.2 and 2.0.
            AddFloat(page, "Intensity", Intensity, 0.1f, 0.2f, 2.0f);
            AddFloat(page, "Effect distance (m)", MaxDistance, 0.25f, 1f, 8f);
            AddFloat(page, "Visual fade time (s)", VisualSeconds, 0.5f, 1f, 10f);

            // Sub-pages group the settings by effect type. Each one is filled through the same
            // AddBool and AddFloat helpers, so every control saves in the same way.
            var edges = page.CreatePage("Screen edges", Color.yellow, 0, true);
            AddFloat(edges, "Vignette", Vignette, 0.05f, 0f, 1f);
            AddFloat(edges, "Darken", Darken, 0.02f, 0f, 0.5f);
            AddFloat(edges, "Side vignette (direction)", DirVignette, 0.1f, 0f, 1f);
            AddFloat(edges, "Overlay size", OverlayScale, 0.05f, 0.5f, 2.5f);

            var cam = page.CreatePage("Blur and contrast", Color.yellow, 0, true);
            AddBool(cam, "Post effects", PostFx);
            AddFloat(cam, "Blur", Blur, 0.05f, 0f, 1f);
            AddFloat(cam, "Contrast", Contrast, 2f, 0f, 60f);
            AddFloat(cam, "Desaturation", Desaturate, 2f, 0f, 60f);
            AddFloat(cam, "Chromatic aberration", Chroma, 0.05f, 0f, 1f);
            AddFloat(cam, "Lens distortion", Distortion, 0.05f, -0.5f, 0.5f);

            var audio = page.CreatePage("Audio", Color.yellow, 0, true);
            AddFloat(audio, "Muffle strength", MuffleStrength, 0.05f, 0f, 1.5f);
            AddFloat(audio, "Muffle time (s)", MuffleSeconds, 0.25f, 0.5f, 8f);
            AddFloat(audio, "Muffle min Hz", MuffleMinHz, 50f, 200f, 4000f);
            AddFloat(audio, "Ear ringing volume", RingVolume, 0.01f, 0f, 0.3f);
            AddFloat(audio, "Ear ringing time (s)", RingSeconds, 0.1f, 0.2f, 6f);
            AddFloat(audio, "Heartbeat volume", Heart, 0.05f, 0f, 1f);
            AddBool(audio, "Bullet whiz sounds", WhizEnabled);
            AddFloat(audio, "Whiz volume", Whiz, 0.05f, 0f, 1.5f);
            AddFloat(audio, "Whiz distance (m)", WhizDistance, 1f, 2f, 40f);

            AddBool(page, "Debug log", Debug);
        }

        /// <summary>
        /// A negative value means no save is pending. A positive value is the realtimeSinceStartup
        /// moment when the save should happen.
        /// </summary>
        private static float _saveAt = -1f;

        public static void Tick()
        {
            // Saves are debounced because each Dirty call pushes the deadline back 1.5 s. Example:
            // edits at 20.0 and 21.0 give one save at 22.5, not two.
            if (_saveAt > 0f && Time.realtimeSinceStartup >= _saveAt)
            {
                // The pending flag is cleared before saving, so a Save that throws is not retried
                // on every later frame.
                _saveAt = -1f;
                MelonPreferences.Save();
            }
        }

        /// <summary>
        /// Called from every menu callback. It resets the timer rather than saving, so dragging a
        /// slider does not write the file on each step.
        /// </summary>
        private static void Dirty() => _saveAt = Time.realtimeSinceStartup + 1.5f;

        private static void AddBool(BoneLib.BoneMenu.Page p, string name, MelonPreferences_Entry<bool> e)
        {
            // The entry's Value is updated straight away, so code reading the setting sees the
            // change at once. Only the write to disk is delayed.
            p.CreateBool(name, Color.white, e.Value, v => { e.Value = v; Dirty(); });
        }

        private static void AddFloat(BoneLib.BoneMenu.Page p, string name, MelonPreferences_Entry<float> e, float inc, float min, float max)
        {
            // Same as AddBool, but the control also uses the step, minimum and maximum given here.
            p.CreateFloat(name, Color.white, e.Value, inc, min, max, v => { e.Value = v; Dirty(); });
        }
    }
}

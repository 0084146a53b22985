/*
 * Drives the mod end to end through the shared Host, one fact per job. Each test fires rounds past
 * the head with Pass, advances time with Host.Wait, and then reads the effect objects or counts
 * lines in the captured log. The mod's state is shared by every test, so any setting a test
 * changes is pressed back before it ends.
 */
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using MelonLoader;
using SuppressionHost;
using SuppressionMod;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace SuppressionTests
{
    // One test for each job in shared/JOBS.md, in its order.
    public class JobTests : ModTest
    {
        [Fact]
        public void Load()
        {
            // StartLog was captured once, when Game started the host and before any test
            // constructor cleared the log, so the load message is still in it.
            Assert.Contains("[Msg] Suppression loaded. Open BoneMenu -> Suppression.", Game.StartLog);
            // Single throws unless the root menu holds exactly one element named Suppression.
            var page = (Page)Page.Root.Elements.Single(e => e.ElementName == "Suppression");
            Assert.Equal(new[] { "Screen edges", "Blur and contrast", "Audio" }, page.Elements.OfType<Page>().Select(p => p.ElementName));
            // One + step from the default gives 3.25, and the next line steps back to the default
            // for later tests.
            Assert.Equal("Suppression/Effect distance (m) = 3.25", Host.Menu("Suppression/Effect distance (m)", "+"));
            Press("Suppression/Effect distance (m)", "-");
        }

        [Fact]
        public void Settings_are_saved_after_a_pause()
        {
            Assert.Equal("Suppression/Audio/Muffle min Hz = 750", Host.Menu("Suppression/Audio/Muffle min Hz", "+"));
            Press("Suppression/Debug log", "toggle");
            // The save must land between 1.4 and 1.6 seconds after the last change: at 1.4 s the
            // file is missing or lacks the value, and at 1.6 s it holds both values.
            Host.Wait(1.4f);
            Assert.False(File.Exists(MelonPreferences.FilePath) && File.ReadAllText(MelonPreferences.FilePath).Contains("DebugLog = true"));
            Host.Wait(0.2f);
            string saved = File.ReadAllText(MelonPreferences.FilePath);
            Assert.Contains("DebugLog = true", saved);
            // The decimal point is a dot because Game.Start set the invariant culture.
            Assert.Contains("MuffleMinHz = 750.0", saved);
            Press("Suppression/Debug log", "toggle");
            Press("Suppression/Audio/Muffle min Hz", "-");
        }

        [Fact]
        public void Near_miss_suppresses_after_it_lands()
        {
            Press("Suppression/Debug log", "toggle");
            // The round flies from z=10 to z=-10 at x=0.3, so its closest approach is 0.30 m,
            // matching dist in the expected line.
            Pass(0.3f);
            Host.Wait(0.1f);
            Press("Suppression/Debug log", "toggle");
            Assert.True(Suppressed);
            Assert.Equal(1, Logged("[Suppression] pass dist=0.30 impulse=0.58 whiz=False blocked=False speed=400"));
        }

        [Fact]
        public void Screen_edges_cover_the_view_camera_and_lean_away_from_fire()
        {
            // This second camera has a higher depth but renders to a texture, and the vignette
            // must still attach under Host.Camera.
            var mirror = new GameObject("mirror").AddComponent<Camera>();
            mirror.targetTexture = new RenderTexture();
            mirror.depth = 5f;
            Pass(0.3f);
            Host.Wait(0.1f);
            mirror.gameObject.SetActive(false);

            SpriteRenderer vig = Vignette, dark = Host.Find<SpriteRenderer>("darken");
            Assert.True(vig.enabled && dark.enabled && vig.color.a > dark.color.a);
            Assert.Same(Host.Camera.transform, vig.transform.parent.parent);
            // Expected quad height is 2 × 0.3 × tan 30° × 1.3 = 0.6 × 0.5774 × 1.3 ≈ 0.4503, and
            // the darken quad's width is that height times 16/9 ≈ 0.8006.
            float h = 2f * 0.3f * Mathf.Tan(30f * Mathf.Deg2Rad) * 1.3f;
            Assert.Equal(h, vig.transform.localScale.y, 4);
            Assert.Equal(h * 16f / 9f, dark.transform.localScale.x, 4);
            // The round passed at positive x, so a negative offset means the vignette leaned away
            // from it.
            Assert.True(vig.transform.localPosition.x < 0f);
        }

        [Fact]
        public void Post_effects_follow_suppression()
        {
            var data = Host.Camera.GetComponent<UniversalAdditionalCameraData>();
            // The mask includes only layer 3, and the test below requires the volume to sit on
            // that layer.
            data.volumeLayerMask.value = 1 << 3;
            Pass(0.3f);
            Host.Wait(0.1f);
            Volume volume = Host.Find<Volume>("Suppression_Volume");
            Assert.True(volume.isGlobal && volume.weight > 0.1f && data.renderPostProcessing);
            Assert.Equal(3, volume.gameObject.layer);
            var dof = volume.sharedProfile.components.OfType<DepthOfField>().Single();
            Assert.True(dof.active && dof.mode.value == DepthOfFieldMode.Gaussian && dof.mode.overrideState);
            Assert.Equal(-15f, volume.sharedProfile.components.OfType<ColorAdjustments>().Single().saturation.value);
            float peak = volume.weight;
            Host.Wait(2f);
            Assert.True(volume.weight < peak);
        }

        [Fact]
        public void Muffle_lowers_the_listener_cutoff()
        {
            Pass(0.3f);
            Host.Wait(0.1f);
            var lp = Host.Listener.GetComponent<AudioLowPassFilter>();
            // Shortly after the pass the cutoff is between 700 and 1000 Hz, and a second later it
            // is back above 1000 Hz.
            Assert.True(lp.enabled && lp.cutoffFrequency >= 700f && lp.cutoffFrequency < 1000f);
            Host.Wait(1f);
            Assert.True(lp.cutoffFrequency > 1000f);
        }

        [Fact]
        public void Ear_ringing_rises_then_falls_and_weak_rounds_do_not_ring()
        {
            Pass(0.3f);
            Host.Wait(0.03f);
            AudioSource ring = Host.Find<AudioSource>("ring");
            float start = ring.volume;
            Host.Wait(0.03f);
            Assert.True(ring.isPlaying && ring.volume > start);
            Host.Wait(1f);
            Assert.False(ring.isPlaying);

            // At 2.5 m the round still suppresses, but it is too weak to start the ring.
            Pass(2.5f);
            Host.Wait(0.1f);
            Assert.True(Suppressed);
            Assert.False(ring.isPlaying);
        }

        [Fact]
        public void Bullet_whiz_plays_at_the_closest_point_louder_when_closer()
        {
            Press("Suppression/Audio/Bullet whiz sounds", "toggle");
            // Neither the 8 m round nor the 4 m round suppresses, but with whiz on, each one plays
            // a source.
            Pass(8f);
            Host.Wait(0.05f);
            Pass(4f);
            Host.Wait(0.05f);
            Press("Suppression/Audio/Bullet whiz sounds", "toggle");
            AudioSource[] playing = Host.PlayingWhiz();
            Assert.Equal(2, playing.Length);
            AudioSource far = playing.Single(s => s.transform.position.x > 7.99f), near = playing.Single(s => s != far);
            // The far whiz plays at (8, 1.6, 0), the point on its path nearest the head.
            Assert.Equal(0f, Vector3.Distance(new Vector3(8f, 1.6f, 0f), far.transform.position), 3);
            Assert.True(near.volume > far.volume);
            Assert.False(Suppressed);
        }

        [Fact]
        public void Heartbeat_plays_under_heavy_suppression_when_turned_up()
        {
            Pass(0.3f);
            Host.Wait(0.5f);
            // The ?. operator counts a heart source that does not exist yet as silent.
            Assert.False(Host.Find<AudioSource>("heart")?.isPlaying == true);
            Press("Suppression/Audio/Heartbeat volume", "+");
            int beats = 0;
            // 180 steps of 1/90 s cover 2 s, and each change from silent to playing counts as one
            // beat.
            for (int i = 0; i < 180; i++)
            {
                bool before = Host.Find<AudioSource>("heart")?.isPlaying == true;
                Host.Wait(1f / 90f);
                if (!before && Host.Find<AudioSource>("heart").isPlaying) beats++;
            }
            Press("Suppression/Audio/Heartbeat volume", "-");
            Assert.True(beats >= 2);
        }

        [Fact]
        public void Recovery_switches_every_effect_off_sooner_with_a_short_fade()
        {
            float slow = SecondsToCalm();
            // Four steps down in fade time must cut the calming time to under half.
            Press("Suppression/Visual fade time (s)", "-", 4);
            float fast = SecondsToCalm();
            Press("Suppression/Visual fade time (s)", "+", 4);
            Assert.True(fast < slow / 2f);
            Host.Wait(2f);
            Assert.False(Vignette.enabled || Host.Find<SpriteRenderer>("darken").enabled);
            Assert.Null(Host.Find<Volume>("Suppression_Volume"));
            Assert.False(Host.Listener.GetComponent<AudioLowPassFilter>().enabled);
            Assert.False(Host.Find<AudioSource>("ring").isPlaying);
        }

        /// <summary>
        /// Fires one close pass and polls every 0.1 s until the vignette is off, so the result is
        /// accurate to 0.1 s.
        /// </summary>
        private static float SecondsToCalm()
        {
            Pass(0.3f);
            float start = Time.unscaledTime;
            do Host.Wait(0.1f); while (Suppressed);
            return Time.unscaledTime - start;
        }

        [Fact]
        public void Level_change_clears_suppression_and_finds_the_new_camera()
        {
            Pass(0.3f);
            Host.Wait(0.1f);
            SpriteRenderer vig = Vignette;
            Host.Level();
            Host.Wait(0.02f);
            Assert.False(vig.enabled);

            // At 100 m/s the round needs 0.45 s to cover 45 m, so it is still in flight when the
            // level changes and must never suppress.
            Pass(0.3f, 100f, 45f);
            Host.Level();
            Host.Wait(1f);
            Assert.False(vig.enabled);

            Pass(0.3f);
            Host.Wait(0.1f);
            Assert.Same(Host.Camera.transform, Vignette.transform.parent.parent);
            Assert.True(Host.Listener.GetComponent<AudioLowPassFilter>().enabled);
        }

        [Fact]
        public void Frame_error_is_logged_at_most_every_five_seconds()
        {
            Pass(0.3f);
            Host.Wait(0.1f);
            var entry = Settings.VisualSeconds;
            // With the entry null, every tick fails; the error is logged once and then again only
            // after five seconds, giving one line at 4.9 s and two at 5.1 s.
            Settings.VisualSeconds = null;
            Host.Wait(4.9f);
            int first = Logged("[Error] [Suppression] tick error");
            Host.Wait(0.2f);
            int second = Logged("[Error] [Suppression] tick error");
            Settings.VisualSeconds = entry;
            Host.Wait(10f);
            Assert.Equal(new[] { 1, 2 }, new[] { first, second });
            Assert.False(Suppressed);
        }
    }
}

/*
 * Checks the rules behind the job tests: which rounds count at all, cover, travel time, ring
 * strength and the two master switches. Any setting a test toggles is pressed back before it ends.
 */
using SuppressionHost;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SuppressionTests
{
    // The rules that the jobs rest on, where a fault would pass the job tests unseen.
    public class RuleTests : ModTest
    {
        [Fact]
        public void Rounds_from_own_hands_behind_the_muzzle_or_wide_are_ignored()
        {
            Press("Suppression/Debug log", "toggle");
            // Rounds fired from either hand across the face at z=0.5 must log no pass.
            Host.Fire(new Vector3(2f, 1.6f, 0.5f), new Vector3(-2f, 1.6f, 0.5f), 400f, "right");
            Host.Fire(new Vector3(-2f, 1.6f, 0.5f), new Vector3(2f, 1.6f, 0.5f), 400f, "left");
            // This round starts at z=-1 and flies away from the head.
            Host.Fire(new Vector3(0.3f, 1.6f, -1f), new Vector3(0.3f, 1.6f, -20f));
            // A pass 3.2 m to the side is too wide.
            Pass(3.2f);
            Host.Wait(0.2f);
            Press("Suppression/Debug log", "toggle");
            Assert.Equal(0, Logged("[Suppression] pass"));
            Assert.False(Suppressed);
        }

        [Fact]
        public void Cover_stops_the_round_and_its_whiz_but_the_own_rig_counts_as_close()
        {
            Press("Suppression/Audio/Bullet whiz sounds", "toggle");
            // A 0.5 m cover on the path at z=5 blocks both the suppression and the whiz.
            GameObject cover = Host.Cover(new Vector3(0.3f, 1.6f, 5f), 0.5f);
            Pass(0.3f);
            Host.Wait(0.2f);
            cover.SetActive(false);
            Press("Suppression/Audio/Bullet whiz sounds", "toggle");
            Assert.False(Suppressed || Host.Find<AudioSource>("whiz0")?.isPlaying == true);

            Press("Suppression/Debug log", "toggle");
            // The player's own rig does not count as cover, so a pass at 0.11 m is logged with
            // dist=0.10.
            Pass(0.11f);
            Press("Suppression/Debug log", "toggle");
            Assert.Equal(1, Logged("[Suppression] pass dist=0.10"));
        }

        [Fact]
        public void Round_lands_after_its_travel_time_and_slow_guns_count_as_400()
        {
            // Speed 10 is counted as 400, and 45 m / 400 m/s ≈ 0.11 s, so the round has landed by
            // 0.15 s.
            Pass(0.3f, 10f, 45f);
            Host.Wait(0.15f);
            Assert.True(Suppressed);

            Host.Level();
            Host.Wait(1f);
            // At 100 m/s the 45 m takes 0.45 s, so the round has not landed at 0.3 s but has
            // landed by 0.5 s.
            Pass(0.3f, 100f, 45f);
            Host.Wait(0.3f);
            Assert.False(Suppressed);
            Host.Wait(0.2f);
            Assert.True(Suppressed);
        }

        [Fact]
        public void Weaker_round_does_not_cut_a_louder_ring_short()
        {
            // The pass at x=0 rings loudly, and the weaker 1.5 m pass 0.2 s later must leave the
            // ring volume above 0.025.
            Pass(0f);
            Host.Wait(0.2f);
            Pass(1.5f);
            Host.Wait(0.05f);
            Assert.True(Host.Find<AudioSource>("ring").volume > 0.025f);
        }

        [Fact]
        public void Post_effects_off_keeps_the_volume_off()
        {
            Press("Suppression/Blur and contrast/Post effects", "toggle");
            Pass(0.3f);
            Host.Wait(0.1f);
            Press("Suppression/Blur and contrast/Post effects", "toggle");
            Assert.True(Suppressed);
            Assert.Null(Host.Find<Volume>("Suppression_Volume"));
        }

        [Fact]
        public void Enabled_off_ignores_every_round()
        {
            Press("Suppression/Enabled", "toggle");
            Pass(0.3f);
            Host.Wait(0.1f);
            Press("Suppression/Enabled", "toggle");
            Assert.False(Suppressed);
        }
    }
}

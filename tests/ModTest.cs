using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using MelonLoader;
using SuppressionHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuppressionTests
{
    // The mod's state is static, so it is started once, as MelonLoader starts it, for the whole run.
    public static class Game
    {
        /// <summary>
        /// Static fields start in the order they are written. Log must exist before the Host
        /// starts, and StartLog then holds only the start-up output.
        /// </summary>
        public static readonly StringWriter Log = new StringWriter();
        public static readonly Host Host = Start();
        public static readonly string StartLog = Log.ToString();

        private static Host Start()
        {
            // With the invariant culture, numbers print as "3.25" and never with a comma.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            // The settings file is removed so that the run starts from defaults.
            if (File.Exists(MelonPreferences.FilePath)) File.Delete(MelonPreferences.FilePath);
            Console.SetOut(Log);
            return new Host();
        }
    }

    public abstract class ModTest
    {
        protected static readonly Host Host = Game.Host;

        // A level change brings the mod to rest; the wait lets its once-a-second camera search run again.
        protected ModTest()
        {
            Host.Level();
            Host.Wait(1f);
            // Clearing the log means Logged counts only lines from this test.
            Game.Log.GetStringBuilder().Clear();
        }

        protected static SpriteRenderer Vignette => Host.Find<SpriteRenderer>("vignette");
        protected static bool Suppressed => Vignette?.enabled == true;

        // A round that passes the head sideways at x, fired from z metres in front of it.
        protected static void Pass(float x, float speed = 400f, float z = 10f) =>
            Host.Fire(new Vector3(x, 1.6f, z), new Vector3(x, 1.6f, -z), speed);

        /// <summary>
        /// Regex.Escape is needed because the log text contains brackets and dots.
        /// </summary>
        protected static int Logged(string text) => Regex.Matches(Game.Log.ToString(), Regex.Escape(text)).Count;

        protected static void Press(string path, string action, int times = 1)
        {
            for (int i = 0; i < times; i++) Assert.NotNull(Host.Menu(path, action));
        }
    }
}

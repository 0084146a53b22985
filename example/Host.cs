// The host's part, as MelonLoader, BoneLib and the game play it: loads the mod, runs its frames, builds the
// player, fires guns, changes the level and presses BoneMenu. Program.cs drives it from standard input.
using System;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SuppressionHost
{
    public class Host
    {
        private const float FrameRate = 90f;

        private readonly MelonMod _mod;
        /// <summary>
        /// The current rig. Part parents every body part under it, Level deactivates it, and
        /// BuildPlayer replaces it.
        /// </summary>
        private GameObject _rig;

        public Host()
        {
            Assembly assembly = Assembly.Load("Suppression");
            _mod = (MelonMod)Activator.CreateInstance(assembly.GetCustomAttribute<MelonInfoAttribute>().SystemType);
            _mod.OnInitializeMelon();
            BuildPlayer();
        }

        /// <summary>
        /// BuildPlayer sets this and Listener to the components on the newest rig's head; Show
        /// reads both.
        /// </summary>
        public Camera Camera { get; private set; }
        public AudioListener Listener { get; private set; }

        /// <summary>
        /// Only objects active in the hierarchy are searched, in creation order, so the first match
        /// by name wins; null when none matches.
        /// </summary>
        public static T Find<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(c => c.name == name);

        /// <summary>
        /// A source counts only while it plays; a non-looping clip stops counting once its length
        /// has passed on the clock that Wait advances.
        /// </summary>
        public static AudioSource[] PlayingWhiz() =>
            UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.name.StartsWith("whiz") && s.isPlaying).ToArray();

        public void Wait(float seconds)
        {
            // Seconds become whole 90 Hz frames by rounding, so 0.1 s gives 9 frames. Anything
            // under about half a frame (0.0056 s), or a negative time, runs none.
            for (int i = (int)Math.Round(seconds * FrameRate); i > 0; i--)
            {
                // Time moves before each late update, so the mod sees a delta of 1/90 s and a
                // clock already advanced; it gets no other per-frame call.
                Time.Advance(1f / FrameRate);
                _mod.OnLateUpdate();
            }
        }

        public void Fire(Vector3 from, Vector3 target, float speed = 400f, string hand = null)
        {
            // A new gun object for every shot, left in the scene; its own transform is the fire
            // point, turned to look from 'from' toward target.
            var gun = new GameObject("gun").AddComponent<Gun>();
            gun.transform.position = from;
            gun.transform.rotation = Quaternion.LookRotation(target - from);
            gun.firePointTransform = gun.transform;
            gun.muzzleVelocity = speed;
            // Holding the gun in a hand lets Player.GetComponentInHand find it there; any other
            // hand value leaves it unheld, and a held gun replaces the hand's previous object.
            if (hand == "left") Player.LeftHand.heldObject = gun.gameObject;
            if (hand == "right") Player.RightHand.heldObject = gun.gameObject;
            gun.Fire();
        }

        public GameObject Cover(Vector3 at, float radius)
        {
            // The sphere stays active and enabled on layer 0, so Physics.Raycast tests it for any
            // mask that includes bit 0.
            var cover = new GameObject("cover").AddComponent<SphereCollider>();
            cover.transform.position = at;
            cover.radius = radius;
            return cover.gameObject;
        }

        /// <summary>
        /// ChangeLevel fires OnLevelUnloaded, then this callback, then OnLevelLoaded. The old rig
        /// is only deactivated, which hides all its parts from searches and rays, so by the time
        /// the mod hears the load Player already holds the new parts.
        /// </summary>
        public void Level() => Hooking.ChangeLevel(() =>
        {
            _rig.SetActive(false);
            BuildPlayer();
        });

        // Presses the element at a path under Page.Root; returns the path and its new value, or null when
        // there is no such element or it takes no such press.
        public string Menu(string path, string action)
        {
            // Each name is looked up on the current page. A miss or a non-page sets page to null,
            // and every later name then yields null, so element ends non-null only when the whole
            // path matches exactly; among equal names the first wins.
            Page page = Page.Root;
            Element element = null;
            foreach (string name in path.Split('/'))
            {
                element = page?.Elements.FirstOrDefault(e => e.ElementName == name);
                page = element as Page;
            }
            // A page as the last element, or an action the element does not take, falls through to
            // null.
            switch (element)
            {
                case BoolElement b when action == "toggle":
                    // Toggle runs the element's callback with the new value, so the mod reacts
                    // before the line is returned.
                    b.Toggle();
                    return path + " = " + b.Value;
                case FloatElement f when action == "+" || action == "-":
                    // The step is clamped to the element's range and then called back, so + at the
                    // maximum reports the same value again.
                    if (action == "+") f.Increment(); else f.Decrement();
                    // Up to three decimals with no trailing zeros: 0.25 prints 0.25 and 1 prints
                    // 1.
                    return path + " = " + f.Value.ToString("0.###");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Objects that are missing or inactive read as off, with alpha, weight and ring volume 0
        /// and a cutoff of 22000.
        /// </summary>
        public string Show()
        {
            SpriteRenderer vig = Find<SpriteRenderer>("vignette"), dark = Find<SpriteRenderer>("darken");
            Volume volume = Find<Volume>("Suppression_Volume");
            AudioLowPassFilter lp = Listener.GetComponent<AudioLowPassFilter>();
            AudioSource ring = Find<AudioSource>("ring"), heart = Find<AudioSource>("heart");
            return "t=" + Time.unscaledTime.ToString("F2")
                + " vignette=" + On(vig?.enabled) + " a=" + (vig?.color.a ?? 0f).ToString("F2")
                + " darken=" + On(dark?.enabled) + " a=" + (dark?.color.a ?? 0f).ToString("F2")
                + " volume=" + On(volume != null) + " weight=" + (volume?.weight ?? 0f).ToString("F2")
                + " postprocessing=" + Camera.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing.ToString().ToLowerInvariant()
                + " lowpass=" + On(lp?.enabled) + " cutoff=" + (lp?.cutoffFrequency ?? 22000f).ToString("F0")
                + " ring=" + On(ring?.isPlaying) + " ringvol=" + (ring?.volume ?? 0f).ToString("F3")
                + " whiz=" + PlayingWhiz().Length + " heart=" + On(heart?.isPlaying);
        }

        /// <summary>
        /// Both a missing object (null) and false read as off.
        /// </summary>
        private static string On(bool? value) => value == true ? "on" : "off";

        private void BuildPlayer()
        {
            _rig = new GameObject("rig");
            Player.RigManager = _rig.AddComponent<RigManager>();
            Player.Head = Part("head", new Vector3(0f, 1.6f, 0f));
            // Only the head gets a collider (radius 0.12), so it is the only body part a ray can
            // hit.
            Player.Head.gameObject.AddComponent<SphereCollider>().radius = 0.12f;
            Player.Chest = Part("chest", new Vector3(0f, 1.3f, 0f));
            Player.LeftHand = Part("left hand", new Vector3(-0.3f, 1.2f, 0.3f)).gameObject.AddComponent<Hand>();
            Player.RightHand = Part("right hand", new Vector3(0.3f, 1.2f, 0.3f)).gameObject.AddComponent<Hand>();

            // With zero local offset and no rotation, the camera sits at the head (y 1.6) and
            // faces +z.
            var view = new GameObject("view camera") { tag = "MainCamera" };
            view.transform.SetParent(Player.Head, false);
            Camera = view.AddComponent<Camera>();
            view.AddComponent<UniversalAdditionalCameraData>();
            Listener = view.AddComponent<AudioListener>();
        }

        /// <summary>
        /// SetParent keeps the local position, and then the world position is set through the
        /// parent. The rig sits unrotated at the origin, so local equals world here.
        /// </summary>
        private Transform Part(string name, Vector3 at)
        {
            var part = new GameObject(name);
            part.transform.SetParent(_rig.transform, false);
            part.transform.position = at;
            return part.transform;
        }
    }
}

// Stand-in for BoneLib, the BONELAB modding library: the game hooks, the player's parts (which the host
// sets), and BoneMenu pages that keep their tree and elements so that a host can press them.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo
    {
    }

    public static class Hooking
    {
        public static event Action<Gun> OnPostFireGun;
        public static event Action OnLevelUnloaded;
        public static event Action<LevelInfo> OnLevelLoaded;

        internal static void PostFireGun(Gun gun) => OnPostFireGun?.Invoke(gun);

        // A level change: the old level goes, loadLevel puts the new one in place, then it counts as loaded.
        public static void ChangeLevel(Action loadLevel)
        {
            OnLevelUnloaded?.Invoke();
            loadLevel();
            OnLevelLoaded?.Invoke(new LevelInfo());
        }
    }

    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static Transform Head { get; set; }
        public static Transform Chest { get; set; }
        public static bool HandsExist => LeftHand != null && RightHand != null;

        public static T GetComponentInHand<T>(Hand hand) where T : Component =>
            hand == null || hand.heldObject == null ? null : hand.heldObject.GetComponent<T>();
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            // The color is dropped in this stub; BoneLib's element keeps it as its color.
            ElementName = name;
        }

        public string ElementName { get; }
    }

    public class Page : Element
    {
        private Page(string name, Color color) : base(name, color) { }

        public static Page Root { get; } = new Page("Root", Color.white);
        public List<Element> Elements { get; } = new List<Element>();

        /// <summary>
        /// maxElements is ignored in this stub, while BoneLib uses it to cap how many elements one
        /// page shows.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            var page = new Page(name, color);
            // Here the page itself becomes an element of its parent; BoneLib adds a link element
            // that leads to it instead.
            if (createLink) Elements.Add(page);
            return page;
        }

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) =>
            Add(new BoolElement(name, color, value, callback));

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, value, increment, min, max, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        public void Toggle()
        {
            Value = !Value;
            _callback?.Invoke(Value);
        }
    }

    public class FloatElement : Element
    {
        private readonly float _increment, _min, _max;
        private readonly Action<float> _callback;

        internal FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color)
        {
            Value = value;
            _increment = increment;
            _min = min;
            _max = max;
            _callback = callback;
        }

        public float Value { get; private set; }

        public void Increment() => Step(_increment);
        public void Decrement() => Step(-_increment);

        private void Step(float by)
        {
            Value = Mathf.Clamp(Value + by, _min, _max);
            _callback?.Invoke(Value);
        }
    }
}

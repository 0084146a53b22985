// Stand-in for MelonLoader, the mod loader: the mod base class, its start attributes, the console logger,
// and preferences that are saved as TOML to UserData/MelonPreferences.cfg and read back at the next start.
using System;
using System.Collections.Generic;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateUpdate() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            // Name, version and author are dropped here; MelonLoader's attribute keeps them as
            // properties.
            SystemType = type;
        }

        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here, while MelonLoader keeps them as the game's developer
        /// and name.
        /// </summary>
        public MelonGameAttribute(string developer, string name)
        {
        }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// This prints a bare level tag, while MelonLoader's line carries a timestamp and the mod's
        /// name.
        /// </summary>
        public static void Msg(string text) => Console.WriteLine("[Msg] " + text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
        public static void Error(string text) => Console.WriteLine("[Error] " + text);
    }

    public static class MelonPreferences
    {
        public const string FilePath = "UserData/MelonPreferences.cfg";

        private static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            TomlValue saved = null;
            if (File.Exists(FilePath)) TomlParser.ParseFile(FilePath).TryGetValue(identifier, out saved);
            var category = new MelonPreferences_Category(identifier, saved as TomlTable);
            _categories.Add(category);
            return category;
        }

        public static void Save()
        {
            TomlDocument doc = TomlDocument.CreateEmpty();
            foreach (MelonPreferences_Category c in _categories)
            {
                var table = new TomlTable();
                foreach (KeyValuePair<string, Func<TomlValue>> e in c.Entries) table.PutValue(e.Key, e.Value());
                doc.PutValue(c.Identifier, table);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, doc.SerializedValue);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly TomlTable _saved;

        internal MelonPreferences_Category(string identifier, TomlTable saved)
        {
            Identifier = identifier;
            _saved = saved;
        }

        internal string Identifier { get; }
        internal Dictionary<string, Func<TomlValue>> Entries { get; } = new Dictionary<string, Func<TomlValue>>();

        // A value saved by an earlier run wins over the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (_saved != null && _saved.TryGetValue(identifier, out TomlValue v)) entry.Value = TomletMain.To<T>(v);
            Entries[identifier] = () => TomletMain.ValueFrom(entry.Value);
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

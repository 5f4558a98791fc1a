// Stand-in for MelonLoader (the mod loader): preferences kept in UserData/MelonPreferences.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        public static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            MelonPreferences_Category category = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category == null) Categories.Add(category = new MelonPreferences_Category(identifier));
            return category;
        }

        /// <summary>The stored text of one entry, or null.</summary>
        internal static string ReadStored(string category, string key)
            => ReadFile().TryGetValue(category, out var entries) && entries.TryGetValue(key, out string value) ? value : null;

        /// <summary>The file's "[Category]" sections with their "Key = value" lines.</summary>
        private static Dictionary<string, Dictionary<string, string>> ReadFile()
        {
            var sections = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return sections;
            string current = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) sections.TryAdd(current = line.Substring(1, line.Length - 2), new Dictionary<string, string>());
                else if (current != null && split > 0) sections[current][line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
            return sections;
        }

        internal static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Sections and entries that were not created in this run are kept as they are.
            var sections = ReadFile();
            foreach (MelonPreferences_Category category in Categories)
            {
                sections.TryAdd(category.Identifier, new Dictionary<string, string>());
                foreach (MelonPreferences_Entry entry in category.Entries) sections[category.Identifier][entry.Identifier] = entry.ToStoredText();
            }
            using var writer = new StreamWriter(FilePath);
            foreach (var section in sections)
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var pair in section.Value) writer.WriteLine($"{pair.Key} = {pair.Value}");
                writer.WriteLine();
            }
        }

        /// <summary>Forgets the categories of this run, as a restart of the game does.</summary>
        internal static void Reset() => Categories.Clear();
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        /// <summary>A stored value from the preferences file wins over the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
            // display_name and description are dropped here, while MelonLoader keeps them and
            // writes the description into the file as a comment.
            var entry = new MelonPreferences_Entry<T>(identifier, default_value, description);
            string stored = MelonPreferences.ReadStored(Identifier, identifier);
            if (stored != null)
            {
                try { entry.Value = (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// printmsg is ignored here and nothing is logged, while MelonLoader logs the save when it
        /// is true.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract string ToStoredText();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue, string description)
        {
            Identifier = identifier;
            Value = defaultValue;
        }

        public T Value { get; set; }

        /// <summary>
        /// Values are written bare and lower-cased, so a string entry is stored without quotes and
        /// loses its case. MelonLoader writes the file as TOML, where strings stay in quotes and
        /// keep their case.
        /// </summary>
        internal override string ToStoredText() => Convert.ToString(Value, CultureInfo.InvariantCulture).ToLowerInvariant();
    }
}

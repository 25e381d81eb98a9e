using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Ember.Presentation
{
    // UI strings are written in English in code. These lookups translate
    // them into Vietnamese unless the English mode is selected.
    public static class Language
    {
        [Serializable] sealed class Entry { public string en; public string vi; }
        [Serializable] sealed class Table { public Entry[] entries; }

        const string Preference = "ember.language";
        public static string Code { get; private set; } = "vi";
        static readonly Dictionary<string, string> translations = new Dictionary<string, string>();
        static Regex fragments;

        // Loaded with JsonUtility from a resource, without a MonoBehaviour
        // instance.
        public static void Initialize(string commandLineOverride)
        {
            if (fragments == null) {
                // Duplicate English keys make Add throw. An empty entries list produces an empty
                // pattern, which matches everywhere and would make Replace fail on the empty
                // match.
                Table table = JsonUtility.FromJson<Table>(Resources.Load<TextAsset>("vietnamese").text);
                List<string> order = new List<string>();
                foreach (Entry entry in table.entries) {
                    translations.Add(entry.en, entry.vi); order.Add(entry.en);
                }
                // Replace the longest known phrases first so nested strings do
                // not consume their own suffix.
                order.Sort((a, b) => b.Length.CompareTo(a.Length));
                // Alternation picks the first alternative that matches at a position, so sorting
                // longest first decides which phrase wins.
                fragments = new Regex(string.Join("|", order.ConvertAll(Regex.Escape)));
            }
            string saved = PlayerPrefs.GetString(Preference, "vi");
            // Any value other than "en" falls back to Vietnamese, and a command-line override
            // takes precedence over the saved preference without being saved.
            Code = (commandLineOverride ?? saved) == "en" ? "en" : "vi";
        }
        public static void Select(string code)
        {
            if (code != "vi" && code != "en") throw new ArgumentException("Unsupported language");
            // Persisted straight away so the choice survives a restart. Initialize reads it back
            // unless the command line overrides it.
            Code = code; PlayerPrefs.SetString(Preference, code); PlayerPrefs.Save();
        }
        public static string Text(string value)
        {
            // Before Initialize has run, text passes through untranslated.
            if (Code == "en" || string.IsNullOrEmpty(value) || fragments == null) return value;
            string exact;
            // The dictionary matches whole UI/log phrases. The English
            // patterns are escaped so operators or punctuation in UI logs are
            // matched literally, not as regex syntax.
            if (translations.TryGetValue(value, out exact)) return exact;
            // Each match is by construction an English key, so the lookup cannot miss, and any
            // text outside the known phrases stays in English.
            return fragments.Replace(value, match => translations[match.Value]);
        }
    }
}

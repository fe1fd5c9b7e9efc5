/*
 * Loads JSON translation catalogs from a languages folder, checks each one against English, and
 * serves formatted strings in the selected language. Every catalog lives in one shared static
 * list, which is filled by Initialize either directly or lazily on first access to Current or
 * Languages. Initialize always resets the current language to English. DetectLanguage maps a
 * culture name to a catalog code, Select switches language, T looks up text with an English
 * fallback, and SourceOf maps displayed text back to its key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FL27Installer
{
    public sealed class LanguageInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public bool RightToLeft { get; set; }
        /// <summary>
        /// Holds the whole catalog, including keys starting with "_" such as "_language"; those are
        /// metadata and skipped by validation and SourceOf.
        /// </summary>
        internal Dictionary<string, string> Messages;
        public override string ToString() { return Name; }
    }

    public static class I18n
    {
        /// <summary>
        /// An empty list means "not loaded"; EnsureLoaded relies on that.
        /// </summary>
        static readonly List<LanguageInfo> languages = new List<LanguageInfo>();
        static LanguageInfo current;

        public static LanguageInfo Current { get { EnsureLoaded(); return current; } }
        public static IList<LanguageInfo> Languages { get { EnsureLoaded(); return languages.AsReadOnly(); } }

        public static void Initialize(string directory)
        {
            languages.Clear();
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("The languages folder is missing. Extract the complete installer package.");
            // Sorting by path keeps the Languages order stable, and the file name becomes the
            // code, e.g. "pt-BR.json" gives "pt-BR".
            foreach (string file in Directory.GetFiles(directory, "*.json").OrderBy(p => p))
            {
                var serializer = new DataContractJsonSerializer(typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                Dictionary<string, string> values;
                using (var stream = File.OpenRead(file)) values = (Dictionary<string, string>)serializer.ReadObject(stream);
                string code = Path.GetFileNameWithoutExtension(file);
                if (!values.ContainsKey("_language")) throw new InvalidDataException("Missing language name: " + code);
                languages.Add(new LanguageInfo { Code = code, Name = values["_language"], RightToLeft = code == "ar", Messages = values });
            }
            var english = languages.FirstOrDefault(l => l.Code == "en");
            if (english == null) throw new InvalidDataException("The English language fallback is missing.");
            // Every catalog, English included, must have each non-metadata English key with a
            // non-blank value and a matching placeholder set.
            foreach (var lang in languages) foreach (var pair in english.Messages.Where(p => !p.Key.StartsWith("_")))
            {
                string value;
                if (!lang.Messages.TryGetValue(pair.Key, out value) || string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Incomplete language catalog: " + lang.Code + " / " + pair.Key);
                if (Placeholders(pair.Value) != Placeholders(value)) throw new InvalidDataException("Invalid translation placeholders: " + lang.Code + " / " + pair.Key);
            }
            current = english;
        }

        static string Placeholders(string text)
        {
            // Builds a sorted, comma-joined list of {n} tokens with duplicates kept, so "{1} of
            // {0}" gives "{0},{1}"; order may differ between translations but indices and counts
            // must match.
            return string.Join(",", Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).OrderBy(s => s));
        }

        static void EnsureLoaded()
        {
            if (languages.Count == 0) Initialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "languages"));
        }

        public static string DetectLanguage(string cultureName)
        {
            string culture = (cultureName ?? "").ToLowerInvariant();
            // Lowercasing makes "zh-Hant-HK" contain "hant", giving "zh-TW", while "zh-SG" gives
            // "zh-CN"; these results are not checked against loaded catalogs.
            if (culture.StartsWith("zh")) return culture.Contains("tw") || culture.Contains("hk") || culture.Contains("mo") || culture.Contains("hant") ? "zh-TW" : "zh-CN";
            if (culture.StartsWith("pt")) return "pt-BR";
            string prefix = culture.Split('-')[0];
            // "fr-CA" becomes "fr" only if a catalog code is exactly "fr", since this comparison
            // is case-sensitive, otherwise "en".
            return Languages.Any(l => l.Code == prefix) ? prefix : "en";
        }

        public static void Select(string code)
        {
            EnsureLoaded();
            // Matching ignores case, and an unknown code quietly selects English.
            var found = languages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
            current = found ?? languages.First(l => l.Code == "en");
        }

        public static bool Contains(string key) { return Current.Messages.ContainsKey(key); }

        public static string SourceOf(string text)
        {
            if (Contains(text)) return text;
            // The first match in Languages order wins; unmatched text comes back unchanged.
            foreach (var language in Languages) foreach (var pair in language.Messages) if (!pair.Key.StartsWith("_") && pair.Value == text) return pair.Key;
            return text;
        }

        public static string T(string key, params object[] arguments)
        {
            string result;
            if (!Current.Messages.TryGetValue(key, out result))
            {
                var fallback = languages.First(l => l.Code == "en");
                if (!fallback.Messages.TryGetValue(key, out result)) result = key;
            }
            // With no arguments the text is returned as is, so braces in it are not treated as
            // format items.
            return arguments.Length == 0 ? result : string.Format(CultureInfo.GetCultureInfo(Current.Code), result, arguments);
        }
    }

    sealed class CaptionPanel : Panel
    {
        /// <summary>
        /// The bitwise AND binds before the OR, so one extended style bit is cleared and another is
        /// then set.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ExStyle = cp.ExStyle & ~0x00400000 | 0x00100000; return cp; } }
    }
}

/*
 * Chooses a language code from the config setting or the game's selected locale, maps it onto one
 * of the supported codes, and looks up the monster's name in that language. Bind must run before
 * Code can read the setting; until it does, Code behaves as Auto. Code caches its answer for one
 * second of unscaled time. Tick runs every frame from the plugin's Update and, at most four times
 * a second, writes that name onto the EnemyParent above each WendigoAI. Failures in the locale
 * lookup or the name update are swallowed, which leaves English or the previous name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace Wendigo
{
    /// The strings this mod shows the player, in English and 20 other languages: the
    /// monster's name.
    internal static class Lang
    {
        /// The language codes offered; "es-419" is Latin American Spanish.
        internal static readonly string[] Codes =
        {
            "en", "fr", "de", "es", "es-419", "it", "pt", "pt-BR", "ru", "uk", "pl", "tr", "ja",
            "ko", "zh-Hans", "zh-Hant", "ar", "da", "fi", "sv", "th"
        };

        internal static ConfigEntry<string> Cfg;

        internal static void Bind(ConfigFile config)
        {
            // Auto comes first, so the accepted values are Auto plus the 21 codes, and Auto is
            // also the default.
            var choices = new List<string> { "Auto" };
            choices.AddRange(Codes);
            Cfg = config.Bind("Language", "Language", "Auto",
                new ConfigDescription(
                    "Language of this monster's in-game texts (its name when grabbed). Auto = the game's language (English if the game's language is not one of these).",
                    new AcceptableValueList<string>(choices.ToArray())));
        }

        private static string code = "en";
        /// <summary>
        /// Starts far in the past so the first read of Code computes a value instead of returning
        /// the cached "en".
        /// </summary>
        private static float codeAt = -99f;

        /// The language in effect right now. One lookup a second is enough to follow a change
        /// of the game's language without reading it every frame.
        internal static string Code
        {
            get
            {
                // Unscaled time keeps the cache expiring even while timeScale is 0.
                if (Time.unscaledTime - codeAt < 1f) return code;
                codeAt = Time.unscaledTime;
                var c = Cfg != null ? Cfg.Value : "Auto";
                // The match is trimmed and ignores case, so " auto" counts; an empty setting also
                // counts as Auto.
                if (string.IsNullOrEmpty(c) || c.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
                {
                    // English stays when the locale is null or reading it throws.
                    c = "en";
                    try
                    {
                        var locale = LocalizationSettings.SelectedLocale;
                        if (locale != null) c = locale.Identifier.Code;   // e.g. "fr-FR"
                    }
                    catch (Exception) { }
                }
                // Both typed settings and locale codes pass through Normalize, so "pt_BR" from the
                // config becomes "pt-BR".
                code = Normalize(c);
                return code;
            }
        }

        private static float nextTick;
        internal const bool HasMessages = false;

        /// Keeps the enemy's name (EnemyParent.enemyName) in the language in effect, checked
        /// four times a second, so a change of the game's language follows. Name never comes
        /// out empty: Pick falls back to English.
        internal static void Tick()
        {
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.25f;
            try
            {
                var name = Name;   // never empty
                foreach (var ai in WendigoAI.All)
                {
                    if (!ai) continue;
                    // The true argument lets the search pass through inactive parents.
                    var parent = ai.GetComponentInParent<EnemyParent>(true);
                    // Writes only on a change, so a steady language costs only the comparison.
                    if (parent && parent.enemyName != name) parent.enemyName = name;
                }
            }
            catch (Exception) { }
        }

        internal static string Normalize(string c)
        {
            // Example: "fr_FR" becomes "fr-fr", matches none of the special prefixes, and its
            // first two letters "fr" are in Codes, so the result is "fr". "nl-NL" gives "nl",
            // which is not in Codes, so the result is "en".
            c = (c ?? "en").Trim().Replace('_', '-').ToLowerInvariant();
            // A zh code that contains hant, tw, hk or mo is traditional; every other zh code,
            // plain "zh" included, is simplified.
            if (c.StartsWith("zh"))            // "zh", "zh-cn", "zh-hant", "zh-tw", "zh-hk"...
                return (c.Contains("hant") || c.Contains("tw") || c.Contains("hk") || c.Contains("mo"))
                    ? "zh-Hant" : "zh-Hans";
            // Only "es" and "es-es" map to "es"; every other Spanish variant maps to "es-419".
            if (c.StartsWith("es"))
                return (c == "es" || c == "es-es") ? "es" : "es-419";   // "es-419", "es-mx", "es-ar"...
            if (c.StartsWith("pt"))
                return c == "pt-br" ? "pt-BR" : "pt";
            // Mixed-case codes are returned by the branches above, because after lowercasing this
            // lookup can only match the lowercase two-letter codes.
            var by2 = c.Length >= 2 ? c.Substring(0, 2) : c;
            return Array.IndexOf(Codes, by2) >= 0 ? by2 : "en";
        }

        /// The text of a dictionary in the given language, falling back to English.
        internal static string Pick(Dictionary<string, string> t)
        {
            // Every table needs an "en" entry, because a missing or empty entry for the current
            // code falls back to it.
            return t.TryGetValue(Code, out var s) && !string.IsNullOrEmpty(s) ? s : t["en"];
        }

        // ---- The words ---------------------------------------------------------------------

        /// The monster's name, shown when it is grabbed.
        internal static readonly Dictionary<string, string> NameTable = new Dictionary<string, string>
        {
            { "en", "Wendigo" },
            { "fr", "Wendigo" },
            { "de", "Wendigo" },
            { "es", "Wendigo" },
            { "es-419", "Wendigo" },
            { "it", "Wendigo" },
            { "pt", "Wendigo" },
            { "pt-BR", "Wendigo" },
            { "ru", "Вендиго" },
            { "uk", "Вендіго" },
            { "pl", "Wendigo" },
            { "tr", "Wendigo" },
            { "ja", "ウェンディゴ" },
            { "ko", "웬디고" },
            { "zh-Hans", "温迪戈" },
            { "zh-Hant", "溫迪戈" },
            { "ar", "ويندغو" },
            { "da", "Wendigo" },
            { "fi", "Wendigo" },
            { "sv", "Wendigo" },
            { "th", "เวนดิโก" },
        };

        internal static string Name { get { return Pick(NameTable); } }
    }
}

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

// Every in-game text this mod adds (the name shown when grabbed), per language.
namespace Wendigo
{
    internal static class Lang
    {
        /// <summary>
        /// Two-letter entries are reached through Normalize's prefix check. The regional ones
        /// (es-419, pt-BR, zh-*) only come from its special cases.
        /// </summary>
        internal static readonly string[] Codes = {
            "en", "fr", "de", "es", "es-419", "it", "pt", "pt-BR", "ru", "uk", "pl", "tr",
            "ja", "ko", "zh-Hans", "zh-Hant", "ar", "da", "fi", "sv", "th",
        };

        internal static ConfigEntry<string> Cfg;
        static string code = "en";
        static float codeAt = -99f;
        static float nextTick;

        /// <summary>
        /// Pick reads "en" as the fallback, so that key must stay in the table.
        /// </summary>
        internal static readonly Dictionary<string, string> NameTable = new Dictionary<string, string> {
            {"en","Wendigo"}, {"fr","Wendigo"}, {"de","Wendigo"}, {"es","Wendigo"}, {"es-419","Wendigo"},
            {"it","Wendigo"}, {"pt","Wendigo"}, {"pt-BR","Wendigo"}, {"ru","Вендиго"}, {"uk","Вендіго"},
            {"pl","Wendigo"}, {"tr","Wendigo"}, {"ja","ウェンディゴ"}, {"ko","웬디고"},
            {"zh-Hans","温迪戈"}, {"zh-Hant","溫迪戈"}, {"ar","ويندغو"}, {"da","Wendigo"},
            {"fi","Wendigo"}, {"sv","Wendigo"}, {"th","เวนดิโก"},
        };

        internal const bool HasMessages = false;   // no ingame messages, only the enemy's name

        internal static void Bind(ConfigFile config)
        {
            var choices = new List<string> { "Auto" };
            choices.AddRange(Codes);
            Cfg = config.Bind("Language", "Language", "Auto", new ConfigDescription(
                "Language of this monster's in-game texts (its name when grabbed). Auto = the game's language (English if the game's language is not one of these).",
                new AcceptableValueList<string>(choices.ToArray())));
        }

        // Pushes the localized name to the prefab and to every live Wendigo (once a second).
        internal static void Tick()
        {
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            try
            {
                // Writing to the prefab too means copies spawned later already carry the current
                // name.
                string name = Name;
                if (Plugin.Prefab)
                {
                    EnemyParent parent = Plugin.Prefab.GetComponentInChildren<EnemyParent>(true);
                    if (parent) parent.enemyName = name;
                }
                foreach (WendigoAI ai in WendigoAI.All)
                {
                    if (!ai) continue;
                    EnemyParent parent = ai.GetComponentInParent<EnemyParent>(true);
                    // Written only on a change, to avoid touching every enemy each second.
                    if (parent && parent.enemyName != name) parent.enemyName = name;
                }
            }
            catch (Exception) { }
        }

        // The setting's value, or the live game language when it is "Auto" (checked once a second).
        internal static string Code
        {
            get
            {
                // Cached for 1 s, so a setting or game-language change shows up within about a
                // second.
                if (Time.unscaledTime - codeAt < 1f) return code;
                codeAt = Time.unscaledTime;
                // "Auto" = the game's language when it ships one of ours, else English.
                string c = Cfg != null ? Cfg.Value : "Auto";
                if (string.IsNullOrEmpty(c) || c.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
                {
                    c = "en";
                    // SelectedLocale can throw before localization has started. In that case the
                    // code stays "en".
                    try { Locale loc = LocalizationSettings.SelectedLocale; if (loc != null) c = loc.Identifier.Code; } catch (Exception) { }
                }
                code = Normalize(c);
                return code;
            }
        }

        // A Unity locale, region aliases and OS locales folded onto a shipped code.
        internal static string Normalize(string c)
        {
            // Examples: "zh_TW" gives zh-Hant, "es-MX" gives es-419, "pt-PT" gives pt, "fr-CA"
            // gives fr, and an unknown or empty code gives en.
            c = (c ?? "en").Trim().Replace('_', '-').ToLowerInvariant();
            if (c.StartsWith("zh"))
            {
                if (c.Contains("hant") || c.Contains("tw") || c.Contains("hk") || c.Contains("mo")) return "zh-Hant";
                return "zh-Hans";
            }
            if (c.StartsWith("es")) return (c == "es" || c == "es-es") ? "es" : "es-419";
            if (c.StartsWith("pt")) return c == "pt-br" ? "pt-BR" : "pt";
            string two = c.Length >= 2 ? c.Substring(0, 2) : c;
            return Array.IndexOf(Codes, two) >= 0 ? two : "en";
        }

        // The string for the active language, English standing in for a missing translation.
        internal static string Pick(Dictionary<string, string> t)
        {
            string s;
            return t.TryGetValue(Code, out s) && !string.IsNullOrEmpty(s) ? s : t["en"];
        }

        internal static string Name { get { return Pick(NameTable); } }
    }
}

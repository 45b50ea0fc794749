/*
 * Checks how the enemy's display name follows the Language setting and the game's selected locale.
 * It also checks Normalize, which maps locale codes to language keys, and Pick, which chooses a
 * text for the language in effect. Named selects a locale before the level is built and reads
 * enemyName from the spawned enemy's parent 1.2 s later.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Wendigo;
using Xunit;

/// The enemy's name in the language in effect.
public class LangTests : World
{
    private EnemyParent Named(string cfg, string locale)
    {
        Load(cfg);
        // The locale is a fresh ScriptableObject made the selected one.
        var l = ScriptableObject.CreateInstance<Locale>();
        l.Identifier = new LocaleIdentifier(locale);
        LocalizationSettings.SelectedLocale = l;
        Level();
        Me(new Vector3(36f, 0f, 36f));
        var ai = Spawn(Vector3.zero);
        Host.Run(1.2f);
        return ai.GetComponentInParent<EnemyParent>(true);
    }

    [Theory]
    [InlineData("ru", "ja-JP", "Вендиго")]     // the setting wins over the game's language
    [InlineData("Auto", "ja-JP", "ウェンディゴ")] // Auto: the game's language
    [InlineData("Auto", "nl-NL", "Wendigo")]    // not offered: English
    public void Name_FollowsTheLanguageSetting(string setting, string locale, string name)
    {
        Assert.Equal(name, Named($"[Language]\nLanguage = {setting}\n", locale).enemyName);
    }

    [Fact]
    public void Name_FollowsAChangeOfTheGamesLanguage()
    {
        var parent = Named(null, "ko-KR");
        Assert.Equal("웬디고", parent.enemyName);
        // Only the identifier of the already selected locale changes, and 1.3 s later the name has
        // followed.
        LocalizationSettings.SelectedLocale.Identifier = new LocaleIdentifier("zh-TW");
        Host.Run(1.3f);
        Assert.Equal("溫迪戈", parent.enemyName);
    }

    /// <summary>
    /// Underscores work like hyphens. Plain zh gives zh-Hans, zh-HK gives zh-Hant, and es-MX gives
    /// es-419. nl-NL and null both end at en.
    /// </summary>
    [Theory]
    [InlineData("fr_FR", "fr")]
    [InlineData("zh", "zh-Hans")]
    [InlineData("zh-HK", "zh-Hant")]
    [InlineData("es-MX", "es-419")]
    [InlineData("es-ES", "es")]
    [InlineData("pt_BR", "pt-BR")]
    [InlineData("pt-PT", "pt")]
    [InlineData("nl-NL", "en")]
    [InlineData(null, "en")]
    public void Normalize(string code, string expected) => Assert.Equal(expected, Lang.Normalize(code));

    [Fact]
    public void Pick_FallsBackToEnglishForAMissingOrEmptyText()
    {
        Load("[Language]\nLanguage = fr\n");
        // 1.1 s of running comes before Pick is called.
        Host.Run(1.1f);
        // An empty French text counts as missing, so English is used.
        Assert.Equal("A", Lang.Pick(new Dictionary<string, string> { { "en", "A" }, { "fr", "" } }));
        Assert.Equal("A", Lang.Pick(new Dictionary<string, string> { { "en", "A" } }));
        Assert.Equal("B", Lang.Pick(new Dictionary<string, string> { { "en", "A" }, { "fr", "B" } }));
    }
}

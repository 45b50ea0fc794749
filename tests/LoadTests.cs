/*
 * Checks what loading the plug-in does. It builds the enemy prefab and registers one setup with
 * REPOLib, and writes every section to BepInEx/config. It also clamps values, migrates an old
 * default by a balance version, and applies the difficulty tier. Each test passes config text to
 * Load, then inspects Plugin's static fields, the rewritten file and, where needed, a spawned
 * enemy.
 */
using System.IO;
using REPOLib.Modules;
using StandIn;
using UnityEngine;
using Wendigo;
using Xunit;

/// Loading, the settings file and the tier.
public class LoadTests : World
{
    [Fact]
    public void Load_BuildsRegistersAndLogs()
    {
        Load("[Spawn]\nPoolWeight = 0\n");
        Assert.True(Logged("Wendigo v1.1.1 loaded: enemy prefab built and registered with REPOLib."));
        Assert.False(Logged("Could not prepare sounds"));
        // Exactly one enemy is registered, and it is Plugin.Setup.
        var setup = Assert.Single(Enemies.RegisteredEnemies);
        Assert.Same(Plugin.Setup, setup);
        Assert.Same(Plugin.Prefab, Assert.Single(setup.spawnObjects).Prefab);
        // A weight of 0: the normal monster draw never picks it.
        Assert.Equal(0f, setup.rarityPreset.chance);

        Level();
        Me(new Vector3(40f, 0f, 40f));
        // With the weight at 0, the host's monster draw returns nothing.
        Assert.Empty(Host.DrawEnemy());
        var ai = Spawn(Vector3.zero);
        Host.Frame();
        Assert.False(Logged("hierarchy incomplete"));
        // The private field J must hold 16 entries.
        Assert.Equal(16, Get<System.Collections.Generic.Dictionary<string, Transform>>(ai, "J").Count);
        Assert.NotNull(PrefabBuilder.IcePart.Mesh);
    }

    [Fact]
    public void WithoutASetup_BonusRollAndDebugKeyDoNothing()
    {
        Load("[Spawn]\nBonusChance = 100\n[Debug]\nEnableSpawnKey = true\n");
        // The enemy setup is cleared after loading, so neither the bonus roll nor F6 has anything
        // to spawn within 6 s.
        Plugin.Setup = null;   // as after a failed build
        Level();
        Me(Vector3.zero);
        Host.Press(KeyCode.F6);
        Host.Run(6f);
        Assert.Null(WendigoAI.Existing());
    }

    [Fact]
    public void SettingsFile_HoldsEveryEntry_EnforcesRanges_AndEditsAreUsed()
    {
        // Health 99999 is clamped to 3000, the unknown language xx falls back to Auto, Speed 3 is
        // kept, and HeavyMass 5 ends in HeavyImpact.MinMass.
        Load("[Wendigo]\nHealth = 99999\nSpeed = 3\n[Language]\nLanguage = xx\n[Counterplay]\nHeavyMass = 5\n[Internal]\nBalanceVersion = 2\n");
        var text = File.ReadAllText(CfgPath);
        // Every section is written, including those absent from the input.
        foreach (var section in new[] { "Spawn", "Debug", "Wendigo", "Senses", "Gaze", "Frost", "Atmosphere", "Counterplay", "Language", "Internal" })
            Assert.Contains("[" + section + "]", text);
        Assert.Contains("SpawnKey = F6", text);
        Assert.Equal(3000, Plugin.CfgHealth.Value);
        Assert.Equal("Auto", Lang.Cfg.Value);
        Assert.Equal(3f, Plugin.CfgSpeed.Value);
        Assert.Equal(5f, HeavyImpact.MinMass);
        // The clamped value is written back to the file.
        Assert.Contains("Health = 3000", text);
    }

    [Fact]
    public void BalanceRevision_MovesOldDefaults_KeepsEdits_Once()
    {
        // At version 0, the old default Health of 350 becomes 300 and the version is raised to 2.
        // The edited BiteDamage of 50 stays.
        Load("[Wendigo]\nHealth = 350\nBiteDamage = 50\n[Internal]\nBalanceVersion = 0\n");
        Assert.Equal(300, Plugin.CfgHealth.Value);
        Assert.Equal(50, Plugin.CfgBite.Value);
        Assert.Contains("BalanceVersion = 2", File.ReadAllText(CfgPath));

        // A later 350 is somebody's edit: it stays.
        Host.Clear();
        // The file already says version 2, so a 350 written in by hand is kept on the next load.
        File.WriteAllText(CfgPath, File.ReadAllText(CfgPath).Replace("Health = 300", "Health = 350"));
        Load();
        Assert.Equal(350, Plugin.CfgHealth.Value);
    }

    [Fact]
    public void Tier_SetsTheOrbSizeOfTheBuiltEnemy()
    {
        Load("[Spawn]\nDifficultyTier = 2\n");
        Assert.Equal(EnemyParent.Difficulty.Difficulty2, Plugin.Prefab.GetComponent<EnemyParent>().difficulty);
        Level();
        Me(new Vector3(40f, 0f, 40f));
        var ai = Spawn(Vector3.zero);
        Host.Frame();
        ai.GetComponent<EnemyHealth>().Hurt(10000);
        var orb = Assert.Single(Object.FindObjectsOfType<EnemyValuable>());
        // Tier 2 gives an orb of scale 0.45.
        Assert.Equal(0.45f, orb.transform.localScale.x, 3);
    }
}

/*
 * Checks the bonus copy, which the host may spawn once a level starts, and the F6 debug key, which
 * spawns the enemy in front of the host or brings it back there. Both rest on
 * Plugin.TryQuietPoint, which picks a level path point off the truck and away from players. Tests
 * advance simulated time and find the enemy through WendigoAI.Existing.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using Wendigo;
using Xunit;

/// The bonus copy and the debug spawn key, and the quiet point they rest on.
public class SpawnTests : World
{
    [Fact]
    public void BonusCopy_RollsFourSecondsAfterTheLevel_FarFromPlayers()
    {
        Load("[Spawn]\nBonusChance = 100\n");
        Level(truckPoints: 1);
        var me = Me(Vector3.zero);
        Host.Run(3.8f);
        Assert.Null(WendigoAI.Existing());
        // The roll happens between 3.8 and 5.3 s after the level starts.
        Host.Run(1.5f);
        var ai = WendigoAI.Existing();
        Assert.NotNull(ai);
        Assert.True(Logged("Bonus copy spawned"));
        Assert.True(Vector3.Distance(ai.Position, me.transform.position) >= Plugin.MinPlayerDistance);
        Host.Run(10f);
        // Ten seconds later there is still only one copy.
        Assert.Single(Object.FindObjectsOfType<WendigoAI>());
    }

    /// <summary>
    /// Each case forbids the spawn in one way: a 0 % roll, a client, or a scene that is not a
    /// level.
    /// </summary>
    [Theory]
    [InlineData(0, false, true)]     // a roll of 0 % never spawns
    [InlineData(100, true, true)]    // a client does nothing
    [InlineData(100, false, false)]  // neither does a scene that is not a level
    public void BonusCopy_Refused(int chance, bool client, bool isLevel)
    {
        Load($"[Spawn]\nBonusChance = {chance}\n");
        Host.Multiplayer = client;
        Host.Master = !client;
        Level(isLevel: isLevel);
        Me(Vector3.zero);
        Host.Run(8f);
        Assert.Empty(Object.FindObjectsOfType<WendigoAI>());
    }

    [Fact]
    public void BonusCopy_RetriesAboutThirtySecondsWhileNoPointFits()
    {
        Load("[Spawn]\nBonusChance = 100\n");
        // The level's only path point is a truck point, so no spawn point fits.
        var level = Host.GenerateLevel(new[] { new Vector3(30f, 0f, 0f) }, truckPoints: 1);
        Me(Vector3.zero);
        Host.Run(12f);
        Assert.Null(WendigoAI.Existing());
        level.LevelPathPoints[0].Truck = false;
        Host.Run(2f);
        // After 12 s of retries, freeing the point lets a spawn land within 2 s.
        Assert.NotNull(WendigoAI.Existing());

        Host.Clear();
        Load("[Spawn]\nBonusChance = 100\n");
        level = Host.GenerateLevel(new[] { new Vector3(30f, 0f, 0f) }, truckPoints: 1);
        Me(Vector3.zero);
        Host.Run(35f);
        level.LevelPathPoints[0].Truck = false;
        Host.Run(3f);
        // By 35 s the retries have stopped, so freeing the point no longer spawns anything.
        Assert.Null(WendigoAI.Existing());
    }

    [Fact]
    public void QuietPoint_SkipsTruckPoints_KeepsAwayFromPlayers_ThenTakesAny()
    {
        Load();
        // Here the 40 m point is the truck point, so only 5 m and 30 m are free, and the 5 m one
        // is close to the player.
        Host.GenerateLevel(new[] { new Vector3(40f, 0f, 0f), new Vector3(5f, 0f, 0f), new Vector3(30f, 0f, 0f) }, truckPoints: 1);
        Me(Vector3.zero);
        for (var i = 0; i < 20; i++)
        {
            // Twenty draws in a row rule out a lucky pick. The chosen point is lifted 0.1 m.
            Assert.True(Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out var pos));
            Assert.Equal(new Vector3(30f, 0.1f, 0f), pos);
        }

        // Every free point near a player: after 45 draws it takes one all the same.
        Host.Clear();
        Load();
        Host.GenerateLevel(new[] { new Vector3(40f, 0f, 0f), new Vector3(5f, 0f, 0f) }, truckPoints: 1);
        Me(Vector3.zero);
        // The only free point is 5 m from the player, and it is still taken.
        Assert.True(Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out var near));
        Assert.Equal(new Vector3(5f, 0.1f, 0f), near);

        Host.Clear();
        Load();
        Host.GenerateLevel(new[] { new Vector3(40f, 0f, 0f) }, truckPoints: 1);
        // A truck point alone is never taken.
        Assert.False(Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out _));
    }

    [Fact]
    public void DebugKey_SpawnsInFrontOfTheHost_ThenBringsItBack()
    {
        Load("[Debug]\nEnableSpawnKey = true\n");
        Level();
        var me = Me(new Vector3(10f, 0f, 10f));
        Host.Press(KeyCode.F6);
        Host.Frame();
        var ai = WendigoAI.Existing();
        Assert.NotNull(ai);
        // The enemy appears 4 m in front of the player and 0.3 m up, turned to face back toward
        // the player.
        Assert.True(Vector3.Distance(ai.Position, new Vector3(10f, 0.3f, 14f)) < 0.01f);
        Assert.True(Vector3.Angle(ai.transform.forward, -Vector3.forward) < 1f);

        me.transform.position = new Vector3(20f, 0f, 20f);
        Host.Run(1f);
        Host.Press(KeyCode.F6);
        Host.Frame();
        Assert.Same(ai, WendigoAI.Existing());
        Assert.True(Logged("brought to"));
        // A second press moves the same enemy to 4 m in front of the player's new spot.
        Assert.True(Vector3.Distance(ai.Position, new Vector3(20f, 0.3f, 24f)) < 0.01f);
    }

    [Theory]
    [InlineData(true, true, "Only the host can spawn the Wendigo.")]
    [InlineData(false, false, "Spawn key only works inside a level.")]
    public void DebugKey_RefusedWithALogLine(bool client, bool isLevel, string line)
    {
        Load("[Debug]\nEnableSpawnKey = true\n");
        Host.Multiplayer = client;
        Host.Master = !client;
        Level(isLevel: isLevel);
        Me(Vector3.zero);
        Host.Press(KeyCode.F6);
        Host.Frame();
        // Each refusal is logged, and no enemy appears.
        Assert.True(Logged(line));
        Assert.Null(WendigoAI.Existing());
    }
}

/*
 * Drives the enemy on the master through a scripted level to check what it does. It spawns, roams,
 * notices a player by touch, sight, hearing or a frozen report, stalks, bites and then spares
 * them. It also gives up on prey it can't reach or has lost. Each test loads the plug-in, builds
 * the 5 x 5 path grid and places the player before spawning. Tests then advance frames and read
 * the state, the console log, or private members through reflection.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using Wendigo;
using Xunit;
using State = Wendigo.WendigoAI.State;

/// The enemy's behaviour on the master, and the senses, reach and give-ups it rests on.
public class BehaviourTests : World
{
    [Fact]
    public void SpawnsRoamsNoticesStalksBitesAndSpares()
    {
        Load();
        Level();
        var me = Me(new Vector3(0f, 0f, 8f));
        var ai = Spawn(Vector3.zero);
        Host.Run(1.9f);
        // At 1.9 s it is still spawning and notices nothing; within another 0.5 s it has noticed
        // the player 8 m ahead.
        Assert.Equal(State.Spawn, ai.state);
        Assert.True(Until(() => ai.state == State.Stalk, 0.5f));
        Assert.True(Logged("Noticed Me (seen"));
        Assert.True(Until(() => ai.state == State.Bite, 5f));
        Assert.True(Until(() => ai.state == State.Roam, 1.5f));
        Assert.True(Logged("Bit Me (30)."));
        // The bite takes 30 of the player's 100 health.
        Assert.Equal(70, me.playerHealth.health);
        Assert.True(me.impulse.z > 2.5f && me.impulse.y > 0.5f);   // knocked back, away from it
        var bitAt = U.Flat(ai.Position - me.transform.position).magnitude;
        Host.Run(5f);
        Assert.Equal(State.Roam, ai.state);
        // After the bite it spares the player and keeps roaming, ending more than 3 m further off
        // than where it bit.
        Assert.True(U.Flat(ai.Position - me.transform.position).magnitude > bitAt + 3f);
    }

    [Theory]
    [InlineData(0f, 0f, -0.3f, false, false, false, "touch")]
    [InlineData(0f, 0f, 10f, false, false, false, "seen")]
    [InlineData(0f, 0f, 3f, true, false, true, "heard walking")]
    [InlineData(0f, 0f, 3f, false, false, true, null)]            // standing still: silent
    [InlineData(0f, 0f, 8f, true, true, true, "heard sprinting")]
    [InlineData(0f, 1.5f, -1.5f, true, false, false, "heard walking")]
    [InlineData(0f, 2.5f, -1.5f, true, false, false, null)]       // over 3 m of height: halved
    public void Senses(float x, float y, float z, bool moving, bool sprinting, bool wall, string how)
    {
        Load();
        Level();
        var me = Me(new Vector3(x, y, z));
        me.isMoving = moving;
        me.isSprinting = sprinting;
        // The 6 m wide, 3 m tall wall stands 1.6 m in front of the spawn point, between the enemy
        // and a player at z = 3 or 8, so only hearing is left to notice them.
        if (wall) Wall(new Vector3(0f, 1.5f, 1.6f), new Vector3(6f, 3f, 0.2f));
        var ai = Spawn(Vector3.zero);
        Host.Run(2.1f);
        // When no sense can notice the player, the spawn phase simply ends in roaming; otherwise
        // the log names the sense that noticed them.
        if (how == null) Assert.Equal(State.Roam, ai.state);
        else Assert.True(Logged($"Noticed Me ({how},"), Log.ToString());
    }

    [Fact]
    public void Senses_AFrozenPlayerComesFirst()
    {
        Load();
        Level();
        Me(new Vector3(0f, 0f, 5f));
        var other = Host.AddPlayer("Other", new Vector3(0f, 0f, -12f), false);
        var ai = Spawn(Vector3.zero);
        // The other player is 12 m behind it, yet the frozen report makes it notice them instead
        // of the player 5 m ahead.
        ai.ReportFrozen(other);
        Host.Run(2.1f);
        Assert.True(Logged("Noticed Other (frozen,"));
    }

    [Fact]
    public void BiteReach_AllowsFeetFromTwoMetresBelowToOneAbove()
    {
        Load();
        Level();
        var me = Me(new Vector3(0f, 1f, 1f));
        var ai = Spawn(Vector3.zero);
        Host.Frame();
        // Feet 1 m up and 1 m away count as in reach, but feet 1.2 m up, or 1.5 m away on the
        // floor, don't.
        Assert.True((bool)Call(ai, "InReach", me, 1.35f));
        me.transform.position = new Vector3(0f, 1.2f, 1f);
        Assert.False((bool)Call(ai, "InReach", me, 1.35f));
        me.transform.position = new Vector3(0f, 0f, 1.5f);
        Assert.False((bool)Call(ai, "InReach", me, 1.35f));
    }

    [Fact]
    public void Unreachable_GivesUpAfterThreeSeconds_IgnoresThemEight()
    {
        Load();
        Level();
        var me = Me(new Vector3(0f, 2f, 4f));   // walking on a platform above it
        me.isMoving = true;
        // A 0.2 m slab holds the walking player 2 m above the enemy, where it can hear them but
        // never reach them.
        Wall(new Vector3(0f, 1.9f, 4f), new Vector3(4f, 0.2f, 4f));
        var ai = Spawn(Vector3.zero);
        Assert.True(Until(() => ai.state == State.Stalk, 2.5f));
        var from = Time.time;
        Assert.True(Until(() => Logged("Can't reach Me: gives up on them."), 6f));
        // It gives up between three and four and a half seconds after it began stalking.
        Assert.InRange(Time.time - from, 3f, 4.5f);
        Assert.Equal(State.Roam, ai.state);
        Assert.Equal(100, me.playerHealth.health);
        // The player's id is then ignored until eight seconds from now, compared to one decimal
        // place.
        Assert.Equal(Time.time + 8f, Get<Dictionary<int, float>>(ai, "ignoreUntil")[U.Id(me)], 1);
    }

    [Theory]
    [InlineData(10f, 7f, 10f, true)]   // reaches the spot, searches there, gives up after SearchTime
    [InlineData(3f, 2.8f, 3.5f, false)] // gives up on the way after GiveUpTime
    public void LostPrey_GoesWhereItWasLastNoticed_ThenGivesUp(float giveUp, float from, float to, bool atSpot)
    {
        // GiveUpTime is set through the Senses section of the settings file.
        Load($"[Senses]\nGiveUpTime = {giveUp}\n");
        Level();
        var me = Me(new Vector3(0f, 0f, 10f));
        var ai = Spawn(Vector3.zero);
        Assert.True(Until(() => ai.state == State.Stalk, 2.5f));
        var spot = me.transform.position;
        // Taking the player 60 m away on both axes makes it lose them.
        me.transform.position = new Vector3(60f, 0f, 60f);
        var lostAt = Time.time;
        Assert.True(Until(() => Logged("Lost Me"), 0.5f));
        Assert.True(Until(() => Logged("Gave up the hunt."), to + 0.5f));
        Assert.InRange(Time.time - lostAt, from, to);
        // With GiveUpTime 10 it ends within 2 m of the spot where it last noticed them; with 3 it
        // gives up before getting there.
        Assert.Equal(atSpot, U.Flat(ai.Position - spot).magnitude < 2f);
        Assert.Equal(State.Roam, ai.state);
    }
}

/*
 * Checks how the enemy reacts to heavy crate hits, player grabs and lethal damage. Most tests
 * start from Roaming, which spawns it at the origin and runs 2.1 s so that hits are no longer
 * ignored as they are right after spawning. Hit then throws a crate at it. Assertions read the
 * AI's state field, the captured console log and what is left in the scene after Host.Run or
 * Host.Frame advance time.
 */
using StandIn;
using UnityEngine;
using Wendigo;
using Xunit;
using State = Wendigo.WendigoAI.State;

/// Heavy hits, grabs and death.
public class CounterplayTests : World
{
    private WendigoAI Roaming()
    {
        Load();
        Level();
        // The far corner of the 9 m grid puts the local player about 51 m from the enemy at the
        // origin.
        Me(new Vector3(36f, 0f, 36f));
        var ai = Spawn(Vector3.zero);
        Host.Run(2.1f);
        return ai;
    }

    /// <summary>
    /// The crate starts 1 m to the enemy's +x side and 1 m up, and moves in −x at the given speed,
    /// so it flies straight into the body.
    /// </summary>
    private static void Hit(WendigoAI ai, float mass, float speed) =>
        Crate(ai.Position + new Vector3(1f, 1f, 0f), new Vector3(-speed, 0f, 0f), mass);

    [Fact]
    public void HeavyHit_StunsForStunTime_ThenItResumes()
    {
        var ai = Roaming();
        Hit(ai, 3f, 6f);
        Host.Run(0.3f);
        Assert.Equal(State.Stunned, ai.state);
        Assert.True(Logged("Stunned by Crate (3.0 kg at 6.0 m/s)."));
        // The enemy is still stunned 0.3 + 4.5 = 4.8 s after the hit and roams again by 5.3 s,
        // which brackets the stun time.
        Host.Run(4.5f);
        Assert.Equal(State.Stunned, ai.state);
        Host.Run(0.5f);
        Assert.Equal(State.Roam, ai.state);
    }

    /// <summary>
    /// Each case tests one threshold. A 2 kg crate at 4 m/s sits exactly on both thresholds and
    /// stuns. At 1.9 kg it falls short on mass even at 6 m/s, and at 3.9 m/s it falls short on
    /// speed even at 3 kg.
    /// </summary>
    [Theory]
    [InlineData(2f, 4f, true)]     // both thresholds are inclusive
    [InlineData(1.9f, 6f, false)]
    [InlineData(3f, 3.9f, false)]
    public void HeavyHit_Thresholds(float mass, float speed, bool stuns)
    {
        var ai = Roaming();
        Hit(ai, mass, speed);
        Host.Run(0.4f);
        Assert.Equal(stuns, ai.state == State.Stunned);
    }

    [Fact]
    public void HeavyHit_NotWhileSpawning_NorWhenAlreadyStunned()
    {
        Load();
        Level();
        Me(new Vector3(36f, 0f, 36f));
        var ai = Spawn(Vector3.zero);
        // A single frame after Spawn the enemy is still spawning, so this hit must not stun.
        Host.Frame();
        Hit(ai, 5f, 8f);
        Host.Run(0.4f);
        Assert.False(Logged("Stunned by"));
        // By 2 s in, a hit stuns. The next hit, 0.4 s later, lands while the enemy is still
        // stunned and must not log a second stun.
        Host.Run(2f);
        Hit(ai, 5f, 8f);
        Host.Run(0.4f);
        Hit(ai, 5f, 8f);
        Host.Run(0.4f);
        // Exactly one log line may contain the stun message across all three hits.
        Assert.Single(Log.ToString().Split('\n'), l => l.Contains("Stunned by"));
    }

    [Fact]
    public void Grab_HeldHalfASecond_BreaksFreeAndHuntsTheGrabber()
    {
        var ai = Roaming();
        var me = PlayerAvatar.instance;
        var body = Body(ai).physGrabObject;
        Host.Grab(me, body);
        Host.Run(0.3f);
        Assert.Single(body.playerGrabbing);
        me.physGrabber.ReleaseObject();
        // The frame after the release lets it register, so the second grab starts a fresh hold.
        Host.Frame();
        Host.Grab(me, body);
        Host.Run(0.3f);
        Assert.Single(body.playerGrabbing);
        // A regrab counts from zero: the player still holds it at 0.3 s and is thrown off by 0.6
        // s, although the two holds together already passed 0.5 s.
        Host.Run(0.3f);
        Assert.Empty(body.playerGrabbing);
        Assert.Equal(State.Stalk, ai.state);
        Assert.Same(me, Get<PlayerAvatar>(ai, "target"));
    }

    [Fact]
    public void Death_PlaysEffects_ReleasesTheFrozen_Despawns_AndKeepsTheOrb()
    {
        Load();
        Level();
        var me = Me(new Vector3(20f, 0f, 20f));
        var ai = Spawn(new Vector3(9f, 0f, 9f));
        Host.Run(0.5f);
        ai.ReportFrozen(me);
        var parent = ai.GetComponentInParent<EnemyParent>(true);
        // 10000 damage is far above any health the settings allow, so one call kills.
        ai.GetComponent<EnemyHealth>().Hurt(10000);
        Host.Frame();
        // Every particle system under the parent, inactive ones included, must be playing.
        Assert.All(parent.GetComponentsInChildren<ParticleSystem>(true), p => Assert.True(p.isPlaying));
        Assert.Empty(Object.FindObjectsOfType<IceBlock>());
        Assert.Equal(0f, Frost.Gauge);
        Assert.False(parent.Spawned);
        Assert.False(ai.isActiveAndEnabled);

        var orb = Assert.Single(Object.FindObjectsOfType<EnemyValuable>());
        orb.transform.position = new Vector3(9f, -40f, 9f);
        Host.Frame();
        // An orb that falls to y = −40 is put back one frame later at the death spot, 0.5 m up.
        Assert.Equal(new Vector3(9f, 0.5f, 9f), orb.transform.position);
        Host.Run(5f);
        orb.transform.position = new Vector3(9f, -40f, 9f);
        Host.Frame();
        // Five seconds later the orb stays where it fell, so the put-back holds only for a while
        // after death.
        Assert.Equal(-40f, orb.transform.position.y);
    }
}

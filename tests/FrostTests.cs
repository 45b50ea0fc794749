/*
 * Checks the gaze gauge that fills while the enemy watches the local player, the slowdown at half
 * full, and the freeze with its ice block at full. The ice lasts until teammates' hits break it,
 * the freeze time runs out, or a bite ends it. Each test writes its own fill times, ice hits or
 * freeze time as config text before Load. Frost.Gauge and Frost.SpareUntil are static, and World
 * resets them before every test.
 */
using StandIn;
using UnityEngine;
using Wendigo;
using Xunit;

/// The frost gaze on the local player, and the ice.
public class FrostTests : World
{
    /// <summary>
    /// Fill times of 2 s far and 1 s near keep the gauge test to a few seconds.
    /// </summary>
    private const string FastGaze = "[Gaze]\nFillTimeFar = 2\nFillTimeNear = 1\n[Wendigo]\nSpeed = 0.5\n";

    [Fact]
    public void Gaze_FillsSlowsThenFreezes()
    {
        Load(FastGaze);
        Level();
        var me = Me(new Vector3(0f, 0f, 5f));
        var ai = Spawn(Vector3.zero);
        Host.Run(1.9f);
        // Nothing fills at 1.9 s after the spawn, so filling starts only after a delay.
        Assert.Equal(0f, Frost.Gauge);
        Assert.True(Until(() => Frost.Gauge >= 0.5f, 2f));
        var pc = PlayerController.instance;
        // Past half full, the player's speed is overridden to 0.8 for a time that runs past now.
        Assert.Equal(0.8f, pc.SpeedMultiplier);
        Assert.True(pc.SpeedOverrideUntil > Time.time);
        var overlay = GameObject.FindObjectsOfType<UnityEngine.UI.RawImage>();
        // Two RawImage overlays show, and the first sits under a playing AudioSource.
        Assert.Equal(2, overlay.Length);
        Assert.True(overlay[0].GetComponentInParent<AudioSource>().isPlaying);

        Assert.True(Until(() => Logged("Me is frozen."), 2f));
        // The freeze comes with a full gauge, input disabled past now and exactly one ice block.
        Assert.Equal(1f, Frost.Gauge);
        Assert.True(pc.InputDisableUntil > Time.time);
        Assert.Single(Object.FindObjectsOfType<IceBlock>());
    }

    [Fact]
    public void Gaze_FasterWhenCloser_DecaysUnwatched_AndNotWhileSpared()
    {
        // Long fill times of 20 s far and 5 s near keep the gauge below full while both rates are
        // measured.
        Load("[Gaze]\nFillTimeFar = 20\nFillTimeNear = 5\n[Wendigo]\nSpeed = 0.5\n");
        Level();
        var me = Me(new Vector3(0f, 0f, 5.5f));
        var ai = Spawn(Vector3.zero);
        Assert.True(Until(() => Frost.Gauge > 0f, 3f));
        var g = Frost.Gauge;
        Host.Run(1f);
        // far is the gain over one second at 5.5 m.
        var far = Frost.Gauge - g;
        me.transform.position = ai.Position + new Vector3(0f, 0f, 2.2f);
        // The 0.3 s pause after moving to 2.2 m lets the rate settle before measuring.
        Host.Run(0.3f);
        g = Frost.Gauge;
        Host.Run(1f);
        var near = Frost.Gauge - g;
        // The fill times differ fourfold, and the test asks only that the near rate beat twice the
        // far one.
        Assert.True(near > far * 2f, $"{near} {far}");

        // Spared: the gauge decays as if nothing watched (DecayTime 2.5 s).
        Frost.SpareUntil = Time.time + 10f;
        g = Frost.Gauge;
        Host.Run(0.5f);
        // At a decay time of 2.5 s, 0.5 s removes 0.5 / 2.5 = 0.2 of the gauge, compared to two
        // decimals.
        Assert.Equal(g - 0.2f, Frost.Gauge, 2);
    }

    /// The local player at (0, 0, 5), frozen in ice that breaks after that many hits.
    private static IceBlock FrozenInIce(int hits)
    {
        Load($"[Frost]\nIceHits = {hits}\n");
        Level();
        var me = Me(new Vector3(0f, 0f, 5f));
        // The enemy at (20, 0, 20) is reported to freeze the player directly, without any gaze.
        Spawn(new Vector3(20f, 0f, 20f)).ReportFrozen(me);
        return Assert.Single(Object.FindObjectsOfType<IceBlock>());
    }

    [Fact]
    public void Ice_HitsByTeammatesCrackThenShatterIt()
    {
        var ice = FrozenInIce(2);
        var size = ice.transform.localScale.x;
        Crate(new Vector3(2f, 1f, 5f), new Vector3(-6f, 0f, 0f), 1f);
        Host.Run(0.5f);
        Assert.True(Logged("Ice hit 1/2."));
        // One hit shrinks the block to 94 % of its starting scale.
        Assert.Equal(size * 0.94f, ice.transform.localScale.x, 3);
        // The second crate comes from the opposite side.
        Crate(new Vector3(-2f, 1f, 5f), new Vector3(6f, 0f, 0f), 1f);
        Host.Run(0.5f);
        Assert.True(Logged("Ice hit 2/2."));
        Assert.Empty(Object.FindObjectsOfType<IceBlock>());
        // The last hit removes the block and empties the gauge.
        Assert.Equal(0f, Frost.Gauge);
    }

    [Fact]
    public void Ice_CountsFastGrabbableBodiesOnce_PerPointFourSeconds()
    {
        var ice = FrozenInIce(3);
        // The crates sit far from the ice because OnTriggerEnter is invoked by reflection, so only
        // their velocity and components matter.
        var slow = Crate(new Vector3(9f, 0f, 9f), new Vector3(2f, 0f, 0f), 1f).GetComponent<Collider>();
        var fast = Crate(new Vector3(9f, 0f, 9f), new Vector3(3f, 0f, 0f), 1f).GetComponent<Collider>();
        var tumble = Crate(new Vector3(9f, 0f, 9f), new Vector3(9f, 0f, 0f), 1f);
        tumble.gameObject.AddComponent<PlayerTumble>();
        Call(ice, "OnTriggerEnter", slow);
        Call(ice, "OnTriggerEnter", tumble.GetComponent<Collider>());
        // Neither 2 m/s nor a 9 m/s body carrying PlayerTumble counts, so the speed bar lies above
        // 2 m/s and tumbling bodies are excluded.
        Assert.False(Logged("Ice hit"));
        Call(ice, "OnTriggerEnter", fast);
        Host.Run(0.3f);
        Call(ice, "OnTriggerEnter", fast);
        Assert.True(Logged("Ice hit 1/3."));
        // The same body entering 0.3 s after it was counted adds no hit.
        Assert.False(Logged("Ice hit 2/3."));
        Host.Run(0.2f);
        Call(ice, "OnTriggerEnter", fast);
        // 0.5 s after the counted hit it counts again, so the gap lies between 0.3 and 0.5 s.
        Assert.True(Logged("Ice hit 2/3."));
    }

    [Fact]
    public void Freeze_EndsAfterFreezeTime_OrWhenBitten()
    {
        Load();
        Level();
        var me = Me(new Vector3(0f, 0f, 5f));
        var ai = Spawn(new Vector3(30f, 0f, 30f));
        ai.ReportFrozen(me);
        Host.Run(3.8f);
        Assert.Single(Object.FindObjectsOfType<IceBlock>());
        Host.Run(0.4f);
        // With default settings the ice is still there at 3.8 s and gone by 4.2 s, and input is
        // free again.
        Assert.Empty(Object.FindObjectsOfType<IceBlock>());
        Assert.True(PlayerController.instance.InputDisableUntil <= Time.time);

        // Frozen next to it: the bite ends the freeze.
        Host.Clear();
        // A 30 s freeze time means only the bite can end it within the 6 s wait.
        Load("[Frost]\nFreezeTime = 30\n");
        Level();
        me = Me(new Vector3(0f, 0f, 2f));
        // At a yaw of 180 the enemy faces −z, with the player 2 m behind it.
        ai = Spawn(Vector3.zero, 180f);
        ai.ReportFrozen(me);
        Assert.True(Until(() => Logged("Bit Me"), 6f));
        // One more frame lets the bite end the freeze.
        Host.Frame();
        Assert.Empty(Object.FindObjectsOfType<IceBlock>());
    }
}

/*
 * Runs the enemy with Host.Multiplayer on, as master or as client. The local player stands 8 m
 * from the enemy and a remote player far off at (36, 0, 36). Tests check that a bite on the master
 * reaches the bitten player, that only the local player's freeze is reported, and that state RPCs
 * are taken only from the master.
 */
using Photon.Pun;
using StandIn;
using UnityEngine;
using Wendigo;
using Xunit;
using State = Wendigo.WendigoAI.State;

/// States, events and ice go through Photon; a client reports only its own freeze.
public class MultiplayerTests : World
{
    private PlayerAvatar me, other;

    private WendigoAI Online(bool master)
    {
        Load();
        Host.Multiplayer = true;
        Host.Master = master;
        Level();
        me = Me(new Vector3(0f, 0f, 8f));
        other = Host.AddPlayer("Other", new Vector3(36f, 0f, 36f), false);
        return Spawn(Vector3.zero);
    }

    [Fact]
    public void Master_BiteEventReachesTheBittenClient_ThroughAnRpc()
    {
        var ai = Online(true);
        Assert.True(Until(() => Logged("Bit Me"), 8f));
        Host.Frame();
        // The bitten player is spared for 10 s from the frame of the bite, compared to whole
        // seconds.
        Assert.Equal(Time.time + 10f, Frost.SpareUntil, 0);
        Assert.True(GameDirector.instance.CameraShake.Strength > 0f);
    }

    [Fact]
    public void AClientReportsOnlyItsOwnFreeze()
    {
        var ai = Online(true);
        // The remote player's freeze is not the local one, so nothing is logged.
        ai.ReportFrozen(other);
        Assert.False(Logged("Other is frozen."));
        ai.ReportFrozen(me);
        Assert.True(Logged("Me is frozen."));
        Assert.Single(Object.FindObjectsOfType<IceBlock>());
    }

    [Fact]
    public void AClient_FollowsTheMaster_AndRefusesOthers()
    {
        var ai = Online(false);
        Host.Run(4f);
        // A client makes no state changes itself, so after 4 s it is still in Spawn.
        Assert.Equal(State.Spawn, ai.state);
        // From a sender that is not the master, the state RPC is ignored.
        Call(ai, "WendigoStateRPC", (int)State.Stalk, -1, new PhotonMessageInfo { Sender = Host.LocalPlayer });
        Assert.Equal(State.Spawn, ai.state);
        Host.Master = true;   // the same call from the master
        // The same call with the master flag set applies both the state and the target id.
        Call(ai, "WendigoStateRPC", (int)State.Stalk, U.Id(me), new PhotonMessageInfo { Sender = Host.LocalPlayer });
        Assert.Equal(State.Stalk, ai.state);
        Assert.Same(me, Get<PlayerAvatar>(ai, "target"));
    }
}

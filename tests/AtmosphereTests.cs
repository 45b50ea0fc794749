/*
 * Checks that scene lamps dim only near the spawned enemy and return to full intensity once it
 * teleports away or despawns. It also checks that its eye light, wind sound, footstep sound and
 * head pose change as it moves from spawning to roaming. Each test puts the player far off at (36,
 * 0, 36), where the enemy doesn't notice them.
 */
using StandIn;
using UnityEngine;
using Wendigo;
using Xunit;
using State = Wendigo.WendigoAI.State;

/// Lights, eye light, wind, footsteps and pose follow the enemy.
public class AtmosphereTests : World
{
    private static Light Lamp(Vector3 at)
    {
        var l = new GameObject("Lamp").AddComponent<Light>();
        l.transform.position = at;
        l.intensity = 2f;
        return l;
    }

    [Fact]
    public void LightsDimNearIt_AndComeBackWhenItLeavesOrDespawns()
    {
        Load();
        Level();
        Me(new Vector3(36f, 0f, 36f));
        var near = Lamp(new Vector3(0f, 2f, 1f));
        var far = Lamp(new Vector3(20f, 2f, 0f));
        var ai = Spawn(Vector3.zero);
        Host.Frame();
        // The near lamp is 1 m from the enemy and drops below its set intensity of 2, while the
        // lamp 20 m away stays at 2.
        Assert.InRange(near.intensity, 0.4f, 1.9f);
        Assert.Equal(2f, far.intensity);

        ai.GetComponent<Enemy>().EnemyTeleported(new Vector3(20f, 0f, 2f));
        Host.Run(0.1f);
        Assert.Equal(2f, near.intensity);
        Assert.True(far.intensity < 1.9f);

        ai.GetComponentInParent<EnemyParent>().Despawn();
        // Despawning restores the dimmed lamp at once, with no frame run in between.
        Assert.Equal(2f, far.intensity);
    }

    [Fact]
    public void EyeLightWindStepsAndPose_FollowItsState()
    {
        Load();
        Level();
        Me(new Vector3(36f, 0f, 36f));
        var ai = Spawn(Vector3.zero);
        var wind = ai.transform.parent.Find("Visuals/WendigoModel/Wendigo Wind").GetComponent<AudioSource>();
        Host.Run(0.5f);
        // Half a second after spawning, the eye light is still faint and the wind is silent.
        Assert.True(ai.EyeLight.intensity < 0.3f);
        Assert.False(wind.isPlaying);
        Host.Run(3.5f);
        Assert.Equal(State.Roam, ai.state);
        Assert.InRange(ai.EyeLight.intensity, 1.0f, 1.1f);   // 1.2 x 0.9 while roaming
        Assert.True(wind.isPlaying);
        Assert.True(Until(() => System.Array.Exists(Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.name == "Wendigo Sound"), 2f));
        var head = ai.transform.parent.GetComponentsInChildren<Transform>(true);
        var h = System.Array.Find(head, t => t.name == "head").localRotation;
        Host.Run(0.5f);
        // The head's local rotation keeps changing while it roams, so it differs after another
        // half second.
        Assert.NotEqual(h.y, System.Array.Find(head, t => t.name == "head").localRotation.y);
    }
}

using System;
using System.IO;
using System.Reflection;
using StandIn;
using UnityEngine;
using Wendigo;
using Xunit;

// The host and the plug-in keep static state: one test at a time, each in a fresh scene.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// A fresh scene in a fresh working folder, with the console captured, for each test.
public abstract class World : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly string home = Directory.GetCurrentDirectory();
    private readonly string dir = Directory.CreateTempSubdirectory("wendigo").FullName;
    protected readonly StringWriter Log = new StringWriter();

    protected World()
    {
        Host.Clear();
        Directory.SetCurrentDirectory(dir);
        Console.SetOut(Log);
        UnityEngine.Random.InitState(7);
        Frost.Gauge = 0f;
        Frost.SpareUntil = 0f;
    }

    public void Dispose()
    {
        Host.Clear();
        Console.SetOut(console);
        Directory.SetCurrentDirectory(home);
        Directory.Delete(dir, true);
    }

    protected static string CfgPath => Path.Combine("BepInEx", "config", Plugin.GUID + ".cfg");

    /// Loads the plug-in as BepInEx does, over a settings file holding these lines.
    protected static Plugin Load(string cfg = null)
    {
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            File.WriteAllText(CfgPath, cfg);
        }
        return Host.LoadPlugin<Plugin>();
    }

    /// A 5 x 5 grid of path points 9 m apart from the origin.
    protected static LevelGenerator Level(int truckPoints = 0, bool isLevel = true)
    {
        var points = new System.Collections.Generic.List<Vector3>();
        for (var x = 0; x < 5; x++)
            for (var z = 0; z < 5; z++) points.Add(new Vector3(x * 9f, 0f, z * 9f));
        return Host.GenerateLevel(points, truckPoints, isLevel);
    }

    protected static PlayerAvatar Me(Vector3 at) => Host.AddPlayer("Me", at, true);

    /// Spawned on purpose (it keeps the position), facing along yaw.
    protected static WendigoAI Spawn(Vector3 at, float yaw = 0f)
    {
        WendigoAI.SkipTeleportUntil = Time.time + 5f;
        var parent = REPOLib.Modules.Enemies.SpawnEnemy(Plugin.Setup, at, Quaternion.Euler(0f, yaw, 0f), false)[0];
        return parent.GetComponentInChildren<WendigoAI>(true);
    }

    protected static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

    protected static object Call(object o, string method, params object[] args) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);

    protected static EnemyRigidbody Body(WendigoAI ai) => Get<EnemyRigidbody>(ai, "erb");

    /// A grabbable crate of that mass, moving at that velocity.
    protected static Rigidbody Crate(Vector3 at, Vector3 velocity, float mass)
    {
        var go = new GameObject("Crate") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.transform.position = at;
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = mass;
        rb.linearVelocity = velocity;
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        go.AddComponent<PhysGrabObject>();
        return rb;
    }

    protected static void Wall(Vector3 center, Vector3 size)
    {
        var go = new GameObject("Wall");
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    /// Runs frames until the condition holds or the time is up; true if it held.
    protected static bool Until(Func<bool> condition, float seconds)
    {
        for (var t = 0f; t < seconds; t += 1f / 60f)
        {
            if (condition()) return true;
            Host.Frame();
        }
        return condition();
    }

    protected bool Logged(string text) => Log.ToString().Contains(text);
}

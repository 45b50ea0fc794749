// The start: does the host's part and no more. BepInEx loads the plug-in, the game generates a
// level with a local player in it and spawns the registered enemy as its monster draw does, then
// about a minute of game time runs.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

// The same draws every start, so the run shows the same minute.
UnityEngine.Random.InitState(1);
Host.LoadPlugin<Wendigo.Plugin>();

var points = new List<Vector3>();
for (var x = 0; x < 5; x++)
    for (var z = 0; z < 5; z++) points.Add(new Vector3(x * 9f, 0f, z * 9f));
Host.GenerateLevel(points, truckPoints: 1);
Host.AddPlayer("Host", new Vector3(18f, 0f, 18f), local: true);

Host.DrawEnemy();
Host.Run(60f);

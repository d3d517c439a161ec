// Plays the mod loader, the engine's frame loop and the co-op mod's lobby around the plug-in:
// no arguments plays solo, "host PORT" hosts a session on this machine's loopback PORT, "join PORT NAME" joins it.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using LevelGeneration;
using PerfectRandom.Sulfur.Core;
using SulfurTogetherScaler;
using SULFURTogether.Api;
using UnityEngine;

// Finds the plug-in class by its BepInPlugin attribute, creates it and sends Awake, then hosts or
// joins before any frame runs. A background thread feeds console lines into a queue. The main loop
// runs a frame about every 20 ms: network dispatch, frame time, Update, then at most one command.
// Closed input or "quit" sends OnDestroy and then leaves the session.
var pluginType = typeof(Plugin).Assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
var plugin = (MonoBehaviour)Activator.CreateInstance(pluginType);
plugin.SendMessage("Awake");
if (args.Length == 2 && args[0] == "host") NetSessionInfo.Host(int.Parse(args[1]));
else if (args.Length == 3 && args[0] == "join") NetSessionInfo.Join(int.Parse(args[1]), args[2]);

var commands = new BlockingCollection<string>();
// ReadLine blocks, so it runs off the frame loop. CompleteAdding at end of input lets the loop
// stop once the queue is drained.
new Thread(() => { string line; while ((line = Console.ReadLine()) != null) commands.Add(line); commands.CompleteAdding(); }) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0, waitUntil = 0;
while (true)
{
    Thread.Sleep(20);
    NetSessionInfo.Dispatch();
    double now = clock.Elapsed.TotalSeconds;
    Time.unscaledDeltaTime = (float)(now - last);
    last = now;
    plugin.SendMessage("Update");

    // While waiting, frames still dispatch and update but commands stay queued; "wait 1.5" given
    // at 3 s holds them until 4.5 s.
    if (now < waitUntil) continue;
    if (!commands.TryTake(out var command)) { if (commands.IsCompleted) break; continue; }
    var a = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 6 && a[0] == "level" && int.TryParse(a[3], out int index) && int.TryParse(a[5], out int budget))
    {
        // For "level c1 Caves 2 CaveSet 10", the game manager gets id c1, name Caves and index 2,
        // and the node then runs with set CaveSet and budget 10.
        StaticInstance<GameManager>.Instance = new GameManager { currentEnvironment = new WorldEnvironment { id = a[1], name = a[2] }, currentLevelIndex = index };
        var node = new SpawnEnemiesNode { packBudget = budget, Context = new LevelGenerationContext { Set = new LevelSet { name = a[4] } }, graph = new LevelGraph { name = "LevelGraph" } };
        var generation = node.Execute();
        // Draining the iterator places every unit within this one frame.
        while (generation.MoveNext()) { }
    }
    else if (a.Length == 2 && a[0] == "wait" && double.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) waitUntil = now + seconds;
    else if (a.Length == 1 && a[0] == "quit") break;
    else Console.WriteLine("usage: level ENV_ID ENV_NAME INDEX SET BUDGET | wait SECONDS | quit");
}
plugin.SendMessage("OnDestroy");
NetSessionInfo.Leave();

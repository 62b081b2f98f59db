/*
 * The start: does the host's part and no more. It builds the example's stand-in world, loads the
 * plugin as BepInEx would, and runs the frame loop on the main thread until Ctrl+C or SIGTERM; then
 * it destroys the plugin, whose OnDestroy stops the MCP server.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    // The plugin and the optional add-on mods beside it, loaded together as BepInEx loads every
    // plugin it finds.
    public static readonly Type[] Plugins =
    {
        typeof(ValheimMCP.Plugin), typeof(RouteLines.RouteLinesPlugin), typeof(ResourcePins.ResourcePinsPlugin),
        typeof(BallisticLock.BallisticLockPlugin), typeof(PreciseDrop.PreciseDropPlugin),
    };

    public static void Main()
    {
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });

        ExampleWorld.Build();
        Chainloader.Start(Plugins);
        while (!stop.IsSet)
        {
            StandInHost.Frame();
            Thread.Sleep(10);
        }
        UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject);
    }
}

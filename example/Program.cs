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
    public static void Main()
    {
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });

        ExampleWorld.Build();
        // The optional add-on mods load with the plugin, as BepInEx loads every plugin it finds.
        Chainloader.Start(typeof(ValheimMCP.Plugin), typeof(RouteLines.RouteLinesPlugin), typeof(ResourcePins.ResourcePinsPlugin),
            typeof(BallisticLock.BallisticLockPlugin), typeof(PreciseDrop.PreciseDropPlugin));
        while (!stop.IsSet)
        {
            StandInHost.Frame();
            Thread.Sleep(10);
        }
        UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject);
    }
}

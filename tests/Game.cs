using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine and the plugin are one per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plugin as the loader starts it, once, with the console log captured.</summary>
static class Game
{
    private static readonly StringWriter log = new StringWriter();
    public static readonly BackroomsExitBeacon Plugin;
    public static readonly string StartLog;

    static Game()
    {
        Console.SetOut(log);
        Plugin = Loader.LoadPlugin();
        StartLog = TakeLog();
    }

    /// <summary>What was logged since the last call.</summary>
    public static string TakeLog()
    {
        string text = log.ToString();
        log.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>Where the Backrooms teleport puts a player.</summary>
    public static Vector3 Inside { get { return new Vector3(0f, Backrooms.Backrooms.Offset, 0f); } }
}

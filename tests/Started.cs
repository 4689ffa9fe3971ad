// Test helper: the start's world with the plug-in loaded, torn down after each test.
using System;
using UnityEngine;
using Rentevex.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rentevex.Tests;

public sealed class Started : IDisposable
{
    public readonly Player Player;

    public Started(int frames = 60)
    {
        Engine.Reset();
        UnityEngine.Random.InitState(1);
        WorldGenerator.Initialize(1);
        World.LoadPlugin();
        Player = World.Build();
        Engine.Run(frames);
    }

    public static string Type(string line)
    {
        var output = new System.IO.StringWriter();
        var previous = System.Console.Out;
        System.Console.SetOut(output);
        try { global::Console.instance.TryRunCommand(line); Engine.Run(10); }
        finally { System.Console.SetOut(previous); }
        return output.ToString();
    }

    public void Dispose()
    {
        if (World.Plugin) UnityEngine.Object.Destroy(World.Plugin.gameObject);
        Engine.Step();
        Engine.Reset();
    }
}

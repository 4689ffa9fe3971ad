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

    // Natural faction bases stay off unless a test asks for them: this seed reserves sites 155-160 m from the
    // spawn, within their reach of the survivor, and they would be built in every test's world.
    public Started(int frames = 60, bool naturalBases = false)
    {
        Engine.Reset();
        UnityEngine.Random.InitState(1);
        WorldGenerator.Initialize(1);
        World.LoadPlugin();
        World.Plugin.Config.Bind("Bases", "Ativadas", true).Value = naturalBases;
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

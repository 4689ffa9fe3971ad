/*
 * Checks plugin startup and the spawn console command. The first fact requires every assembly type
 * marked with HarmonyPatch to have at least one applied patch method owned by "Rentevex", the
 * VS_Human prefab to exist, Strategic to be on and a step to raise no exceptions. The second
 * checks spawn counts and the usage text.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimSquad;
using Xunit;

namespace Rentevex.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsPatchesEverythingAndRunsStrategic()
    {
        // Cleared before the world starts, so only exceptions from this start count.
        Engine.Exceptions.Clear();
        using var world = new Started();
        // Collects the declaring types of every prefix, postfix, transpiler and finalizer
        // registered under the owner id.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Where(p => p.owner == "Rentevex").Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        var declared = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToList();
        Assert.Empty(declared.Where(t => !applied.Contains(t)).Select(t => t.Name));
        Assert.True(ZNetScene.instance.GetPrefab("VS_Human"));
        Assert.True(Plugin.Strategic);
        Engine.Step();
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void SpawnCommandCreatesHumansAndExplainsUsage()
    {
        using var world = new Started();
        int before = Character.GetAllCharacters().Count;
        Assert.Contains("3 NPC(s) neutros criado(s).", Started.Type("squad_spawn neutro 3"));
        // Exactly three characters are added, no more and no fewer.
        Assert.Equal(before + 3, Character.GetAllCharacters().Count);
        Assert.Contains("Uso: squad_spawn neutro|inimigo [1-10]", Started.Type("squad_spawn"));
    }
}

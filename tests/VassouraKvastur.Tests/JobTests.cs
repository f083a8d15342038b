// One short test per job, each through the plug-in as the host example starts it.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using VassouraKvastur;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class JobTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "kvastur-test-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter output = new StringWriter();
    readonly Host host;

    public JobTests()
    {
        // a user's files from before: an orphaned key in the main file, a changed visual value
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        Directory.CreateDirectory(Path.Combine(dir, "cache"));
        File.WriteAllText(Path.Combine(dir, "config", Plugin.Id + ".cfg"), "[Kvastur]\nGone = 1\n");
        File.WriteAllText(Path.Combine(dir, "cache", "kvasturbroom-fixed.cfg"), "[Visual]\nLength = 2.5\n");
        UnityEngine.Random.InitState(1);
        host = new Host(dir, output);
    }

    public void Dispose() { host.Dispose(); Directory.Delete(dir, true); }

    [Fact]
    public void PluginLoadWritesConfigReadsVisualFileAndPatches()
    {
        string main = File.ReadAllText(Path.Combine(dir, "config", Plugin.Id + ".cfg"));
        Assert.Contains("[PT-BR]", main);
        Assert.Contains("Ingredients = Eitr:10, TrophyKvastur:1, Ectoplasm:5", main);
        Assert.DoesNotContain("Gone", main);
        Assert.Equal(2.5f, Plugin.BroomLength.Value);
        Assert.Contains(new Harmony(Plugin.Id).GetPatchedMethods(), m => m.Name == "UpdateMotion");
    }
}

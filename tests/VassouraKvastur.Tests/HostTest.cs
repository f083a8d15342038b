using System;
using System.IO;
using UnityEngine;
using VassouraKvastur;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the plug-in in a fresh host over a temp folder, as the host example does.
public abstract class HostTest : IDisposable
{
    protected readonly string dir = Path.Combine(Path.GetTempPath(), "kvastur-test-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter output = new StringWriter();
    protected Host host;

    protected HostTest()
    {
        // a user's files from before: an orphaned key in the main file, a changed visual value
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        Directory.CreateDirectory(Path.Combine(dir, "cache"));
        File.WriteAllText(Path.Combine(dir, "config", Plugin.Id + ".cfg"), "[Kvastur]\nGone = 1\n");
        File.WriteAllText(Path.Combine(dir, "cache", "kvasturbroom-fixed.cfg"), "[Visual]\nLength = 2.5\n");
        UnityEngine.Random.InitState(1);
        host = new Host(dir, output);
        Time.time += 3600f; // a later session: the cooldowns of earlier tests have run out
        Plugin.NoMoodChance.Value = Plugin.WhimChance.Value = 0f; // no off days or whims unless a test asks
    }

    public void Dispose() { host.Dispose(); Directory.Delete(dir, true); }

    // runs script lines through the host and gives what they printed
    protected string Run(params string[] lines)
    {
        output.GetStringBuilder().Clear();
        foreach (string line in lines) host.Run(line);
        return output.ToString();
    }

    protected bool Riding => VassouraKvastur.Broom.Riding;
    protected float Height => host.Player.transform.position.y;
}

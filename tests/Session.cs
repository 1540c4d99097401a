using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the plug-in as the example joins it: loaded once as BepInEx does, in a folder of its own
/// whose cfg file turns DebugLog on and sets HideSeconds out of range; each test starts a new
/// network and facility; frames go through the stand-in frame loop; the console is the log.
/// </summary>
static class Session
{
    private static readonly StringWriter log = new StringWriter();
    private static readonly List<Action> restore = new List<Action>();
    private static readonly string folder = Directory.CreateTempSubdirectory("ghostgirl").FullName;
    public static readonly string CfgFile = Path.Combine(folder, "BepInEx", "config", "GhostGirlNowWePlay.cfg");
    public static readonly string LoadLog;
    private static Facility facility;

    static Session()
    {
        Directory.SetCurrentDirectory(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(CfgFile));
        File.WriteAllText(CfgFile, "[Hide and seek]\nHideSeconds = 500\n[Debug]\nDebugLog = true\n");
        Console.SetOut(log);
        Console.SetError(log);
        Start();
        Run(0.1f);
        LoadLog = Log;
    }

    public static string Log => log.ToString();

    /// <summary>Sets a setting of the loaded plug-in until the test ends.</summary>
    public static void Set<T>(string section, string key, T value)
    {
        var entry = Program.Plugin.Config.Bind(section, key, value);
        T old = entry.Value;
        restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    public static void Restore()
    {
        restore.Reverse();
        restore.ForEach(undo => undo());
        restore.Clear();
    }

    public static Facility Start(params string[] args)
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.Shutdown();
            UnityEngine.Object.Destroy(NetworkManager.Singleton.gameObject);
        }
        if (facility != null)
            UnityEngine.Object.Destroy(facility.Root);
        log.GetStringBuilder().Clear();
        return facility = Program.Start(args.Concat(new[] { "--port", "0" }).ToArray());
    }

    public static void Run(float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end;)
            FrameLoop.Step();
    }

    /// <summary>Runs frames until the condition holds, for at most the given game time.</summary>
    public static void RunUntil(Func<bool> done, float seconds = 300f)
    {
        for (float end = Time.time + seconds; !done(); FrameLoop.Step())
            Assert.True(Time.time < end, "timed out; log:\n" + Log);
    }

    public static void RunUntil(string logged) => RunUntil(() => Log.Contains(logged));

    /// <summary>Runs frames, with a pause after each for other processes, until the condition holds.</summary>
    public static void WaitFor(Func<bool> done)
    {
        for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(2))
        {
            Assert.True(clock.Elapsed.TotalSeconds < 60, "timed out; log:\n" + Log);
            FrameLoop.Step();
        }
    }

    /// <summary>With the chase from the first sighting, runs until she starts it.</summary>
    public static Facility Chasing()
    {
        Set("Build-up", "SightingsToPlay", 1);
        Set("Build-up", "WaitMultiplier", 0.1f);
        var f = Start();
        RunUntil(() => f.Girl.currentBehaviourStateIndex == 1);
        return f;
    }

    public static Facility Caught()
    {
        var f = Chasing();
        RunUntil("Caught you!");
        return f;
    }

    /// <summary>Catches the player, waits for her round, then finds her after the given time.</summary>
    public static Facility FoundAfter(float seconds)
    {
        var f = Caught();
        RunUntil("Round 1:");
        Run(seconds);
        f.Players[0].transform.position = f.Girl.transform.position;
        RunUntil("Found her after");
        return f;
    }

    /// <summary>Sends a named message from this peer to the one given, with these values.</summary>
    public static void Send<A, B>(NetworkManager from, ulong to, string message, A a, B b) where A : unmanaged where B : unmanaged
    {
        using (var buffer = new FastBufferWriter(16, Allocator.Temp))
        {
            buffer.WriteValueSafe(ref a);
            buffer.WriteValueSafe(ref b);
            from.CustomMessagingManager.SendNamedMessage(message, to, buffer, NetworkDelivery.Reliable);
        }
    }

    /// <summary>A second peer in this process, joined to this process's host.</summary>
    public static NetworkManager Rogue(bool host)
    {
        var rogue = new GameObject("Rogue").AddComponent<NetworkManager>();
        rogue.Port = host ? 0 : NetworkManager.Singleton.Port;
        if (host)
            rogue.StartHost();
        else
            rogue.StartClient();
        return rogue;
    }
}

/// <summary>Each test's settings are put back when it ends.</summary>
public abstract class SessionTest : IDisposable
{
    public void Dispose() => Session.Restore();
}

/// <summary>The example in a process of its own, in a folder of its own with the given cfg lines.</summary>
sealed class Peer : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new StringBuilder();
    private readonly string folder = Directory.CreateTempSubdirectory("peer").FullName;
    public readonly int Port;

    public Peer(string cfg, params string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string config = Path.Combine(folder, args.Contains("--join") ? "join" : "", "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "GhostGirlNowWePlay.cfg"), "[Debug]\nDebugLog = true\n" + cfg);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        foreach (var arg in new[] { typeof(Program).Assembly.Location, "--port", Port.ToString() }.Concat(args))
            start.ArgumentList.Add(arg);
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Log
    {
        get { lock (output) return output.ToString(); }
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        Directory.Delete(folder, true);
    }
}

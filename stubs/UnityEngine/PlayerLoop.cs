// Part of the engine stand-in (stands in for Unity's player): the frame loop, the main-thread
// synchronization context and the start of the engine modules.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Unity.Entities;
using UnityEngine.InputSystem;
using UnityEngine.Scripting;

namespace UnityEngine.StandIn;

// Await continuations and other posted work run on the main thread, in the frame's pump phase.
sealed class MainThreadContext : SynchronizationContext
{
    readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new();
    public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
    public override SynchronizationContext CreateCopy() => this;
    internal void Clear() => queue.Clear();

    internal void Pump()
    {
        for (int n = queue.Count; n > 0 && queue.TryDequeue(out var work); n--)
        {
            try { work.Item1(work.Item2); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}

public static class Player
{
    internal static readonly MainThreadContext mainThread = new();
    static bool modulesStarted;
    public static bool QuitRequested { get; internal set; }
    public static int ExitCode { get; internal set; }

    // Runs each engine module's [RequiredByAssembly] Initialize once, then logs the type registry.
    public static void StartModules()
    {
        if (modulesStarted) return;
        modulesStarted = true;
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "UnityEngine.*Module.dll"))
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            Assembly assembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == name)
                ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(file);
            foreach (Type type in assembly.GetTypes())
            {
                if (type.Name != "__UnityModuleInitialization") continue;
                MethodInfo initialize = type.GetMethod("Initialize", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (initialize != null && initialize.IsDefined(typeof(RequiredByAssemblyAttribute))) initialize.Invoke(null, null);
            }
        }
        foreach (TypeManagerV2.Registration registration in TypeManagerV2.Registrations) Debug.Log(registration);
    }

    public static void AdvanceClock(float seconds) => Time.offset += seconds;

    // One frame: input, queued continuations, Start, Update, coroutines, the default world's
    // systems, LateUpdate, then the destroys requested during the frame.
    public static void Frame(float advanceSeconds = 0)
    {
        if (SynchronizationContext.Current != mainThread) SynchronizationContext.SetSynchronizationContext(mainThread);
        AdvanceClock(advanceSeconds);
        Time.BeginFrame();
        InputState.Tick();
        mainThread.Pump();
        foreach (MonoBehaviour b in Engine.behaviours.ToArray())
        {
            if (b.started || !b.awoken || !b.isActiveAndEnabled) continue;
            b.started = true;
            b.Call("Start");
        }
        Send("Update");
        foreach (Coroutine c in Engine.coroutines.ToArray())
            if (!c.done && c.startFrame != Time.frameCount) c.Step();
        Engine.coroutines.RemoveAll(c => c.done);
        World.DefaultGameObjectInjectionWorld?.Update();
        Send("LateUpdate");
        Engine.DestroyPending();
    }

    static void Send(string message)
    {
        foreach (MonoBehaviour b in Engine.behaviours.ToArray())
            if (b.started && b.isActiveAndEnabled) b.Call(message);
    }

    // About 60 frames a second until Application.Quit; one console command at most per frame,
    // none while a wait or hold runs; the picture is printed when a command has finished.
    public static int Run(TextReader commands, TextWriter screen)
    {
        StartModules();
        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            for (string line; (line = commands.ReadLine()) != null;) lines.Enqueue(line);
        }) { IsBackground = true, Name = "console input" }.Start();
        var pace = Stopwatch.StartNew();
        int pending = 0;
        bool print = false;
        while (!QuitRequested)
        {
            if (pending == 0 && lines.TryDequeue(out string command) && command.Trim().Length > 0)
            {
                try { pending = Console.Perform(command); print = true; }
                catch (Exception e) { screen.WriteLine("error: " + e.Message); screen.Flush(); }
                if (print && pending == 0) print = Show(screen);
            }
            Frame();
            if (pending > 0 && --pending == 0 && print) print = Show(screen);
            int sleep = (int)(1000.0 / 60 - pace.Elapsed.TotalMilliseconds);
            if (sleep > 0) Thread.Sleep(sleep);
            pace.Restart();
        }
        Shutdown();
        PlayerPrefs.Save();
        return ExitCode;
    }

    static bool Show(TextWriter screen)
    {
        screen.WriteLine($"--- frame {Time.frameCount} ---");
        screen.Write(Console.Picture());
        screen.Flush();
        return false;
    }

    // As at the end of play: every object is destroyed, then the default world.
    static void Shutdown()
    {
        foreach (GameObject go in Engine.objects.ToArray()) Object.DestroyImmediate(go);
        Engine.pendingDestroy.Clear();
        World.DefaultGameObjectInjectionWorld?.Dispose();
        World.DefaultGameObjectInjectionWorld = null;
    }

    // For tests: a clean engine with no objects, world, input, coroutines, continuations or quit.
    public static void Reset()
    {
        Shutdown();
        InputState.Reset();
        Engine.coroutines.Clear();
        mainThread.Clear();
        QuitRequested = false;
        ExitCode = 0;
    }
}

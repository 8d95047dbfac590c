// The example host: does the part of the engine, the BepInEx loader and the game around the
// plug-in, on the stand-ins in stubs/, and reads a user's commands from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NativeGCPatcher;
using UnityEngine;

int? ram = args.Length == 2 && args[0] == "--ram" ? int.Parse(args[1]) : null;
using var host = new Host(ram);
string line;
// The loop ends at the end of input, or when Execute returns false after quit. Disposing the host
// then destroys the plug-in object if quit did not, and frees the runtime library.
while ((line = Console.ReadLine()) != null && host.Execute(line))
{
}

/// <summary>
/// Runs one session. It resets the static engine state, loads the runtime library whose exported
/// GC_dont_gc the plug-in works on, adds the plug-in and then builds the game's scene. The engine,
/// SuperController.singleton and GUI.Recorded are static, so a new Host wipes what an earlier one
/// built.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// Each simulated frame advances time by a sixtieth of a second, and wait divides its seconds
    /// by this figure.
    /// </summary>
    const float FrameTime = 1f / 60;
    const string Usage = "usage: wait SECONDS | press ctrl+f|ctrl+g | click X Y | drag X1 Y1 X2 Y2 | load | loaded | remove TYPE | alloc GB | free | show | quit";

    readonly IntPtr _runtime, _counter;
    readonly GameObject _loader, _panel;
    readonly List<byte[]> _held = new List<byte[]>();
    bool _destroyed;

    public Host(int? ramMb, bool loadRuntime = true)
    {
        Engine.Reset();
        SuperController.singleton = null;
        // The value is in MB: the given figure, or else the GC's total available bytes shifted
        // right by 20. For example, 34359738368 bytes gives 32768.
        SystemInfo.systemMemorySize = ramMb ?? (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
        // 1. The engine loads its runtime.
        if (loadRuntime)
        {
            _runtime = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libmonostub.so"));
            // This is the address of the int the runtime exports as GC_dont_gc. Without the
            // runtime, both fields stay IntPtr.Zero.
            _counter = NativeLibrary.GetExport(_runtime, "GC_dont_gc");
        }
        // 2. The loader adds the plug-in (Awake); the first frame runs its Start.
        _loader = new GameObject("BepInEx_Manager");
        _loader.AddComponent<GCPatcher>();
        Engine.RunFrame(FrameTime);
        // 3. The game: its controller and the loading panel, hidden.
        SuperController.singleton = new SuperController();
        Transform parent = null;
        // This builds the chain of objects from SceneAtoms down to Panel, each the child of the
        // one before. Only SceneAtoms has no parent, so it is the root that a path lookup starts
        // from.
        foreach (string name in "SceneAtoms/CoreControl/WorldScaleAdjust/WaitHUD/WaitCanvas/Panel".Split('/'))
        {
            var child = new GameObject(name);
            child.transform.parent = parent;
            parent = child.transform;
        }
        _panel = parent.gameObject;
        // The panel starts hidden; the load command shows it.
        _panel.SetActive(false);
    }

    // GC_dont_gc in the runtime stand-in.
    public int Counter
    {
        get => Marshal.ReadInt32(_counter);
        set => Marshal.WriteInt32(_counter, value);
    }

    // Runs one command line; false once the host has quit.
    public bool Execute(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every word after the command is parsed as an invariant-culture float, and words that
        // fail become NaN. So numbers is false whenever any argument is not finite, and a command
        // like "wait x" falls through to the usage line.
        float[] n = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray();
        bool numbers = n.All(float.IsFinite);
        switch (words.FirstOrDefault())
        {
            case "wait" when numbers && n.Length == 1:
                // The seconds are rounded to whole frames: wait 0.3 runs 18 frames, wait 0.02 runs
                // 1, and anything under half a frame runs none.
                for (int i = (int)Math.Round(n[0] / FrameTime); i > 0; i--) Engine.RunFrame(FrameTime);
                break;
            case "press" when words.Length == 2 && (words[1] == "ctrl+f" || words[1] == "ctrl+g"):
                // Keys last a single frame, so only the frame run on the next line sees the press.
                Input.Press(KeyCode.LeftControl, words[1] == "ctrl+f" ? KeyCode.F : KeyCode.G);
                Engine.RunFrame(FrameTime);
                break;
            case "click" when numbers && n.Length == 2:
            case "drag" when numbers && n.Length == 4:
                // A click passes its one point twice, which makes it a drag of zero length; the
                // last two numbers are always the end point.
                Input.Drag(n[0], n[1], n[n.Length - 2], n[n.Length - 1]);
                Engine.RunFrame(FrameTime);
                break;
            case "load" when words.Length == 1:
            case "loaded" when words.Length == 1:
                // This sends OnEnable or OnDisable to the panel's behaviours at once, but no frame
                // runs.
                _panel.SetActive(words[0] == "load");
                break;
            case "remove" when words.Length == 2:
                SuperController.singleton.onAtomRemovedHandlers?.Invoke(new Atom { type = words[1] });
                break;
            case "alloc" when numbers && n.Length == 1:
                // Memory is held in arrays of at most 1 GB each. Alloc 4.1 makes four 1 GB arrays
                // and one of about 0.1 GB, and _held keeps them alive until free.
                for (long left = (long)(n[0] * (1L << 30)); left > 0; left -= 1 << 30) _held.Add(new byte[Math.Min(left, 1 << 30)]);
                break;
            case "free" when words.Length == 1:
                // Only the references are dropped; the memory comes back at a later collection.
                _held.Clear();
                break;
            case "show" when words.Length == 1:
                foreach (string drawn in GUI.Recorded) Console.WriteLine(drawn);
                // Full collections are those of generation 2, counted over the whole process
                // rather than per command.
                Console.WriteLine($"GC_dont_gc {Counter}, heap {GC.GetTotalMemory(false) / (double)(1L << 30):F2} GB, full collections {GC.CollectionCount(2)}");
                break;
            case "quit" when words.Length == 1:
                // The plug-in is destroyed before printing, so the output shows the counter as
                // OnDestroy left it.
                Destroy();
                Console.WriteLine($"GC_dont_gc {Counter}");
                return false;
            default:
                Console.WriteLine(Usage);
                break;
        }
        return true;
    }

    // The plug-in's object goes (OnDestroy), as when the game closes.
    void Destroy()
    {
        // The flag keeps quit followed by Dispose from destroying the loader a second time.
        if (!_destroyed) GameObject.Destroy(_loader);
        _destroyed = true;
    }

    public void Dispose()
    {
        Destroy();
        if (_runtime != IntPtr.Zero) NativeLibrary.Free(_runtime);
    }
}

// One test for each job of the plug-in, then the rules they rest on: each a user's session on
// the example host, read from the screen, the log, the config file and GC_dont_gc.
using System;
using System.IO;
using System.Text.RegularExpressions;
using NativeGCPatcher;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each session works in a fresh temporary directory, so the plug-in's relative config path starts
/// either absent or holding the given text. Console output is captured before Host is built, which
/// means the plug-in's load-time log is included. Sessions share static engine and console state,
/// which is why parallel test runs are turned off above.
/// </summary>
public sealed class Session : IDisposable
{
    /// <summary>
    /// This path is relative to the temporary directory set in the constructor.
    /// </summary>
    const string ConfigPath = "BepInEx/config/com.Dravevo.gcpatcher.cfg";
    readonly StringWriter _console = new StringWriter();
    public readonly Host Host;

    /// <summary>
    /// The default of 32768 MB is what the tests rely on for a default limit of 16 GB.
    /// </summary>
    public Session(int ramMb = 32768, string config = null, bool runtime = true)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }
        // Console.SetOut affects the whole process, and each Session gets its own writer. Log
        // therefore holds only what was written since this session began.
        Console.SetOut(_console);
        Host = new Host(ramMb, runtime);
    }

    public string Log => _console.ToString();
    /// <summary>
    /// These are the controls drawn in the last frame that ran.
    /// </summary>
    public string Screen => string.Join("\n", GUI.Recorded);
    public string Config => File.ReadAllText(ConfigPath);

    // Runs the commands; returns how many full collections they took.
    public int Run(params string[] commands)
    {
        // The count is the difference of two generation 2 collection counts, so any full
        // collection in between is counted, whatever caused it.
        int before = GC.CollectionCount(2);
        foreach (string command in commands) Host.Execute(command);
        return GC.CollectionCount(2) - before;
    }

    public void Dispose() => Host.Dispose();
}

public class JobTests
{
    [Fact]
    public void Load_BindsTheConfigFromRamAndReadsSavedValuesBack()
    {
        using (var s = new Session(ramMb: 32768))
        {
            // These are the defaults written at load with 32 GB of RAM.
            Assert.Matches(@"\[General\](\n.*)*Enable = True(\n.*)*ShowOverlay = True(\n.*)*LimitGB = 16\n", s.Config);
            Assert.Matches(@"\[Triggers\](\n.*)*GC On Scene Load = True(\n.*)*GC On Person Removed = True", s.Config);
        }
        using (var s = new Session(ramMb: 32768, config: "[General]\nLimitGB = 6.5\nShowOverlay = false\n"))
        {
            // The saved false shows as an unticked toggle in the settings window and removes the
            // overlay's Mode line.
            s.Run("press ctrl+g");
            Assert.Contains("LimitGB = 6.5", s.Config);
            Assert.Contains("[ ] Show Overlay", s.Screen);
            Assert.DoesNotContain("Mode:", s.Screen);
        }
    }

    [Fact]
    public void Start_ScansTheMonoModuleAndLocksItsCounter()
    {
        using (var s = new Session())
        {
            Assert.Matches("Starting Scan(.|\n)*Auto-Selected highest address: 0x[0-9A-F]+\n.*Target Locked: libmonostub.so", s.Log);
            // In locked mode the counter is already held at 1 by the end of the host's first
            // frame.
            Assert.Equal(1, s.Host.Counter);
        }
        using (var s = new Session(runtime: false))
        {
            // Without the runtime the scan finds no candidates, and ctrl+g then draws nothing at
            // all.
            s.Run("press ctrl+g", "wait 0.3");
            Assert.Contains("[Error  :Native GC Patcher] ❌ No candidates found in mono.dll.", s.Log);
            Assert.Empty(GUI.Recorded);
        }
    }

    [Fact]
    public void Hold_RaisesAReleasedCounterWhileLockedAndReleasesItWhileActive()
    {
        using var s = new Session();
        // The counter is released behind the plug-in's back; 0.3 s is 18 frames. Further on, after
        // switching to active mode, a counter of 2 falls to 0 within 0.5 s.
        s.Host.Counter = 0;
        s.Run("wait 0.3");
        Assert.Equal(1, s.Host.Counter);
        s.Run("press ctrl+f");
        s.Host.Counter = 2;
        s.Run("wait 0.5");
        Assert.Equal(0, s.Host.Counter);
    }

    [Fact]
    public void HighMemory_ReleasesAndCollectsUntilTheHeapIsUnderTheLimit()
    {
        using var s = new Session(config: "[General]\nLimitGB = 4\n");
        try
        {
            // 4.1 GB is held against a 4 GB limit.
            s.Run("alloc 4.1", "wait 0.3");
            Assert.Equal(0, s.Host.Counter);
            Assert.Contains("[Warning:Native GC Patcher] [Auto] High Memory (4.1GB). Forced GC.", s.Log);
            s.Run("wait 0.5");
            Assert.Equal(0, s.Host.Counter);
            // The warning appears only once across both waits, even though the heap stays above
            // the limit.
            Assert.Single(Regex.Matches(s.Log, "High Memory"));
        }
        finally
        {
            // This runs in finally so the 4.1 GB is released even if an assertion fails. After a
            // second of frames, the last assertion expects the counter to be held at 1 again.
            s.Run("free", "remove Person", "wait 1");
        }
        Assert.Equal(1, s.Host.Counter);
    }

    [Fact]
    public void EnableOff_ReleasesOneStepAFrameAndOnRaisesAgain()
    {
        using var s = new Session();
        s.Run("press ctrl+g");
        s.Host.Counter = 3;
        // Counting frames: the click runs one frame and wait 0.02 runs one more, giving 3 to 2.
        // Wait 0.05 runs 3 frames, which takes the counter down to 0 with one frame to spare.
        s.Run("click 330 240", "wait 0.02");
        Assert.Equal(2, s.Host.Counter);
        s.Run("wait 0.05");
        Assert.Equal(0, s.Host.Counter);
        Assert.DoesNotContain("Mode:", s.Screen);
        Assert.Contains("Enable = False", s.Config);
        s.Run("click 330 240", "wait 0.3");
        Assert.Equal(1, s.Host.Counter);
        Assert.Contains("Mode:", s.Screen);
        Assert.Contains("Enable = True", s.Config);
    }

    [Fact]
    public void CtrlF_SwitchesBetweenLockedAndActive()
    {
        using var s = new Session();
        // The single full collection happens inside the press frame itself.
        Assert.Equal(1, s.Run("press ctrl+f"));
        Assert.Equal(0, s.Host.Counter);
        Assert.Matches("Mode Switched: ACTIVE.*\n.*Immediate GC triggered", s.Log);
        s.Run("press ctrl+f");
        Assert.Equal(1, s.Host.Counter);
        Assert.Contains("Mode Switched: LOCKED", s.Log);
    }

    [Fact]
    public void Overlay_ShowsModeHeapAndHotkeysUntilTurnedOff()
    {
        using var s = new Session();
        s.Run("wait 0.1");
        Assert.Contains("Box (10, 10, 260, 90) Native GC Patcher v2.0", s.Screen);
        Assert.Contains("Label (20, 35, 240, 20) Mode: <color=green>LOCKED</color>", s.Screen);
        Assert.Matches(@"Label \(20, 55, 240, 20\) Heap: \d+\.\d\d / 16\.0 GB", s.Screen);
        Assert.Contains("Label (20, 75, 240, 20) <size=10>Ctrl+F: Toggle | Ctrl+G: Settings</size>", s.Screen);
        s.Run("press ctrl+f", "wait 0.1");
        Assert.Contains("Mode: <color=yellow>ACTIVE</color>", s.Screen);
        // After ctrl+g, the point (330, 260) lies on the Show Overlay toggle, as the config
        // assertion shows.
        s.Run("press ctrl+g", "click 330 260", "wait 0.1");
        Assert.DoesNotContain("Native GC Patcher v2.0", s.Screen);
        Assert.Contains("ShowOverlay = False", s.Config);
    }

    [Fact]
    public void CtrlG_SettingsWindowWorksByMouse()
    {
        using var s = new Session();
        // The two clicks turn off the two trigger toggles, as the config assertions show. The
        // label at (320, 425) is offset (20, 225) from the window at (300, 200).
        s.Run("press ctrl+g", "click 340 310", "click 340 330", "wait 0.1");
        Assert.Contains("Window (300, 200, 340, 400) GC Patcher Settings", s.Screen);
        Assert.Contains("Label (320, 425, 280, 20) Current Heap: ", s.Screen);
        Assert.Contains("GC On Scene Load = False", s.Config);
        Assert.Contains("GC On Person Removed = False", s.Config);
        s.Run("click 330 490");
        Assert.Equal(0, s.Host.Counter);
        // The drag starts inside the window on no control, so it moves the window by (100, 100).
        // Its controls move with it: the mode button clicked at y 490 earlier now spans y 570 to
        // 610.
        s.Run("drag 310 210 410 310", "wait 0.1");
        Assert.Contains("Window (400, 300, 340, 400)", s.Screen);
        Assert.Contains("Button (420, 570, 280, 40) Current: ACTIVE (Click to Lock)", s.Screen);
        s.Run("press ctrl+g");
        Assert.DoesNotContain("Window", s.Screen);
    }

    [Fact]
    public void SceneLoad_CollectsHalfASecondAfterTheLoadingPanelHides()
    {
        using var s = new Session();
        // The first 1.1 s lets the plug-in find the panel. No collection happens within 0.45 s (27
        // frames) of hiding it, and one happens by 0.6 s.
        s.Run("wait 1.1", "load", "wait 0.2");
        Assert.Equal(0, s.Run("loaded", "wait 0.45"));
        Assert.Equal(1, s.Run("wait 0.15"));
        s.Run("wait 0.3");
        Assert.Equal(1, s.Host.Counter);
    }

    [Fact]
    public void PersonRemoved_CollectsHalfASecondLater()
    {
        using var s = new Session();
        s.Run("wait 0.1");
        Assert.Equal(0, s.Run("remove Person", "wait 0.45"));
        Assert.Equal(1, s.Run("wait 0.15"));
    }

    [Fact]
    public void Unload_ReleasesTheCounterAndUnhooks()
    {
        using var s = new Session();
        s.Run("wait 1.1", "quit");
        Assert.EndsWith("GC_dont_gc 0\n", s.Log);
        // Quitting removes both the atom-removed handler and the panel sensor's subscriber.
        Assert.Null(SuperController.singleton.onAtomRemovedHandlers);
        var panel = GameObject.Find("SceneAtoms").transform.Find("CoreControl/WorldScaleAdjust/WaitHUD/WaitCanvas/Panel");
        Assert.Null(panel.GetComponent<GCPatcher.StateSensor>().OnStateChange);
    }
}

public class RuleTests
{
    [Fact]
    public void Awake_MemoryRules()
    {
        using (var s = new Session(ramMb: 14 * 1024))
        {
            // With 14 GB of RAM no scan runs, nothing is drawn and the counter is never raised.
            s.Run("press ctrl+g", "wait 0.3");
            Assert.DoesNotContain("Starting Scan", s.Log);
            Assert.Empty(GUI.Recorded);
            Assert.Equal(0, s.Host.Counter);
        }
        using (var s = new Session(ramMb: 6 * 1024))
        {
            // With 6 GB of RAM the default limit is 3. The next session checks that a saved 40 is
            // clamped to 16 at 32 GB.
            Assert.Contains("LimitGB = 3\n", s.Config);
        }
        using (var s = new Session(config: "[General]\nLimitGB = 40\n"))
        {
            Assert.Contains("LimitGB = 16\n", s.Config);
        }
    }

    [Fact]
    public void Hold_LeavesOtherHoldersAloneAndNeverGoesBelowZero()
    {
        using var s = new Session();
        s.Host.Counter = 0;
        // Switching to active with the counter already at 0 leaves it at 0, not below. A counter
        // of 2 set after switching back to locked is not lowered.
        s.Run("press ctrl+f");
        Assert.Equal(0, s.Host.Counter);
        s.Run("press ctrl+f");
        s.Host.Counter = 2;
        s.Run("wait 0.5");
        Assert.Equal(2, s.Host.Counter);
    }

    [Fact]
    public void Triggers_OneCollectionAfterTheLastOfABurstAndNoneForOthers()
    {
        using var s = new Session();
        s.Run("wait 0.1");
        // Two removals 0.3 s apart give one collection, timed from the second. Removing a Chair
        // gives none, and once both trigger toggles are off, neither a removal nor a load
        // collects.
        Assert.Equal(0, s.Run("remove Person", "wait 0.3", "remove Person", "wait 0.45"));
        Assert.Equal(1, s.Run("wait 0.15"));
        Assert.Equal(0, s.Run("remove Chair", "wait 1"));
        s.Run("press ctrl+g", "click 340 310", "click 340 330");
        Assert.Equal(0, s.Run("remove Person", "wait 1.1", "load", "wait 0.1", "loaded", "wait 1"));
    }

    [Fact]
    public void Slider_SavesOnlyMovesOverATenthRoundedToOneDecimal()
    {
        using var s = new Session();
        // A click at 598 moves the slider less than a tenth from 16, so the file keeps 16. A click
        // at 461 rounds to 10.
        s.Run("press ctrl+g", "click 598 385");
        Assert.Contains("LimitGB = 16\n", s.Config);
        s.Run("click 461 385");
        Assert.Contains("LimitGB = 10\n", s.Config);
    }

    [Fact]
    public void LoadingPanel_IsFoundWhenShownToo()
    {
        using var s = new Session();
        // The panel is shown before the plug-in's first search, and the plug-in still finds it.
        s.Run("load", "wait 1.1");
        Assert.Equal(0, s.Run("loaded", "wait 0.45"));
        Assert.Equal(1, s.Run("wait 0.15"));
    }
}

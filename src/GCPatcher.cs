/*
 * Scans the memory of each loaded module whose name contains "mono" for a byte pattern and picks
 * an integer counter that the code treats as a hold on garbage collection. It raises or lowers
 * that counter to switch between LOCKED (held) and ACTIVE. Awake derives the heap-limit range from
 * system RAM and binds config, and Start runs the scan and selects the candidate at the highest
 * address. Update polls every 0.2 s: at the heap limit it releases a hold and collects, otherwise
 * it matches the counter to the user's chosen mode. Scene-load end and "Person" atom removal each
 * schedule one collection 0.5 s later, and OnDestroy releases a hold and detaches handlers.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace NativeGCPatcher
{
    [BepInPlugin("com.Dravevo.gcpatcher", "Native GC Patcher", "2.0.0")]
    public class GCPatcher : BaseUnityPlugin
    {
        // --- Configuration ---
        private ConfigEntry<bool> _enabled;
        /// <summary>
        /// Managed-heap size in GB at or above which Update drops the hold and collects; its range
        /// is fixed in Awake from system RAM.
        /// </summary>
        private ConfigEntry<float> _limitGB;
        private ConfigEntry<bool> _showOverlay;
        private ConfigEntry<bool> _gcOnSceneLoadEnd;
        private ConfigEntry<bool> _gcOnPersonRemoved;

        // --- UI State ---
        private bool _showSettingsWindow = false;
        /// <summary>
        /// Reassigned from GUI.Window's return value each frame, so a dragged position persists.
        /// </summary>
        private Rect _settingsRect = new Rect(300, 200, 340, 400);
        private const int WINDOW_ID = 10001;

        // --- Memory Scanner ---
        private struct CandidateInfo 
        { 
            public IntPtr Address; 
            public string ModuleName; 
            /// <summary>
            /// Same value as Address, kept as a long so candidates can be compared numerically when
            /// picking the highest one.
            /// </summary>
            public long AddressVal;
        }
        /// <summary>
        /// Stays empty when no pattern matches or the hardware check fails; then Update, OnGUI and
        /// ToggleUserMode all do nothing.
        /// </summary>
        private List<CandidateInfo> _candidates = new List<CandidateInfo>();
        /// <summary>
        /// Zero until SetCandidate runs; while zero, LockGC and UnlockGC do nothing and
        /// GetRealLockCount returns -1.
        /// </summary>
        private IntPtr _currentAddress = IntPtr.Zero;
        
        // --- State & Logic ---
        private float _lastCheck = 0f;
        /// <summary>
        /// Desired mode; Update keeps the live counter in line with it unless the heap is over the
        /// limit.
        /// </summary>
        private bool _userWantsLocked = true; 
        private bool _emergencyStop = false;
        private bool _hardwareCompatible = true;
        /// <summary>
        /// Integer division truncates, e.g. 16383 MB gives 15.
        /// </summary>
        private int _systemRamGB = 0;
        private float _minLimit = 4f;
        private float _maxLimit = 16f;

        // --- GC Trigger Logic ---
        private float _gcTriggerTimer = -1f;
        /// <summary>
        /// Set only after the atom-removed handler is attached, so attachment is retried every
        /// frame until then.
        /// </summary>
        private bool _isInitialized = false;
        
        // Robust Detection
        private float _retryTimer = 0f;
        private GameObject _loadingPanel;
        private StateSensor _loadingSensor;
        
        private const string LOADING_PANEL_PATH = "SceneAtoms/CoreControl/WorldScaleAdjust/WaitHUD/WaitCanvas/Panel";

        void Awake()
        {
            // Example: 32768 MB gives 32 GB and a max limit of 16. 6144 MB gives a max of 3, which
            // also lowers the minimum to 3 so the range stays valid.
            _systemRamGB = SystemInfo.systemMemorySize / 1024;
            _maxLimit = _systemRamGB / 2.0f;
            _minLimit = 4f;
            if (_maxLimit < _minLimit) _minLimit = _maxLimit;

            if (_systemRamGB < 15) 
            {
                _hardwareCompatible = false;
                if (_maxLimit > 8f) _maxLimit = 8f;
            }

            _enabled = Config.Bind("General", "Enable", true, "Enable/Disable the plugin");
            _showOverlay = Config.Bind("General", "ShowOverlay", true, "Show status box in top-left corner");
            
            _gcOnSceneLoadEnd = Config.Bind("Triggers", "GC On Scene Load", true, "Trigger GC after scene load");
            _gcOnPersonRemoved = Config.Bind("Triggers", "GC On Person Removed", true, "Trigger GC when Person removed");
            
            // Bound after the range is computed so the default (the max) and the acceptable range
            // reflect this machine's RAM.
            _limitGB = Config.Bind("General", "LimitGB", _maxLimit, 
                new ConfigDescription($"Memory Limit (GB). Slider is capped at half RAM ({_maxLimit:F1} GB)", new AcceptableValueRange<float>(_minLimit, _maxLimit)));
        }

        void Start()
        {
            // Machines under 15 GB skip the scan, which leaves the candidate list empty and
            // disables the rest of the plugin.
            if (!_hardwareCompatible) return;
            ScanForPreciseCandidate();
        }

        void ScanForPreciseCandidate()
        {
            Logger.LogInfo("🕵\uFE0F Starting Scan (Target: mono.dll)...");
            _candidates.Clear();

            foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
            {
                // The case-insensitive substring test can match several modules, and all of their
                // hits go into one list.
                if (module.ModuleName.ToLower().Contains("mono"))
                {
                    ScanModule(module);
                }
            }

            if (_candidates.Count > 0)
            {
                // Keeps the first candidate with the largest address; on ties the earlier one
                // wins.
                int bestIndex = 0;
                long maxAddr = -1;
                for (int i = 0; i < _candidates.Count; i++) 
                {
                    if (_candidates[i].AddressVal > maxAddr) 
                    {
                        maxAddr = _candidates[i].AddressVal;
                        bestIndex = i;
                    }
                }
                Logger.LogInfo($"🤖 Auto-Selected highest address: 0x{maxAddr:X}");
                // Because _userWantsLocked starts true, selecting a candidate here also takes the
                // first hold.
                SetCandidate(bestIndex);
            }
            else
            {
                Logger.LogError("❌ No candidates found in mono.dll.");
            }
        }

        private void ScanModule(ProcessModule module)
        {
            try
            {
                int size = module.ModuleMemorySize;
                // Only the first 30 MiB of a larger module is copied and searched.
                if (size > 30 * 1024 * 1024) size = 30 * 1024 * 1024;

                byte[] bytes = new byte[size];
                // If the module memory cannot be copied, that module is skipped without logging.
                try { Marshal.Copy(module.BaseAddress, bytes, 0, size); } catch { return; }

                var matches = FindAllOccurrences(bytes, new byte[] { 0xFF, 0x05 });

                foreach (int i in matches)
                {
                    bool isDisableWrapper = false;
                    // A hit counts only if the pair FF 15 sits 6 bytes before it, or the byte E8
                    // sits 5 bytes before it.
                    if (i >= 6 && bytes[i - 6] == 0xFF && bytes[i - 5] == 0x15) isDisableWrapper = true;
                    else if (i >= 5 && bytes[i - 5] == 0xE8) isDisableWrapper = true;

                    if (!isDisableWrapper) continue;
                    // A second filter that requires a matching FF 0D sequence within 256 bytes.
                    if (!IsEnableFunctionNearby(bytes, i)) continue;

                    long baseAddr = module.BaseAddress.ToInt64();
                    int offset = BitConverter.ToInt32(bytes, i + 2);
                    // The 32-bit value after the pair is an offset from the end of a 6-byte
                    // sequence. Example: base 0x10000000, i 0x200, offset 0x1000 gives 0x10001206.
                    long rawMemoryVal = baseAddr + i + 6 + offset;
                    IntPtr targetAddr = new IntPtr(rawMemoryVal);

                    try
                    {
                        int val = Marshal.ReadInt32(targetAddr);
                        // Only addresses currently holding a value from -1 to 999 are kept.
                        if (val < -1 || val >= 1000) continue; 

                        bool exists = false;
                        // Linear duplicate check, so the same address found from several hits is
                        // added once.
                        foreach(var item in _candidates) if (item.Address == targetAddr) exists = true;
                        if (!exists) 
                        {
                            _candidates.Add(new CandidateInfo { 
                                Address = targetAddr, 
                                ModuleName = module.ModuleName,
                                AddressVal = rawMemoryVal
                            });
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private bool IsEnableFunctionNearby(byte[] bytes, int disableOffset)
        {
            int start = Math.Max(0, disableOffset - 0x100);
            // Window of 256 bytes either side, clamped to the buffer; ending at Length-1 keeps
            // bytes[k+1] in range.
            int end = Math.Min(bytes.Length - 1, disableOffset + 0x100);
            for (int k = start; k < end; k++)
            {
                // FF 0D
                if (bytes[k] == 0xFF && bytes[k+1] == 0x0D)
                {
                    // Wrapper check: FF 15 ... or E8 ...
                    if (k >= 6 && bytes[k-6] == 0xFF && bytes[k-5] == 0x15 || k >= 5 && bytes[k-5] == 0xE8)
                        return true;
                }
            }
            return false;
        }

        private List<int> FindAllOccurrences(byte[] data, byte[] pattern)
        {
            var indices = new List<int>();
            // Only the first two pattern bytes are compared, which fits the two-byte patterns used
            // here.
            for (int i = 0; i < data.Length - pattern.Length; i++)
                if (data[i] == pattern[0] && data[i + 1] == pattern[1]) indices.Add(i);
            return indices;
        }

        private void SetCandidate(int index)
        {
            if (_candidates.Count == 0) return;
            // Releases the hold on the previous address first, so switching targets leaves no
            // increment behind.
            if (_currentAddress != IntPtr.Zero) UnlockGC();
            _currentAddress = _candidates[index].Address;
            if (_userWantsLocked) LockGC();
            Logger.LogInfo($"✅ Target Locked: {_candidates[index].ModuleName}");
        }

        private int GetRealLockCount()
        {
            // Reads the live value each call, so changes made elsewhere in the process are seen.
            if (_currentAddress != IntPtr.Zero) return Marshal.ReadInt32(_currentAddress);
            return -1;
        }

        private void ToggleUserMode()
        {
            if (_candidates.Count == 0) return;
            _userWantsLocked = !_userWantsLocked;

            if (_userWantsLocked) 
            {
                LockGC();
                Logger.LogInfo("🔒 Mode Switched: LOCKED (GC Disabled)");
            }
            else 
            {
                UnlockGC();
                Logger.LogInfo("🔓 Mode Switched: ACTIVE (GC Enabled)");

                // Collects immediately so memory held during LOCKED mode is reclaimed without
                // waiting for the next automatic collection.
                GC.Collect(); 
                Logger.LogInfo("🧹 Immediate GC triggered upon activation.");
            }
        }

        void Update()
        {
            // If attaching throws, the flag stays false and the next frame tries again.
            if (!_isInitialized && SuperController.singleton != null)
            {
                try 
                {
                    // Remove first to ensure no duplicate handlers in continuous update loop
                    SuperController.singleton.onAtomRemovedHandlers = (SuperController.OnAtomRemoved)Delegate.Remove(SuperController.singleton.onAtomRemovedHandlers, new SuperController.OnAtomRemoved(OnAtomRemoved));
                    // Remove-then-add leaves exactly one copy of this handler even if it was
                    // already attached.
                    SuperController.singleton.onAtomRemovedHandlers = (SuperController.OnAtomRemoved)Delegate.Combine(SuperController.singleton.onAtomRemovedHandlers, new SuperController.OnAtomRemoved(OnAtomRemoved));
                    _isInitialized = true;
                }
                catch {}
            }

            // Retry Loading Panel Detection if not found (handles late loading)
            if (_loadingSensor == null)
            {
                _retryTimer += Time.deltaTime;
                // While no sensor exists, the panel search runs about once per second instead of
                // every frame.
                if (_retryTimer > 1.0f) 
                {
                    _retryTimer = 0f;
                    AttemptFindLoadingPanel();
                }
            }

            // GC Timer
            if (_gcTriggerTimer > 0)
            {
                // A value of -1 means idle; a new trigger during the countdown restarts it at 0.5
                // s rather than queuing a second collection.
                _gcTriggerTimer -= Time.deltaTime;
                if (_gcTriggerTimer <= 0)
                {
                    TempTriggerGC();
                    _gcTriggerTimer = -1f;
                }
            }

            // Ctrl+G toggles the settings window and Ctrl+F toggles the mode; either Ctrl key
            // works.
            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
            {
                if (Input.GetKeyDown(KeyCode.G)) _showSettingsWindow = !_showSettingsWindow;
                if (Input.GetKeyDown(KeyCode.F)) ToggleUserMode();
            }

            // When disabled, this branch runs every frame before the throttle, releasing one hold
            // per frame until the counter reaches zero.
            bool isSafe = _candidates.Count > 0 && _enabled.Value && _hardwareCompatible && !_emergencyStop;
            if (!isSafe)
            {
                if (_candidates.Count > 0 && GetRealLockCount() > 0) UnlockGC();
                return;
            }

            // Limits the memory check and counter reconciliation to five times a second.
            if (Time.time - _lastCheck < 0.2f) return; 
            _lastCheck = Time.time;

            float currentMem = GetMemGB();
            int realLock = GetRealLockCount();
            if (realLock == -1) return;

            // Example: limit 8 and heap 8.3 means one hold is released and a collection runs.
            // Later checks see 0 and return, so the counter stays at 0 until the heap drops below
            // 8.
            if (currentMem >= _limitGB.Value)
            {
                if (realLock > 0)
                {
                    UnlockGC();
                    GC.Collect(); 
                    Logger.LogWarning($"[Auto] High Memory ({currentMem:F1}GB). Forced GC.");
                }
                return;
            }

            if (_userWantsLocked)
            {
                // Locks only from zero, so Update never stacks more than one hold of its own.
                if (realLock == 0) LockGC();
            }
            else
            {
                if (realLock > 0) UnlockGC();
            }
        }

        // --- Core Actions ---

        private void TempTriggerGC()
        {
            if (_candidates.Count == 0) return;
            
            // 1. Unlock (Decrement counter to allow sweep)
            if (GetRealLockCount() > 0) UnlockGC();
            
            // 2. Collect
            GC.Collect();
        }

        private void LockGC()
        {
            if (_currentAddress == IntPtr.Zero) return;
            int current = Marshal.ReadInt32(_currentAddress);
            // Adds exactly one hold; each call needs a matching UnlockGC to restore the original
            // count.
            Marshal.WriteInt32(_currentAddress, current + 1);
        }

        private void UnlockGC()
        {
            if (_currentAddress == IntPtr.Zero) return;
            
            int current = Marshal.ReadInt32(_currentAddress);
            // Never writes below zero, so extra unlock calls have no effect.
            if (current > 0) Marshal.WriteInt32(_currentAddress, current - 1);
        }

        // --- Detection ---

        private void AttemptFindLoadingPanel()
        {
            // GameObject.Find only returns active objects, so this path finds the panel only while
            // it is showing.
            _loadingPanel = GameObject.Find(LOADING_PANEL_PATH);
            if (_loadingPanel == null)
            {
                var sceneAtoms = GameObject.Find("SceneAtoms");
                if (sceneAtoms != null) 
                {
                    // Transform.Find also reaches inactive children, so this fallback finds the
                    // panel while it is hidden.
                    var t = sceneAtoms.transform.Find("CoreControl/WorldScaleAdjust/WaitHUD/WaitCanvas/Panel");
                    if (t != null) _loadingPanel = t.gameObject;
                }
            }

            if (_loadingPanel != null)
            {
                // Reuses a sensor already on the panel so repeated searches do not stack
                // components.
                _loadingSensor = _loadingPanel.GetComponent<StateSensor>();
                if (_loadingSensor == null) 
                    _loadingSensor = _loadingPanel.AddComponent<StateSensor>();

                _loadingSensor.OnStateChange -= OnLoadingStateChanged; // Prevent double subscription
                // Removing the handler first keeps a single subscription when the same sensor is
                // found again.
                _loadingSensor.OnStateChange += OnLoadingStateChanged;
            }
        }

        private void OnLoadingStateChanged(bool isLoading)
        {
            if (!isLoading && _gcOnSceneLoadEnd.Value)
            {
                // The 0.5 s delay is consumed by the timer in Update before TempTriggerGC runs.
                _gcTriggerTimer = 0.5f;
            }
        }

        private void OnAtomRemoved(Atom atom)
        {
            // Matches only the exact, case-sensitive atom type "Person".
            if (_gcOnPersonRemoved.Value && atom.type == "Person")
            {
                _gcTriggerTimer = 0.5f;
            }
        }

        /// <summary>
        /// Reports the panel's visibility: enabling sends true (loading) and disabling sends false.
        /// The 0.01 s delay lets AttemptFindLoadingPanel subscribe after AddComponent, which fires
        /// OnEnable at once on an active panel.
        /// </summary>
        public class StateSensor : MonoBehaviour
        {
            public Action<bool> OnStateChange;
            void OnEnable() { Invoke(nameof(NotifyEnable), 0.01f); }
            void OnDisable() { Invoke(nameof(NotifyDisable), 0.01f); }
            private void NotifyEnable() { OnStateChange?.Invoke(true); }
            private void NotifyDisable() { OnStateChange?.Invoke(false); }
        }

        // --- UI & Cleanup ---

        private float GetMemGB() => (float)GC.GetTotalMemory(false) / 1024 / 1024 / 1024;

        void OnGUI()
        {
            // Draws nothing when the scan found no candidate, so the settings window cannot be
            // opened either.
            if (_candidates.Count == 0) return;
            if (_showOverlay.Value && _enabled.Value) DrawOverlay();
            // WINDOW_ID identifies this window across frames; the returned rect carries any drag.
            if (_showSettingsWindow) _settingsRect = GUI.Window(WINDOW_ID, _settingsRect, DrawSettingsWindow, "GC Patcher Settings");
        }

        void DrawOverlay()
        {
            GUI.Box(new Rect(10, 10, 260, 90), "Native GC Patcher v2.0");
            
            if (_emergencyStop) 
            {
                GUI.Label(new Rect(20, 35, 240, 20), "<color=orange>⚠\uFE0F PAUSED (High Mem)</color>");
                return;
            }

            // Shows the requested mode, not the live counter value.
            string modeText = _userWantsLocked ? "LOCKED" : "ACTIVE";
            string modeColor = _userWantsLocked ? "green" : "yellow";
            
            GUI.Label(new Rect(20, 35, 240, 20), "Mode: <color=" + modeColor + ">" + modeText + "</color>");
            // The heap figure comes from GC.GetTotalMemory without forcing a collection, e.g.
            // 2147483648 bytes shows as 2.00.
            GUI.Label(new Rect(20, 55, 240, 20), $"Heap: {GetMemGB():F2} / {_limitGB.Value:F1} GB");
            GUI.Label(new Rect(20, 75, 240, 20), "<size=10>Ctrl+F: Toggle | Ctrl+G: Settings</size>");
        }

        void DrawSettingsWindow(int windowID)
        {
            bool newEnabled = GUI.Toggle(new Rect(20, 30, 280, 20), _enabled.Value, " Enable Plugin");
            // Each setting is written back only when the toggle changed, so redrawing does not
            // reassign config entries every GUI pass.
            if (newEnabled != _enabled.Value) _enabled.Value = newEnabled;

            bool newShowOverlay = GUI.Toggle(new Rect(20, 50, 280, 20), _showOverlay.Value, " Show Overlay (Top-Left)");
            if (newShowOverlay != _showOverlay.Value) _showOverlay.Value = newShowOverlay;

            GUI.Label(new Rect(20, 80, 280, 20), "<b>Auto Triggers:</b>");
            
            bool newLoadEnd = GUI.Toggle(new Rect(30, 100, 260, 20), _gcOnSceneLoadEnd.Value, " GC after Scene Load");
            if (newLoadEnd != _gcOnSceneLoadEnd.Value) _gcOnSceneLoadEnd.Value = newLoadEnd;

            bool newPersonRm = GUI.Toggle(new Rect(30, 120, 260, 20), _gcOnPersonRemoved.Value, " GC on Person Removed");
            if (newPersonRm != _gcOnPersonRemoved.Value) _gcOnPersonRemoved.Value = newPersonRm;

            GUI.Label(new Rect(20, 150, 300, 20), $"Heap Limit (Max: {_maxLimit:F1}GB): <b>{_limitGB.Value:F1} GB</b>");
            float newSliderVal = GUI.HorizontalSlider(new Rect(20, 175, 280, 20), _limitGB.Value, _minLimit, _maxLimit);
            // Slider moves of 0.1 GB or less are ignored, and the stored value is rounded to one
            // decimal. Example: 6.2 moved to 6.37 differs by 0.17 and stores 6.4.
            if (Math.Abs(newSliderVal - _limitGB.Value) > 0.1f) _limitGB.Value = (float)Math.Round(newSliderVal, 1);

            float currentMem = GetMemGB();
            GUI.Label(new Rect(20, 225, 280, 20), $"Current Heap: {currentMem:F2} GB");

            string btnText = _userWantsLocked ? "Current: LOCKED (Click to Unlock)" : "Current: ACTIVE (Click to Lock)";
            if (GUI.Button(new Rect(20, 270, 280, 40), btnText))
            {
                ToggleUserMode();
            }

            // Called last so the controls above receive their clicks before the rest of the window
            // acts as a drag handle.
            GUI.DragWindow();
        }

        void OnDestroy()
        {
            // Releases only one hold, matching the single hold that Update or SetCandidate keeps.
            if (_candidates.Count > 0 && GetRealLockCount() > 0) UnlockGC();
            if (SuperController.singleton != null)
            {
                // A new delegate for the same method and target is equal to the attached one, so
                // Delegate.Remove detaches it.
                SuperController.singleton.onAtomRemovedHandlers = (SuperController.OnAtomRemoved)Delegate.Remove(SuperController.singleton.onAtomRemovedHandlers, new SuperController.OnAtomRemoved(OnAtomRemoved));
            }
            if (_loadingSensor != null) _loadingSensor.OnStateChange -= OnLoadingStateChanged;
        }
    }
}

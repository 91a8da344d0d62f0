/*
 * Starts the mod inside BepInEx's IL2CPP host. Load finds the sound folder, indexes it, sizes a
 * clip cache from system memory, wires the store, map, resolver and binder together, registers
 * ResolveByName as Remapper's fallback, installs the hooks and adds a Pump component. If the
 * folder is missing or holds no readable audio, Load stops early and nothing is hooked. Pump then
 * runs each frame on the main thread: it drains the store, resets per-scene state when the active
 * scene changes and sweeps again a few frames later. Pump, Unload and quit all write a text report
 * built from counters kept across these parts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using OGSoundRemaster.Audio;
using OGSoundRemaster.Binding;
using OGSoundRemaster.Mapping;
using OGSoundRemaster.Patches;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OGSoundRemaster
{
    /// <summary>
    /// Guid also names the Harmony instance, so UnpatchSelf in Unload removes the patches made
    /// under that id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("DeadlyDozenReloaded.exe")]
    public sealed class Plugin : BasePlugin
    {
        public const string Guid = "com.jalvarix.ogsoundremaster";
        public const string Name = "OG Sound Remaster";
        public const string Version = "1.0.1";

        /// <summary>
        /// Shared state assigned by Load and read by Hooks, Pump and WriteReport. Much of it stays
        /// null when Load returns early, and the readers below check for null.
        /// </summary>
        internal static Plugin Instance;
        internal static AudioBank Bank;
        internal static ClipStore Store;
        internal static SoundMap Map;
        internal static NameResolver Resolver;
        internal static RoleBinder Binder;
        internal static string BankRoot;
        internal static string ReportPath;

        /// <summary>
        /// Case-insensitive, so clip names that differ only in case are listed once.
        /// </summary>
        internal static readonly HashSet<string> UnmatchedNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a game clip name to the bank file chosen for it, with the confidence. Only the
        /// first match per name is kept.
        /// </summary>
        internal static readonly Dictionary<string, string> MatchedNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private Harmony _harmony;

        public override void Load()
        {
            Instance = this;
            var sw = Stopwatch.StartNew();

            Log.LogInfo("=================================================================");
            Log.LogInfo(" OG Sound Remaster v" + Version + "  -  JalvaRix (MelvaTec)");
            Log.LogInfo(" ungodly madly vastly enhanced original audio for Deadly Dozen Reloaded");
            Log.LogInfo("=================================================================");

            BankRoot = LocateBank();
            if (BankRoot == null)
            {
                Log.LogError("could not find the OGSound folder. Expected it next to OGSoundRemaster.dll,");
                Log.LogError("for example BepInEx/plugins/OGSoundRemaster/OGSound/. Nothing will be replaced.");
                return;
            }

            Log.LogInfo("sound bank: " + BankRoot);

            Bank = new AudioBank();
            // Scan reports problems through the warning callback and returns false when nothing
            // readable was indexed.
            if (!Bank.Scan(BankRoot, m => Log.LogWarning(m)))
            {
                Log.LogError("the OGSound folder contains no readable audio. Nothing will be replaced.");
                return;
            }
            Log.LogInfo("indexed " + Bank.Describe());

            long budget = ComputeMemoryBudget();
            Log.LogInfo("audio memory budget: " + (budget / (1024 * 1024)) + " MB " +
                        "(auto-tuned from " + SafeSystemMemoryMb() + " MB system memory)");

            Store = new ClipStore(Bank, budget, m => Log.LogWarning(m));
            Map = new SoundMap(Bank);
            Resolver = new NameResolver(Bank);

            Binder = new RoleBinder(Bank, Store, Map, m => Log.LogInfo(m), m => Log.LogWarning(m));

            // Set before the hooks are installed, so the first intercepted play can already fall
            // back to name matching.
            Remapper.Fallback = ResolveByName;

            _harmony = new Harmony(Guid);
            Hooks.Apply(_harmony, Binder, Resolver, m => Log.LogWarning(m));
            Log.LogInfo("applied " + Hooks.PatchesApplied + " hooks" +
                        (Hooks.PatchesFailed > 0 ? " (" + Hooks.PatchesFailed + " unavailable)" : ""));

            Store.Prefetch(Map.MenuMusic);
            Store.Prefetch(Map.UiClick);
            Store.Prefetch(Map.Footsteps);
            Store.Prefetch(Map.HitDirt);
            Store.Prefetch(Map.HitFlesh);
            Store.Prefetch(Map.HitMetal);
            Store.Prefetch(Map.HitGlass);

            // The report goes into the parent of the sound folder. GetDirectoryName returns null
            // for a root path, in which case the folder itself is used.
            string reportDir = Path.GetDirectoryName(BankRoot) ?? BankRoot;
            ReportPath = Path.Combine(reportDir, "OGSoundRemaster.report.txt");

            try
            {
                // The injected type must be registered with the IL2CPP runtime before AddComponent
                // can create it. If either step throws, the mod keeps running without the
                // per-frame pump.
                ClassInjector.RegisterTypeInIl2Cpp<Pump>();
                AddComponent<Pump>();
            }
            catch (Exception e)
            {
                Log.LogError("could not install the frame pump: " + e.Message);
                Log.LogError("short sounds will still be replaced, but long sounds may load late.");
            }

            Log.LogInfo("ready in " + sw.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Each shutdown step has its own try, so a failing report write does not prevent the store
        /// shutdown or the unpatching.
        /// </summary>
        public override bool Unload()
        {
            try { WriteReport(); } catch { }
            try { Store?.Shutdown(); } catch { }
            try { _harmony?.UnpatchSelf(); } catch { }
            return true;
        }

        /// <summary>
        /// Candidates are the DLL folder's OGSound, then DLL folder/OGSoundRemaster/OGSound, then
        /// the same two under the BepInEx plugin folder in reverse order. The first one that exists
        /// wins. Only if none exists is the whole plugin tree searched for any folder named
        /// OGSound, taking the first entry the file system returns. Returns null if nothing is
        /// found.
        /// </summary>
        private string LocateBank()
        {
            var candidates = new List<string>();

            try
            {
                string asm = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(asm))
                {
                    string dir = Path.GetDirectoryName(asm);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        candidates.Add(Path.Combine(dir, "OGSound"));
                        candidates.Add(Path.Combine(dir, "OGSoundRemaster", "OGSound"));
                    }
                }
            }
            catch { }

            try
            {
                string pluginRoot = BepInEx.Paths.PluginPath;
                if (!string.IsNullOrEmpty(pluginRoot))
                {
                    candidates.Add(Path.Combine(pluginRoot, "OGSoundRemaster", "OGSound"));
                    candidates.Add(Path.Combine(pluginRoot, "OGSound"));
                }
            }
            catch { }

            foreach (var c in candidates)
            {
                try { if (Directory.Exists(c)) return c; } catch { }
            }

            try
            {
                string pluginRoot = BepInEx.Paths.PluginPath;
                if (!string.IsNullOrEmpty(pluginRoot) && Directory.Exists(pluginRoot))
                {
                    var found = Directory.GetDirectories(pluginRoot, "OGSound",
                        SearchOption.AllDirectories);
                    if (found.Length > 0)
                        return found[0];
                }
            }
            catch { }

            return null;
        }

        private static int SafeSystemMemoryMb()
        {
            // Falls back to 8192 MB if the Unity call throws.
            try { return SystemInfo.systemMemorySize; } catch { return 8192; }
        }

        /// <summary>
        /// The budget is 6% of system memory in whole MB, clamped to 96..384 MB and returned in
        /// bytes. For example, 4096 MB gives 245; 8192 MB gives 491, clamped to 384; 1024 MB gives
        /// 61, raised to 96. The cap applies from 6400 MB upward.
        /// </summary>
        private static long ComputeMemoryBudget()
        {
            long mb = SafeSystemMemoryMb() * 6L / 100L;
            if (mb < 96) mb = 96;
            if (mb > 384) mb = 384;
            return mb * 1024L * 1024L;
        }

        /// <summary>
        /// Installed as Remapper.Fallback, it maps a clip to a bank file by the clip's name. A clip
        /// is returned only if the store can supply it immediately. Otherwise a load is requested
        /// and null is returned, so this play keeps the original. The request callback hands the
        /// original and the loaded clip to Remapper.Pin.
        /// </summary>
        private static AudioClip ResolveByName(AudioClip original)
        {
            if (original == null || Resolver == null || Store == null) return null;

            string name;
            // An exception while reading the name counts as no match.
            try { name = original.name; } catch { return null; }
            if (string.IsNullOrEmpty(name)) return null;

            float confidence;
            BankFile match = Resolver.Resolve(name, out confidence);
            if (match == null)
            {
                // These locks pair with WriteReport, which copies the same collections under the
                // same locks.
                lock (UnmatchedNames) UnmatchedNames.Add(name);
                return null;
            }

            // Only the first resolution of a name is recorded. The confidence is formatted with
            // two decimals and a dot in any locale, for example 0.9 becomes "0.90".
            lock (MatchedNames)
                if (!MatchedNames.ContainsKey(name))
                    MatchedNames[name] = match.RelPath + "  (confidence " +
                        confidence.ToString("F2", CultureInfo.InvariantCulture) + ")";

            AudioClip clip = Store.GetImmediate(match);
            if (clip == null)
                Store.Request(match, c => Remapper.Pin(original, c));

            return clip;
        }

        internal static void WriteReport()
        {
            // Does nothing until Load has set ReportPath and Bank. The whole text is built in
            // memory and written in one call that overwrites the previous file, and a write
            // failure is swallowed.
            if (string.IsNullOrEmpty(ReportPath) || Bank == null) return;

            var sb = new StringBuilder(8192);
            sb.AppendLine("OG Sound Remaster " + Version + " - runtime report");
            sb.AppendLine("JalvaRix (MelvaTec)");
            sb.AppendLine("generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine("This file is diagnostics only. Deleting it changes nothing; it is rewritten");
            sb.AppendLine("while the game runs so you can see exactly what was replaced and what was not.");
            sb.AppendLine();

            sb.AppendLine("--- sound bank ---");
            sb.AppendLine("root            : " + BankRoot);
            sb.AppendLine("indexed         : " + Bank.Describe());
            sb.AppendLine();

            if (Store != null)
            {
                sb.AppendLine("--- memory ---");
                sb.AppendLine("resident clips  : " + Store.LiveClips);
                // Byte counts are shown in whole MB by integer division, so 1.9 MB shows as 1.
                sb.AppendLine("resident bytes  : " + (Store.ResidentBytes / (1024 * 1024)) + " MB of " +
                              (Store.BudgetBytes / (1024 * 1024)) + " MB budget");
                sb.AppendLine("evictions       : " + Store.Evictions);
                sb.AppendLine("inline decodes  : " + Store.SyncDecodes);
                sb.AppendLine("decode failures : " + Store.DecodeFailures);
                sb.AppendLine("deferred to main: " + Store.CrossThreadDeferrals +
                              " (callbacks moved off decode threads)");
                sb.AppendLine();
            }

            sb.AppendLine("--- interception ---");
            sb.AppendLine("hooks applied   : " + Hooks.PatchesApplied);
            sb.AppendLine("hooks failed    : " + Hooks.PatchesFailed);
            for (int i = 0; i < Hooks.FailedPatches.Count; i++)
                sb.AppendLine("   ! " + Hooks.FailedPatches[i]);
            sb.AppendLine("remap lookups   : " + Remapper.Lookups);
            sb.AppendLine("remap hits      : " + Remapper.Hits);
            sb.AppendLine("remap misses    : " + Remapper.Misses);
            sb.AppendLine();

            if (Binder != null)
            {
                sb.AppendLine("--- role binding ---");
                sb.AppendLine("fields bound    : " + Binder.BoundFields);
                sb.AppendLine("clip sets bound : " + Binder.BoundArrays);
                sb.AppendLine("sweep swaps     : " + Binder.SweepReplacements);
                sb.AppendLine("loose players   : " + Binder.DeferredResolved + " name-matched, " +
                              Binder.DeferredSkipped + " already owned or unmatched");
                sb.AppendLine();
            }

            lock (MatchedNames)
            {
                sb.AppendLine("--- matched by name (" + MatchedNames.Count + ") ---");
                // Keys are copied and sorted case-insensitively, so the listing keeps the same
                // order between writes.
                var keys = new List<string>(MatchedNames.Keys);
                keys.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (var k in keys)
                    sb.AppendLine("   " + k + "  ->  " + MatchedNames[k]);
                sb.AppendLine();
            }

            lock (UnmatchedNames)
            {
                sb.AppendLine("--- left untouched (" + UnmatchedNames.Count + ") ---");
                sb.AppendLine("These remake clips had no confident original-game counterpart and were");
                sb.AppendLine("deliberately left as the remake shipped them.");
                var keys = new List<string>(UnmatchedNames);
                keys.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (var k in keys)
                    sb.AppendLine("   " + k);
            }

            try { File.WriteAllText(ReportPath, sb.ToString()); } catch { }
        }
    }

    /// <summary>
    /// Main-thread tick. Drains loads that finished on decode threads, notices
    /// scene changes, and runs the settle sweep once after each new scene.
    /// </summary>
    public sealed class Pump : MonoBehaviour
    {
        private string _lastScene;
        private int _frame;
        private float _reportTimer;
        /// <summary>
        /// A value of -1 means no sweep is pending; a positive value counts frames down to the next
        /// sweep.
        /// </summary>
        private int _sweepCountdown = -1;

        /// <summary>
        /// IL2CPP-injected components need this pointer constructor so the runtime can wrap the
        /// native object.
        /// </summary>
        public Pump(IntPtr ptr) : base(ptr) { }

        public void Update()
        {
            // Runs first each frame, so the store's queued main-thread work is handled before the
            // scene check and the binder's drain.
            try { Plugin.Store?.PumpMainThread(); } catch { }

            _frame++;
            // Masking with 15 checks the scene only on every 16th frame.
            if ((_frame & 15) == 0)
            {
                string scene = null;
                try { scene = SceneManager.GetActiveScene().name; } catch { }
                // _lastScene starts null, so the first scene seen gets the same reset and sweep as
                // any later change.
                if (scene != null && scene != _lastScene)
                {
                    _lastScene = scene;
                    Remapper.Forget();
                    try { Plugin.Store?.ClearSceneBindings(); } catch { }
                    try { Plugin.Binder?.ClearClaims(); } catch { }
                    // Trace: the value is set to 3 and drops to 2 in this same Update, to 1 on the
                    // next frame, and to 0 on the one after, when the sweep runs. Another scene
                    // change before then restarts the count at 3.
                    _sweepCountdown = 3;
                }
            }

            if (_sweepCountdown > 0)
            {
                _sweepCountdown--;
                if (_sweepCountdown == 0)
                {
                    try
                    {
                        Plugin.Binder?.SweepScene(Plugin.Resolver);
                        Plugin.Binder?.BindVehicleSounds();
                    }
                    catch { }
                    _sweepCountdown = -1;
                }
            }

            // The current frame count is passed so the binder can compare it with the frame
            // numbers that the Awake hooks stored with each queued player.
            try { Plugin.Binder?.DrainDeferred(Time.frameCount, Plugin.Resolver); } catch { }

            // Unscaled time keeps the 30-second report interval running even while the game's time
            // scale is 0.
            _reportTimer += Time.unscaledDeltaTime;
            if (_reportTimer >= 30f)
            {
                _reportTimer = 0f;
                try { Plugin.WriteReport(); } catch { }
            }
        }

        /// <summary>
        /// On quit a final report is written and the store is shut down as in Unload, but the
        /// patches are left in place.
        /// </summary>
        public void OnApplicationQuit()
        {
            try { Plugin.WriteReport(); } catch { }
            try { Plugin.Store?.Shutdown(); } catch { }
        }
    }
}

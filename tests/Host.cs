/*
 * Builds one test's world and tears it down: a fresh temporary plugins folder holding generated
 * WAV files, the plug-in loaded against it, and helpers that make game objects, run engine frames
 * and read back what an AudioSource sounded. A test writes the bank, calls Load, then drives
 * frames. Dispose unloads the plug-in before it destroys every live Unity object and deletes the
 * folder, so the engine's shared static object list starts empty for the next test. Those shared
 * statics are also why parallel test runs are turned off.
 */
using BepInEx;
using Il2CppInterop.Runtime;
using OGSoundRemaster;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OGSoundRemaster.Tests;

/// <summary>
/// Plays the host for one test: a temporary plugins folder with a bank of WAV files, the loader's
/// Load and Unload, the engine's frames and the game's objects.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// A new GUID for each host, so no two tests share a bank or a report.
    /// </summary>
    public readonly string PluginsDir = Path.Combine(Path.GetTempPath(), "ogsr-" + Guid.NewGuid().ToString("N"));
    public string BankDir => Path.Combine(PluginsDir, "OGSoundRemaster", "OGSound");
    public Plugin Plugin;

    public Host(params string[] bankFiles)
    {
        Directory.CreateDirectory(PluginsDir);
        foreach (var f in bankFiles) Write(f);
    }

    /// <summary>Writes "name" (0.1 s) or "name:seconds" as 16-bit mono 8 kHz under OGSound/.</summary>
    public void Write(string spec, byte[] bytes = null)
    {
        // "ambience/wind_light:3" gives BankDir/ambience/wind_light.wav with (int)(3 * 8000) * 2 =
        // 48000 bytes of silence; bytes that are passed in are written as they are, as with the
        // 100 zero bytes of an unreadable file.
        var parts = spec.Split(':');
        float seconds = parts.Length > 1 ? float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 0.1f;
        string path = Path.Combine(BankDir, parts[0] + ".wav");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes ?? Wav(1, 16, new byte[(int)(seconds * 8000) * 2]));
    }

    public void Load()
    {
        // Set before the plug-in is made, so the folders it uses, the report's among them, lie
        // under this host's temp folder.
        Paths.PluginPath = PluginsDir;
        Plugin = new Plugin();
        Plugin.Load();
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.RunFrame(1f / 60f);
    }

    /// <summary>Runs frames until the condition holds, for at most five seconds.</summary>
    public static bool FramesUntil(Func<bool> condition)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The condition is checked before every frame, so it may already hold with no frame run;
        // the limit is wall-clock time, and the 1 ms sleep leaves room for background work.
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > 5000) return false;
            Engine.RunFrame(1f / 60f);
            Thread.Sleep(1);
        }
        return true;
    }

    public static AudioClip Clip(string name) { return AudioClip.Create(name, 800, 1, 8000, false); }

    public static AudioSource Source(string clipName, bool loop = false, Transform parent = null)
    {
        var source = new GameObject(clipName).AddComponent<AudioSource>();
        source.clip = Clip(clipName);
        source.loop = loop;
        if (parent != null) source.transform.parent = parent;
        return source;
    }

    /// <summary>A component woken once its fields are set, as a scene's objects are.</summary>
    public static T Spawn<T>(string name, Action<T> setFields = null) where T : Component
    {
        var go = new GameObject(name);
        // Made inactive first, so AddComponent does not wake the component; SetActive(true) then
        // runs Awake with the fields already set.
        go.SetActive(false);
        var component = go.AddComponent<T>();
        setFields?.Invoke(component);
        go.SetActive(true);
        return component;
    }

    public static string Heard(AudioSource source) { return source.Sounded[^1].Clip.name; }

    public static string[] Names(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<AudioClip> clips)
    {
        return clips == null ? null : Enumerable.Range(0, clips.Length).Select(i => clips[i].name).ToArray();
    }

    public static byte[] Wav(int tag, int bits, byte[] data, int channels = 1, int rate = 8000, int junk = 0, int subTag = 0)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        if (junk > 0) { w.Write("junk"u8); w.Write(junk); w.Write(new byte[junk]); }
        w.Write("fmt "u8); w.Write(subTag != 0 ? 40 : 16);
        w.Write((short)tag); w.Write((short)channels); w.Write(rate);
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        if (subTag != 0) { w.Write((short)22); w.Write((short)bits); w.Write(0); w.Write((short)subTag); w.Write(new byte[14]); }
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        return ms.ToArray();
    }

    public void Dispose()
    {
        Plugin?.Unload();
        var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<UnityEngine.Object>());
        for (int i = 0; i < all.Length; i++) UnityEngine.Object.Destroy(all[i]);
        try { Directory.Delete(PluginsDir, true); } catch { }
    }
}

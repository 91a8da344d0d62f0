using System.Collections.Generic;
using UnityEngine;

namespace OGSoundRemaster.Audio;

/// <summary>
/// Every <see cref="AudioClip"/> this mod has materialised, keyed by the native object
/// pointer. Membership answers "did we make this, or is this the game's own content?"
/// without touching the <c>name</c> property, which would intern and decode a fresh
/// managed string on every query.
///
/// The pointer is ground truth rather than identity: it does not change for the life
/// of the object, so wrapper instances minted later compare equal to the one we
/// stored. Reference equality on the Il2Cpp proxies does NOT guarantee that.
/// </summary>
public static class ClipRegistry
{
    private static readonly Dictionary<nint, Info> _ours = new Dictionary<nint, Info>(512);
    private static readonly object _lock = new object();

    private struct Info
    {
        public float Length;
        /// <summary>
        /// NegativeInfinity marks a clip that has never played.
        /// </summary>
        public float LastPlay;
    }

    public static void Register(AudioClip clip)
    {
        if (clip == null) return;
        nint ptr = clip.Pointer;
        if (ptr == System.IntPtr.Zero) return;

        float len;
        // If the length cannot be read it is stored as 0, which leaves an audible window of just
        // two seconds.
        try { len = clip.length; } catch { len = 0f; }

        lock (_lock)
        {
            // Registering the same pointer again resets its play time.
            _ours[ptr] = new Info { Length = len, LastPlay = float.NegativeInfinity };
        }
    }

    public static void Unregister(AudioClip clip)
    {
        if (clip == null) return;
        nint ptr = clip.Pointer;
        if (ptr == System.IntPtr.Zero) return;
        lock (_lock) { _ours.Remove(ptr); }
    }

    public static bool IsOurs(nint clipPtr)
    {
        if (clipPtr == System.IntPtr.Zero) return false;
        lock (_lock) { return _ours.ContainsKey(clipPtr); }
    }

    /// <summary>
    /// Records that a clip of ours started playing now. Clips the registry does not
    /// hold are ignored.
    /// </summary>
    public static void NotePlayed(AudioClip clip)
    {
        if (clip == null) return;
        nint ptr = clip.Pointer;
        if (ptr == System.IntPtr.Zero) return;

        lock (_lock)
        {
            if (!_ours.TryGetValue(ptr, out var inf)) return;
            // Info is a struct, so the changed copy must be written back.
            inf.LastPlay = Now();
            _ours[ptr] = inf;
        }
    }

    /// <summary>
    /// Is someone still using this clip? True for the clip's full length plus two
    /// seconds after its last recorded play, even once the playing instance has
    /// stopped, so a clip that was just handed out is not destroyed under it.
    /// </summary>
    public static bool IsAudible(AudioClip clip)
    {
        if (clip == null) return false;
        nint ptr = clip.Pointer;
        if (ptr == System.IntPtr.Zero) return false;

        lock (_lock)
        {
            if (!_ours.TryGetValue(ptr, out var inf)) return false;
            if (float.IsNegativeInfinity(inf.LastPlay)) return false;
            // A 4 s clip last played at t=10 counts as audible while now is below 16.
            return Now() - inf.LastPlay < inf.Length + 2f;
        }
    }

    private static float Now()
    {
        // Uses the same formula as ClipStore.NowSeconds, so times from both compare in matching
        // seconds.
        return (float)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
    }
}

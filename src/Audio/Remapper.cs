using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace OGSoundRemaster.Audio;

/// <summary>
/// Remembers, per original clip, which replacement was chosen for it, keyed by the
/// original's native pointer, along with originals known to have no replacement.
/// </summary>
public static class Remapper
{
    /// <summary>Outcomes BY ORIGINAL. See <see cref="Pin"/>.</summary>
    private static readonly Dictionary<nint, AudioClip> _memo = new Dictionary<nint, AudioClip>(1024);

    /// <summary>Originals already established to have no replacement, so a clip we don't carry costs one lookup rather than a full resolution chain per play.</summary>
    private static readonly HashSet<nint> _noMatch = new HashSet<nint>();
    private static readonly object _lock = new object();

    /// <summary>
    /// What to answer when this registry has nothing to offer: given the clip a hook is
    /// selecting, return a replacement it owns or null. An unrelated registry's memo is
    /// not enough here, because the fallback's answer is derived from the ORIGINAL's
    /// handle every time and so must be pinned under it.
    /// </summary>
    public static Func<AudioClip, AudioClip> Fallback;

    public static bool Enabled = true;

    /// <summary>
    /// Counted by <see cref="Resolve"/> with Interlocked, outside the lock; the report reads them.
    /// </summary>
    public static long Hits, Misses, Lookups;

    /// <summary>
    /// The replacement for a clip of the game's, or null to play it as it is. Our own clips are
    /// never remapped. A remembered replacement is answered while the store still holds it; an
    /// original already known to have none costs one lookup; otherwise <see cref="Fallback"/> is
    /// asked, outside the lock, and its answer pinned or the original recorded as having none.
    /// </summary>
    public static AudioClip Resolve(AudioClip original)
    {
        if (!Enabled || original == null) return null;
        nint op = original.Pointer;
        if (op == IntPtr.Zero || ClipRegistry.IsOurs(op)) return null;
        Interlocked.Increment(ref Lookups);

        lock (_lock)
        {
            if (_memo.TryGetValue(op, out var pinned))
            {
                if (ClipRegistry.IsOurs(pinned.Pointer)) { Interlocked.Increment(ref Hits); return pinned; }
                _memo.Remove(op);
            }
            else if (_noMatch.Contains(op)) { Interlocked.Increment(ref Misses); return null; }
        }

        AudioClip replacement = Fallback?.Invoke(original);
        if (replacement != null)
        {
            Pin(original, replacement);
            Interlocked.Increment(ref Hits);
            return replacement;
        }
        lock (_lock) _noMatch.Add(op);
        Interlocked.Increment(ref Misses);
        return null;
    }

    /// <summary>
    /// Pins a replacement NOW, overwriting whatever is recorded for the original.
    ///
    /// It MUST overwrite, not merely fill a vacancy: an earlier answer may have come
    /// from a registry that was still being rebuilt and so named an outdated clip.
    /// Were pinning allowed to bail "because a memo already exists for this original",
    /// that stale clip would win and then stay pinned for every later play.
    /// <c>noMatch</c> is cleared in the same critical section so the earlier verdict
    /// cannot survive the answer.
    /// </summary>
    public static void Pin(AudioClip original, AudioClip replacement)
    {
        // A null original, or one with a zero pointer, is silently not pinned.
        if (original == null || replacement == null) return;
        nint op = original.Pointer;
        if (op == IntPtr.Zero) return;
        lock (_lock)
        {
            // The verdict is cleared and the memo written under one lock, so no reader sees both
            // for the same original.
            _noMatch.Remove(op);
            _memo[op] = replacement;
        }
    }

    /// <summary>
    /// Drops the remembered replacements. MUST be called on every bank rebuild: the
    /// replacements are owned by the store being torn down, and answering with one after
    /// that would hand out a clip that is already destroyed.
    /// </summary>
    public static void Forget()
    {
        // Both sets are cleared together, so a "no match" verdict cannot outlive the memos it was
        // made alongside.
        lock (_lock) { _memo.Clear(); _noMatch.Clear(); }
    }
}

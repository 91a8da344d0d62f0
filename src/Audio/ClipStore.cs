using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace OGSoundRemaster.Audio;

/// <summary>
/// Decoded PCM waiting to become a native clip. Held briefly — the bytes are
/// transferred into Unity as float[] and then discarded, so between decode and
/// materialisation the only cost is transient.
/// </summary>
public sealed class PcmData
{
    public float[] Samples;
    public int Frames;
    public int Channels;
    public int SampleRate;

    /// <summary>
    /// For 48000 stereo frames: 48000 × 2 × 4 = 384000 bytes.
    /// </summary>
    public long ByteSize { get { return (long)Frames * Channels * 4L; } }
    /// <summary>
    /// Returns zero when SampleRate is 0 instead of dividing by it.
    /// </summary>
    public float Duration { get { return SampleRate > 0 ? (float)Frames / SampleRate : 0f; } }
}

/// <summary>
/// Lazily-decoded, budget-bounded store of replacement clips for one bank.
///
/// **Why lazy.** Materialising every clip up front would hold the whole decoded bank in
/// memory. Callers must also be able to ask for a clip that isn't resident yet without
/// stalling — so the contract is "play original now, swap when ready" rather than
/// "block until ready".
///
/// **States.** A slot moves Cold → Queued → Decoding → Decoded → Live, then back
/// to Cold on eviction. Transitions are published with <see cref="Volatile"/> so a
/// thread reading slot state never sees a stale value.
///
/// **Threading.** Decode workers own disk + CPU and never touch Unity. The main thread
/// owns every clip creation and every destruction.
/// </summary>
public sealed partial class ClipStore
{
    /// <summary>
    /// Failed is terminal here. Only Cold slots can be enqueued and eviction only takes Live ones,
    /// so a failed file stays failed for the life of the store.
    /// </summary>
    private enum State { Cold, Queued, Decoding, Decoded, Live, Failed }

    private sealed class Slot
    {
        public BankFile File;
        /// <summary>
        /// Held as int rather than State so that Interlocked and Volatile can operate on it.
        /// </summary>
        public int State;
        public AudioClip Clip;       // valid only when Live
        public PcmData Pcm;          // valid only when Decoded
        public float LastUse;
        /// <summary>
        /// Raised by AddBinding and only ever reset wholesale by ClearSceneBindings.
        /// </summary>
        public int Bindings;          // native consumers referencing this clip
        public bool Pinned;           // never evicted — short enough to keep resident
        public List<Action<AudioClip>> Waiters; // continuations parked on the in-flight decode
    }

    private readonly AudioBank _bank;
    private readonly Slot[] _slots;
    /// <summary>
    /// A FIFO queue. Take blocks a worker until work arrives or adding is completed.
    /// </summary>
    private readonly BlockingCollection<Slot> _decodeQueue = new BlockingCollection<Slot>(new ConcurrentQueue<Slot>());
    private readonly ConcurrentQueue<Slot> _createQueue = new ConcurrentQueue<Slot>();
    private readonly ConcurrentQueue<Action> _mainQueue = new ConcurrentQueue<Action>();
    private readonly List<Thread> _workers = new List<Thread>();
    private readonly List<Slot> _evictScratch = new List<Slot>(64);
    private readonly Action<string> _warn;
    private volatile bool _shutdown;
    private readonly int _mainThreadId;

    private long _residentBytes;
    private readonly long _budgetBytes;

    private int _decodeFailures;
    private int _crossThreadDeferrals;

    /// <summary>Short, speech-scale clips are cheap enough to decode inline on an actual-hit.</summary>
    private const float SyncDecodeMaxSeconds = 2.5f;

    /// <summary>Clips no longer than this are never evicted.</summary>
    private const float PinMaxSeconds = 3.5f;

    /// <summary>Idle time before an LRU-evictable clip becomes a candidate.</summary>
    private const float EvictIdleSeconds = 25f;

    /// <summary>
    /// Per-frame budget for materialising decoded clips, so creation is metered to avoid
    /// main-thread hitching.
    /// </summary>
    private const double CreateBudgetMs = 2.0;

    /// <summary>
    /// Deferred work drained from worker threads. Kept smaller than the clip-create budget:
    /// running the queue to <i>empty</i> every frame would show up as frame-time stutter.
    /// Leftover callbacks simply run next frame.
    /// </summary>
    private const double MainQueueBudgetMs = 1.0;

    public int LiveClips { get; private set; }
    public int DecodeFailures { get; private set; }
    public long ResidentBytes { get { return Interlocked.Read(ref _residentBytes); } }
    public long BudgetBytes { get { return _budgetBytes; } }
    public int Evictions { get; private set; }
    public int SyncDecodes { get; private set; }
    public int CrossThreadDeferrals { get { return Volatile.Read(ref _crossThreadDeferrals); } }

    public ClipStore(AudioBank bank, long budgetBytes, Action<string> warn)
    {
        _bank = bank;
        _warn = warn;
        _budgetBytes = budgetBytes;
        // The thread that runs the constructor becomes the main thread for OnMainThread, so the
        // store must be built there.
        _mainThreadId = Environment.CurrentManagedThreadId;

        // Slots line up with bank.Files through BankFile.Id. A BankFile from another bank would
        // address the wrong slot.
        _slots = new Slot[bank.Files.Count];
        for (int i = 0; i < _slots.Length; i++)
        {
            var f = bank.Files[i];
            _slots[i] = new Slot
            {
                File = f,
                State = (int)State.Cold,
                Pinned = f.Duration <= PinMaxSeconds,
            };
        }

        // One fewer than the core count, kept between 1 and 3: 8 cores give 3 workers, while 2
        // cores or 1 give 1.
        int workers = Math.Max(1, Math.Min(3, Environment.ProcessorCount - 1));
        for (int i = 0; i < workers; i++)
        {
            var t = new Thread(WorkerLoop) { IsBackground = true, Name = "OGSR-Decode-" + i, Priority = ThreadPriority.BelowNormal };
            t.Start();
            _workers.Add(t);
        }
    }

    public void Shutdown()
    {
        _shutdown = true;
        // After CompleteAdding, Add throws and Take throws once the queue is empty. Workers also
        // stop at their next loop check through _shutdown.
        try { _decodeQueue.CompleteAdding(); } catch { }
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the next controlled main-thread slice.
    ///
    /// Unity and Il2Cpp calls must not originate from worker threads, or the engine
    /// intermittently fails in ways that look like random corruption.
    /// </summary>
    public void RunOnMain(Action action)
    {
        if (action == null) return;
        // On the main thread the action runs synchronously, so a Request callback may run before
        // Request returns.
        if (OnMainThread)
        {
            SafeInvoke(action);
            return;
        }
        Interlocked.Increment(ref _crossThreadDeferrals);
        _mainQueue.Enqueue(action);
    }

    private void SafeInvoke(Action action)
    {
        try { action(); }
        catch (Exception ex) { _warn?.Invoke("deferred action threw: " + ex.Message); }
    }

    public bool OnMainThread { get { return Environment.CurrentManagedThreadId == _mainThreadId; } }

    /// <summary>
    /// The clip if it is already resident. Never blocks; kicks an async decode when cold.
    /// Safe to call from the engine thread.
    /// </summary>
    public AudioClip GetImmediate(BankFile file)
    {
        if (file == null) return null;
        var s = _slots[file.Id];
        // Any lookup refreshes LastUse, which restarts the 25 s idle count before eviction.
        s.LastUse = NowSeconds();
        int st = Volatile.Read(ref s.State);
        // Read under the slot lock, which eviction also takes, so a clip seen Live here is not
        // destroyed by an eviction running on the main thread meanwhile.
        if (st == (int)State.Live) lock (s) { if (Volatile.Read(ref s.State) == (int)State.Live) return s.Clip; }
        if (st == (int)State.Failed) return null;

        // Non-main callers can never materialise; make sure a decode is in flight and
        // let them fall back to the original this time around.
        if (!OnMainThread)
        {
            // Enqueue only acts on Cold slots, so a slot already queued or decoding is left alone.
            Enqueue(s);
            return null;
        }

        if (st == (int)State.Decoded)
        {
            // The slot's entry in the create queue is skipped later, because by then it is Live.
            MaterialiseNow(s);
            return s.Clip;
        }

        if (file.Duration <= SyncDecodeMaxSeconds)
        {
            // Exchanges from the observed Cold or Queued state. Taking a Queued slot makes the
            // worker's own Queued→Decoding exchange fail, so the worker skips that slot; a slot a
            // worker is already decoding is left to it.
            if (st != (int)State.Decoding && Interlocked.CompareExchange(ref s.State, (int)State.Decoding, st) == st)
            {
                if (DecodeInto(s))
                {
                    MaterialiseNow(s);
                    SyncDecodes++;
                    return s.Clip;
                }
            }
            // Reached when a worker is decoding, another thread changed the state first or the
            // decode failed; the original plays this time.
            return null;
        }

        Enqueue(s);
        return null;
    }

    /// <summary>
    /// Asks for a clip without ever making the caller wait. <paramref name="onReady"/>
    /// runs on the main thread once the clip is live (or immediately with null if it
    /// cannot be made, so the original keeps playing).
    /// </summary>
    public void Request(BankFile file, Action<AudioClip> onReady)
    {
        if (file == null)
        {
            if (onReady != null) RunOnMain(() => onReady(null));
            return;
        }

        var s = _slots[file.Id];
        s.LastUse = NowSeconds();

        int st = Volatile.Read(ref s.State);
        if (st == (int)State.Live)
        {
            // The clip is copied into a local, so the callback gets the clip seen now rather than
            // whatever s.Clip holds when it runs.
            if (onReady != null) { var c = s.Clip; RunOnMain(() => onReady(c)); }
            return;
        }
        if (st == (int)State.Failed)
        {
            if (onReady != null) RunOnMain(() => onReady(null));
            return;
        }

        // Park the continuation against the in-flight decode. Without this an early caller
        // receives null for a clip it merely raced against, and nobody gets a second chance.
        if (onReady != null)
        {
            bool done = false;
            AudioClip clip = null;
            lock (s)
            {
                // Rechecked under the slot lock, which FlushWaiters also takes. Since Live and
                // Failed are written before the flush, a continuation is either parked before the
                // flush or sees Live (its clip) or Failed (null) here.
                st = Volatile.Read(ref s.State);
                if (st == (int)State.Live) { done = true; clip = s.Clip; }
                else if (st == (int)State.Failed) done = true;
                else (s.Waiters ?? (s.Waiters = new List<Action<AudioClip>>(2))).Add(onReady);
            }
            if (done) { RunOnMain(() => onReady(clip)); return; }
        }

        // Does nothing unless the slot is Cold.
        Enqueue(s);
    }

    /// <summary>
    /// Queues cold slots for the given files without waiting for them.
    /// </summary>
    public void Prefetch(IList<BankFile> files)
    {
        if (files == null) return;
        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            if (f == null) continue;
            var s = _slots[f.Id];
            if (Volatile.Read(ref s.State) == (int)State.Cold) Enqueue(s);
        }
    }

    private void Enqueue(Slot s)
    {
        // Only Cold→Queued is allowed, so repeated requests queue a slot once.
        if (Interlocked.CompareExchange(ref s.State, (int)State.Queued, (int)State.Cold) != (int)State.Cold) return;
        try { _decodeQueue.Add(s); }
        catch
        {
            // Add throws after Shutdown. Going back to Cold keeps the slot from sticking in
            // Queued.
            Interlocked.Exchange(ref s.State, (int)State.Cold);
        }
    }

    public void AddBinding(BankFile f) { if (f != null) Interlocked.Increment(ref _slots[f.Id].Bindings); }
    public void ClearSceneBindings() { for (int i = 0; i < _slots.Length; i++) Volatile.Write(ref _slots[i].Bindings, 0); }

    // ------------------------------------------------------------------ workers

    private void WorkerLoop()
    {
        // One scratch buffer per worker, grown on demand and reused across files so
        // steady-state decode allocates nothing managed beyond the float[] result.
        byte[] scratch = new byte[1 << 20];

        while (!_shutdown)
        {
            Slot s;
            try { s = _decodeQueue.Take(); }
            catch { break; }
            if (s == null) continue;

            // Skips slots whose state moved on after queuing, such as one taken by the synchronous
            // path.
            if (Interlocked.CompareExchange(ref s.State, (int)State.Decoding, (int)State.Queued) != (int)State.Queued)
                continue;
            DecodeInto(s, ref scratch);
        }
    }

    /// <summary>
    /// The synchronous path gets a new buffer on each call, sized to the file and at least 64 KiB.
    /// </summary>
    private bool DecodeInto(Slot s) { byte[] scratch = null; return DecodeInto(s, ref scratch); }

    private bool DecodeInto(Slot s, ref byte[] scratch)
    {
        try
        {
            var f = s.File;
            int size = (int)f.FileBytes;
            if (scratch == null || scratch.Length < size) scratch = new byte[Math.Max(size, 1 << 16)];

            using (var fs = new FileStream(f.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            {
                int read = 0;
                while (read < size)
                {
                    int r = fs.Read(scratch, read, size - read);
                    if (r <= 0) break;
                    read += r;
                }
                // If the file reads back shorter than indexed, only the bytes actually read are
                // decoded.
                size = read;
            }

            PcmData pcm;
            string why;
            if (!WavDecoder.TryDecode(scratch, size, out pcm, out why))
            {
                _warn?.Invoke("decode failed for " + f.RelPath + ": " + why);
                Fail(s);
                return false;
            }

            // Pcm is written before Decoded is published, so a thread that reads Decoded through
            // Volatile.Read also sees the samples.
            s.Pcm = pcm;
            Volatile.Write(ref s.State, (int)State.Decoded);
            // Materialisation is left to the main thread through the create queue.
            _createQueue.Enqueue(s);
            return true;
        }
        catch (Exception ex)
        {
            _warn?.Invoke("decode exception for " + s.File.RelPath + ": " + ex.Message);
            Fail(s);
            return false;
        }
    }

    private void Fail(Slot s)
    {
        s.Pcm = null;
        Volatile.Write(ref s.State, (int)State.Failed);
        Interlocked.Increment(ref _decodeFailures);
        // Failed slots also go through the create queue, so their waiters are released on the main
        // thread.
        _createQueue.Enqueue(s); // flush any waiters with null
    }

    // ------------------------------------------------------------------ main thread

    /// <summary>
    /// Drains deferred worker completions and materialises decoded clips within budget.
    /// Must be called from the main thread.
    /// </summary>
    public void PumpMainThread()
    {
        // Workers bump the counter with Interlocked; this property holds a snapshot taken once per
        // pump.
        DecodeFailures = Volatile.Read(ref _decodeFailures);

        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Deferred callbacks first: they are load events, the create pass below is
        // background catch-up.
        while (sw.Elapsed.TotalMilliseconds < MainQueueBudgetMs && _mainQueue.TryDequeue(out var action))
            SafeInvoke(action);

        // Each pass has its own budget, checked before each item, so one long item can run past
        // it. A frame may spend about 3 ms plus such overruns.
        sw.Restart();
        while (sw.Elapsed.TotalMilliseconds < CreateBudgetMs && _createQueue.TryDequeue(out var s))
        {
            int st = Volatile.Read(ref s.State);
            // Entries for slots that GetImmediate has already made Live fall through here.
            if (st == (int)State.Decoded) MaterialiseNow(s);
            else if (st == (int)State.Failed) FlushWaiters(s, null);
        }

        // Eviction runs at most once per pump, and only while resident bytes exceed the budget.
        if (Interlocked.Read(ref _residentBytes) > _budgetBytes) Evict();
    }

    private void MaterialiseNow(Slot s)
    {
        var pcm = s.Pcm;
        // With no samples, a slot that is already Live came from a duplicate queue entry and is
        // left as is. Any other state is marked Failed.
        if (pcm == null)
        {
            if (Volatile.Read(ref s.State) != (int)State.Live)
            {
                Volatile.Write(ref s.State, (int)State.Failed);
                FlushWaiters(s, null);
            }
            return;
        }

        AudioClip clip = null;
        try
        {
            // stream=false keeps the whole clip in memory, which is what DecodedBytes counts
            // against the budget.
            clip = AudioClip.Create("OGSR:" + s.File.RelPath, pcm.Frames, pcm.Channels, pcm.SampleRate, false);
            if (clip == null) throw new Exception("AudioClip.Create returned null");

            var arr = MakeIl2CppArray(pcm.Samples);
            if (!clip.SetData(arr, 0)) throw new Exception("AudioClip.SetData rejected the buffer");
        }
        catch (Exception ex)
        {
            _warn?.Invoke("clip creation failed for " + s.File.RelPath + ": " + ex.Message);
            // A half-made clip is destroyed so that it does not outlive the failure.
            if (clip != null) { try { UnityEngine.Object.Destroy(clip); } catch { } }
            s.Pcm = null;
            Volatile.Write(ref s.State, (int)State.Failed);
            Interlocked.Increment(ref _decodeFailures);
            FlushWaiters(s, null);
            return;
        }

        // Clip is set before Live is published, so a reader that sees Live finds the clip.
        s.Clip = clip;
        // The managed samples are released once copied into the clip.
        s.Pcm = null;
        s.LastUse = NowSeconds();
        Volatile.Write(ref s.State, (int)State.Live);

        // Resident bytes use the indexed DecodedBytes figure and cover only Live clips.
        Interlocked.Add(ref _residentBytes, s.File.DecodedBytes);
        LiveClips++;
        // Registered before the waiters run, so their ClipRegistry checks already recognise the
        // clip.
        ClipRegistry.Register(clip);
        FlushWaiters(s, clip);
    }

    private void FlushWaiters(Slot s, AudioClip clip)
    {
        List<Action<AudioClip>> w;
        // The list is swapped out under the lock and run outside it, so continuations never run
        // while the slot lock is held.
        lock (s)
        {
            w = s.Waiters;
            s.Waiters = null;
        }
        if (w == null) return;
        for (int i = 0; i < w.Count; i++)
        {
            try { w[i](clip); }
            catch (Exception ex) { _warn?.Invoke("continuation threw: " + ex.Message); }
        }
    }

    private void Evict()
    {
        float now = NowSeconds();
        _evictScratch.Clear();
        for (int i = 0; i < _slots.Length; i++)
        {
            var s = _slots[i];
            if (Volatile.Read(ref s.State) != (int)State.Live) continue;
            // Skips pinned clips, clips with bindings, clips used within the last 25 s, and any
            // that ClipRegistry still reports as audible.
            if (s.Pinned || Volatile.Read(ref s.Bindings) > 0) continue;
            if (now - s.LastUse < EvictIdleSeconds) continue;
            if (s.Clip == null || ClipRegistry.IsAudible(s.Clip)) continue;
            _evictScratch.Add(s);
        }

        _evictScratch.Sort((a, b) => a.LastUse.CompareTo(b.LastUse)); // oldest first

        // Stops as soon as resident bytes drop to the budget. With a 256 MB budget and 300 MB
        // resident, the oldest candidates go until 256 MB or less remain.
        for (int i = 0; i < _evictScratch.Count && Interlocked.Read(ref _residentBytes) > _budgetBytes; i++)
        {
            var s = _evictScratch[i];
            // Under the slot lock, which GetImmediate takes to read a Live clip, a clip looked up
            // since the scan above is kept, and any other goes back to Cold before it is destroyed,
            // so the next request decodes the file again.
            lock (s)
            {
                if (now - s.LastUse < EvictIdleSeconds) continue;
                Volatile.Write(ref s.State, (int)State.Cold);
            }
            try
            {
                // Unregistered first, so the pointer leaves the registry before the clip is
                // destroyed.
                ClipRegistry.Unregister(s.Clip);
                UnityEngine.Object.Destroy(s.Clip);
            }
            catch { }

            s.Clip = null;
            Interlocked.Add(ref _residentBytes, -s.File.DecodedBytes);
            LiveClips--;
            Evictions++;
        }
    }

    private static float NowSeconds()
    {
        return (float)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
    }
}

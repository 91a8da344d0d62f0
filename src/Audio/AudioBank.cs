using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OGSoundRemaster.Audio;

/// <summary>
/// One source file on disk, indexed but not yet decoded.
///
/// Holding only the path and the already-parsed format keeps startup cheap in both
/// time and RAM: decoding everything up front would cost seconds of loading plus
/// memory for sounds that nothing may ever ask for.
/// </summary>
public sealed class BankFile
{
    public string FullPath;
    public string RelPath;      // forward slashes, no extension
    public string Folder;       // RelPath minus the file name
    public string Name;         // file name without extension, variant digits kept
    public string GroupKey;     // Name without its trailing variant digits

    public int VariantIndex;
    public int Channels, SampleRate, Frames, FormatTag;
    public long FileBytes;
    public float Duration;
    public long DecodedBytes;

    public int Id; // dense index into AudioBank.Files

    public override string ToString() { return RelPath; }
}

/// <summary>
/// The replacement-audio index: every .wav under the root, parsed just far enough to
/// fill <c>fmt</c>. Cheap enough to run synchronously at startup.
///
/// Lookup is by name with the variant digits split out, because the game's hook hands us
/// concrete selected clips while the set we want to draw from is "every variant of X".
/// </summary>
public sealed class AudioBank
{
    /// <summary>
    /// Four views over the same BankFile objects. _byName holds full file names and, for numbered
    /// files, their group-only name as well.
    /// </summary>
    private readonly Dictionary<string, BankFile> _byRelPath = new Dictionary<string, BankFile>(StringComparer.Ordinal);
    private readonly Dictionary<string, List<BankFile>> _byName = new Dictionary<string, List<BankFile>>(StringComparer.Ordinal);
    private readonly Dictionary<string, List<BankFile>> _byGroup = new Dictionary<string, List<BankFile>>(StringComparer.Ordinal);
    private readonly Dictionary<string, List<BankFile>> _byFolder = new Dictionary<string, List<BankFile>>(StringComparer.Ordinal);

    public readonly List<BankFile> Files = new List<BankFile>();

    public string RootPath { get; private set; }
    public int SkippedCount { get; private set; }
    public long TotalFileBytes { get; private set; }
    public long TotalDecodedBytes { get; private set; }

    /// <summary>
    /// Indexes <paramref name="root"/> recursively. Only the head of each file is read
    /// unless the format chunk lies beyond it; a corrupt or unsupported file is skipped
    /// with a warning rather than failing the whole scan.
    /// </summary>
    public bool Scan(string root, Action<string> warn)
    {
        RootPath = root;
        // A missing root returns false and leaves Files empty, but RootPath is still recorded.
        if (!Directory.Exists(root)) return false;

        // Read a prefix that comfortably covers any header a real mod ships.
        var head = new byte[1 << 16];

        string[] files;
        try { files = Directory.GetFiles(root, "*", SearchOption.AllDirectories); }
        catch (Exception ex) { warn?.Invoke("bank scan failed: " + ex.Message); return false; }

        // Sorted so variant order is deterministic across runs and platforms.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);

        for (int fi = 0; fi < files.Length; fi++)
        {
            string path = files[fi];
            // The suffix check ignores case, so .WAV and .Wav files are indexed too.
            if (!path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) continue;

            long size;
            try { size = new FileInfo(path).Length; }
            catch { SkippedCount++; continue; }
            // 44 bytes is the smallest canonical RIFF/WAVE header, so a shorter file cannot hold a
            // format chunk.
            if (size < 44) { SkippedCount++; continue; }

            // A file under 64 KiB is read whole, so read equals size and the whole-file retry
            // below never runs for it.
            int count = (int)Math.Min(size, head.Length);
            int read;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
                           FileOptions.SequentialScan))
                    read = ReadFully(fs, head, count);
            }
            catch { SkippedCount++; continue; }

            WavFormat fmt;
            string why;
            if (!WavDecoder.TryReadFormat(head, read, size, out fmt, out why))
            {
                // Large metadata chunks can push the format past the prefix; retry
                // against the whole file before giving up on it.
                if (read < size)
                {
                    try
                    {
                        // Reads the entire file into memory, but only when its format was not
                        // found in the first 64 KiB.
                        byte[] whole = File.ReadAllBytes(path);
                        if (!WavDecoder.TryReadFormat(whole, whole.Length, whole.Length, out fmt, out why))
                        {
                            warn?.Invoke("skipped " + path + ": " + why);
                            SkippedCount++;
                            continue;
                        }
                    }
                    catch { SkippedCount++; continue; }
                }
                else
                {
                    warn?.Invoke("skipped " + path + ": " + why);
                    SkippedCount++;
                    continue;
                }
            }

            int frames = WavDecoder.FrameCount(in fmt);
            // Zero-frame files are skipped, so every indexed file has a positive Frames count.
            if (frames <= 0) { SkippedCount++; continue; }

            string rel = MakeRelKey(root, path);
            int slash = rel.LastIndexOf('/');
            string folder = slash < 0 ? string.Empty : rel.Substring(0, slash);
            string name = slash < 0 ? rel : rel.Substring(slash + 1);
            // For "weapons/explosion_03" this gives folder "weapons", name "explosion_03", group
            // "explosion", variant 3 and GroupKey "weapons/explosion".
            string group = StripVariant(name, out int variant);

            var bf = new BankFile
            {
                FullPath = path,
                RelPath = rel,
                Folder = folder,
                Name = name,
                GroupKey = folder.Length == 0 ? group : folder + "/" + group,
                VariantIndex = variant,
                Channels = fmt.Channels,
                SampleRate = fmt.SampleRate,
                Frames = frames,
                FormatTag = fmt.FormatTag,
                FileBytes = size,
                Duration = (float)frames / fmt.SampleRate,
                DecodedBytes = (long)frames * fmt.Channels * 4L,
                Id = Files.Count,
            };
            Files.Add(bf);
            TotalFileBytes += size;
            TotalDecodedBytes += bf.DecodedBytes;

            // Keys are lower-cased, so two files differing only in case share one key. The later
            // one wins here, while both stay in Files and in the lists.
            _byRelPath[rel] = bf;
            Add(_byName, name, bf);
            Add(_byGroup, bf.GroupKey, bf);
            Add(_byFolder, folder, bf);
            // Lets "explosion" find "explosion_03". An unnumbered file named "explosion" lands in
            // the same list.
            if (variant >= 0) Add(_byName, group, bf); // group-only name as a secondary path
        }

        // Deterministic variant ordering: numeric suffix first, then path as tiebreak
        // so the same clip index always selects the same variant.
        foreach (var kv in _byGroup) kv.Value.Sort(CompareVariant);
        // Because _byName is sorted too, Get's list[0] is the lowest-numbered variant.
        foreach (var kv in _byName) kv.Value.Sort(CompareVariant);

        return Files.Count > 0;
    }

    static int ReadFully(Stream s, byte[] buf, int count)
    {
        int total = 0;
        // Stream.Read may return fewer bytes than asked for. This loops until count is reached or
        // the stream ends, and a short total is returned as is.
        while (total < count)
        {
            int r = s.Read(buf, total, count - total);
            if (r <= 0) break;
            total += r;
        }
        return total;
    }

    static int CompareVariant(BankFile a, BankFile b)
    {
        // Unnumbered files (-1) sort ahead of variant 0.
        int c = a.VariantIndex.CompareTo(b.VariantIndex);
        return c != 0 ? c : string.CompareOrdinal(a.RelPath, b.RelPath);
    }

    static void Add(Dictionary<string, List<BankFile>> map, string key, BankFile v)
    {
        if (!map.TryGetValue(key, out var list)) { list = new List<BankFile>(4); map[key] = list; }
        list.Add(v);
    }

    /// <summary>
    /// Lower-cased, '/'-separated, extension removed — the same shape the call-site
    /// name hook produces from Unity's asset path, so both sides key identically.
    /// </summary>
    static string MakeRelKey(string root, string path)
    {
        // Assumes path begins with root. TrimStart copes with a root given with or without a
        // trailing separator.
        string rel = path.Substring(root.Length).Replace('\\', '/').TrimStart('/');
        int dot = rel.LastIndexOf('.');
        // A dot counts as an extension only after the last slash, so dotted folder names are kept.
        if (dot > rel.LastIndexOf('/')) rel = rel.Substring(0, dot);
        return rel.ToLowerInvariant();
    }

    /// <summary>
    /// Splits "explosion_03" into ("explosion", 3) and "footstep" into ("footstep", -1).
    /// Keeping -1 distinct from 0 matters: an unnumbered file is its own group rather
    /// than being folded into the variant zero of a numbered one.
    /// </summary>
    public static string StripVariant(string name, out int index)
    {
        int end = name.Length;
        int start = end;
        while (start > 0 && name[start - 1] >= '0' && name[start - 1] <= '9') start--;
        // A name with no trailing digits, or made only of digits such as "123", keeps index -1 and
        // stays whole.
        if (start == end || start == 0) { index = -1; return name; }

        int n = 0;
        for (int i = start; i < end; i++) n = n * 10 + (name[i] - '0');
        index = n;

        int cut = start;
        // At most one '_' or '-' is dropped: "shot-7" gives "shot", "take2" gives "take",
        // "boom__2" gives "boom_".
        if (cut > 0 && (name[cut - 1] == '_' || name[cut - 1] == '-')) cut--;
        return cut == 0 ? name : name.Substring(0, cut);
    }

    /// <summary>
    /// One shared instance is returned by the lookups, so callers must not add to it. Group also
    /// hands out the internal lists, under the same rule.
    /// </summary>
    public static readonly List<BankFile> Empty = new List<BankFile>(0);

    /// <summary>Exact path match, then bare-name match (first variant).</summary>
    public BankFile Get(string relKey)
    {
        if (string.IsNullOrEmpty(relKey)) return null;
        if (_byRelPath.TryGetValue(relKey, out var f)) return f;
        if (_byName.TryGetValue(relKey, out var list) && list.Count > 0) return list[0];
        return null;
    }

    /// <summary>Every variant of the given group, in deterministic order.</summary>
    public List<BankFile> Group(string groupKey)
    {
        if (string.IsNullOrEmpty(groupKey)) return Empty;
        if (_byGroup.TryGetValue(groupKey, out var list)) return list;
        // Allocates a fresh one-element list on every such call.
        if (_byRelPath.TryGetValue(groupKey, out var single)) return new List<BankFile>(1) { single };

        // Accept a bare name when the caller has no folder prefix.
        int slash = groupKey.LastIndexOf('/');
        string bare = slash < 0 ? groupKey : groupKey.Substring(slash + 1);
        // A bare name matches files from any folder.
        if (_byName.TryGetValue(bare, out list)) return list;
        return Empty;
    }

    /// <summary>
    /// Union of several groups, for mappings that draw from multiple folders at once.
    /// </summary>
    public List<BankFile> Groups(params string[] groupKeys)
    {
        var outList = new List<BankFile>(8);
        // Deduplicates by Id so that overlapping groups list each file once.
        var seen = new HashSet<int>();
        for (int i = 0; i < groupKeys.Length; i++)
        {
            var g = Group(groupKeys[i]);
            for (int j = 0; j < g.Count; j++)
                if (seen.Add(g[j].Id)) outList.Add(g[j]);
        }
        return outList;
    }

    public List<BankFile> Folder(string folder)
    {
        return _byFolder.TryGetValue(folder, out var list) ? list : Empty;
    }

    public bool Has(string relKey) { return Get(relKey) != null; }

    public string Describe()
    {
        var sb = new StringBuilder();
        sb.Append(Files.Count).Append(" files, ")
          .Append((TotalFileBytes / (1024.0 * 1024.0)).ToString("F1")).Append(" MB on disk, ")
          .Append((TotalDecodedBytes / (1024.0 * 1024.0)).ToString("F0")).Append(" MB if fully resident");
        if (SkippedCount > 0) sb.Append(", ").Append(SkippedCount).Append(" skipped");
        return sb.ToString();
    }
}

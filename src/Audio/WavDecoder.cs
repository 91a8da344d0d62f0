using System;

namespace OGSoundRemaster.Audio;

/// <summary>
/// What the <c>fmt </c> and <c>data</c> chunks of a RIFF/WAVE file say: enough to size and decode it.
/// </summary>
public struct WavFormat
{
    public int FormatTag;       // 1 = PCM, 3 = IEEE float; an extensible file gives its sub-format
    public int Channels;
    public int SampleRate;
    public int BlockAlign;      // bytes per frame
    public int BitsPerSample;
    public long DataOffset;     // first byte of the samples
    public long DataLength;     // bytes of samples, cut to what the file holds
}

/// <summary>
/// Reads RIFF/WAVE headers and decodes PCM 8/16/24/32-bit and 32-bit float samples to
/// interleaved floats in [-1, 1].
/// </summary>
public static class WavDecoder
{
    private const int Pcm = 1, IeeeFloat = 3, Extensible = 0xFFFE;

    /// <summary>
    /// Walks the chunks within the first <paramref name="count"/> bytes. False, with a reason, when
    /// the fmt or data chunk header is not among them or the format is not one this decoder reads.
    /// </summary>
    public static bool TryReadFormat(byte[] buf, int count, long fileSize, out WavFormat fmt, out string why)
    {
        fmt = default;
        why = null;
        if (count < 12 || Tag(buf, 0) != "RIFF" || Tag(buf, 8) != "WAVE") { why = "not a RIFF/WAVE file"; return false; }

        bool haveFmt = false, haveData = false;
        long pos = 12;
        while (pos + 8 <= count && !(haveFmt && haveData))
        {
            string id = Tag(buf, (int)pos);
            long size = BitConverter.ToUInt32(buf, (int)pos + 4);
            long body = pos + 8;
            if (id == "fmt ")
            {
                if (size < 16 || body + 16 > count) { why = "fmt chunk is cut short"; return false; }
                int b = (int)body;
                fmt.FormatTag = BitConverter.ToUInt16(buf, b);
                fmt.Channels = BitConverter.ToUInt16(buf, b + 2);
                fmt.SampleRate = (int)Math.Min(BitConverter.ToUInt32(buf, b + 4), int.MaxValue);
                fmt.BlockAlign = BitConverter.ToUInt16(buf, b + 12);
                fmt.BitsPerSample = BitConverter.ToUInt16(buf, b + 14);
                // WAVE_FORMAT_EXTENSIBLE: the sub-format GUID starts with the real tag.
                if (fmt.FormatTag == Extensible && size >= 40 && body + 26 <= count)
                    fmt.FormatTag = BitConverter.ToUInt16(buf, b + 24);
                haveFmt = true;
            }
            else if (id == "data")
            {
                fmt.DataOffset = body;
                fmt.DataLength = Math.Max(0, Math.Min(size, fileSize - body));
                haveData = true;
            }
            pos = body + size + (size & 1);
        }

        if (!haveFmt) { why = "no fmt chunk"; return false; }
        if (!haveData) { why = "no data chunk"; return false; }
        int bits = fmt.BitsPerSample;
        bool pcm = fmt.FormatTag == Pcm && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
        if (!pcm && !(fmt.FormatTag == IeeeFloat && bits == 32))
        {
            why = "unsupported format (tag " + fmt.FormatTag + ", " + bits + "-bit)";
            return false;
        }
        if (fmt.Channels == 0) { why = "no channels"; return false; }
        if (fmt.SampleRate == 0) { why = "no sample rate"; return false; }
        if (fmt.BlockAlign < fmt.Channels * (bits / 8)) fmt.BlockAlign = fmt.Channels * (bits / 8);
        return true;
    }

    public static int FrameCount(in WavFormat fmt)
    {
        return fmt.BlockAlign > 0 ? (int)Math.Min(fmt.DataLength / fmt.BlockAlign, int.MaxValue) : 0;
    }

    /// <summary>Decodes the first <paramref name="count"/> bytes of a whole WAV file.</summary>
    public static bool TryDecode(byte[] buf, int count, out PcmData pcm, out string why)
    {
        pcm = null;
        if (!TryReadFormat(buf, count, count, out var fmt, out why)) return false;

        int frames = FrameCount(in fmt);
        int channels = fmt.Channels, width = fmt.BitsPerSample / 8;
        bool isFloat = fmt.FormatTag == IeeeFloat;
        var samples = new float[(long)frames * channels];
        for (int f = 0, k = 0; f < frames; f++)
        {
            int p = (int)(fmt.DataOffset + (long)f * fmt.BlockAlign);
            for (int c = 0; c < channels; c++, k++, p += width)
            {
                switch (width)
                {
                    case 1: samples[k] = (buf[p] - 128) / 128f; break;
                    case 2: samples[k] = BitConverter.ToInt16(buf, p) / 32768f; break;
                    case 3: samples[k] = ((buf[p] | buf[p + 1] << 8 | buf[p + 2] << 16) << 8 >> 8) / 8388608f; break;
                    default:
                        samples[k] = isFloat ? BitConverter.ToSingle(buf, p) : BitConverter.ToInt32(buf, p) / 2147483648f;
                        break;
                }
            }
        }

        pcm = new PcmData { Samples = samples, Frames = frames, Channels = channels, SampleRate = fmt.SampleRate };
        return true;
    }

    private static string Tag(byte[] buf, int at)
    {
        return at + 4 <= buf.Length
            ? new string(new[] { (char)buf[at], (char)buf[at + 1], (char)buf[at + 2], (char)buf[at + 3] })
            : "";
    }
}

/*
 * Feeds WavDecoder WAV files built by the Host helper. The tests check the float samples for each
 * supported sample format, the exact reason text for each file that is refused, and that the bank
 * scan still finds a fmt chunk placed far into the file.
 */
using OGSoundRemaster.Audio;
using Xunit;
using static OGSoundRemaster.Tests.Host;

namespace OGSoundRemaster.Tests;

public class WavDecoderTests
{
    /// <summary>
    /// Unsigned 8-bit data is centred on 128, so 0 becomes -1 and 255 becomes 127/128. Signed data
    /// scales by its full range, so 0x8000 becomes -1 and 0x4000 becomes 0.5. Tag 3 holds IEEE
    /// floats, and tag 0xFFFE is read through its sub-format tag.
    /// </summary>
    [Theory]
    [InlineData(1, 8, 0, new byte[] { 0, 128, 255 }, new[] { -1f, 0f, 127 / 128f })]
    [InlineData(1, 16, 0, new byte[] { 0, 0x80, 0, 0x40 }, new[] { -1f, 0.5f })]
    [InlineData(1, 24, 0, new byte[] { 0, 0, 0x80, 0, 0, 0x40 }, new[] { -1f, 0.5f })]
    [InlineData(1, 32, 0, new byte[] { 0, 0, 0, 0x80, 0, 0, 0, 0x40 }, new[] { -1f, 0.5f })]
    [InlineData(3, 32, 0, new byte[] { 0, 0, 0x80, 0xBE, 0, 0, 0x40, 0x3F }, new[] { -0.25f, 0.75f })]
    [InlineData(0xFFFE, 16, 1, new byte[] { 0, 0x80, 0, 0x40 }, new[] { -1f, 0.5f })]
    public void DecodesEachSupportedFormat(int tag, int bits, int subTag, byte[] data, float[] expected)
    {
        byte[] file = Wav(tag, bits, data, subTag: subTag);
        Assert.True(WavDecoder.TryDecode(file, file.Length, out var pcm, out var why), why);
        Assert.Equal(expected, pcm.Samples);
        // Every case is expected to decode as mono at 8000 Hz.
        Assert.Equal((expected.Length, 1, 8000), (pcm.Frames, pcm.Channels, pcm.SampleRate));
    }

    [Theory]
    [InlineData("riff", "not a RIFF/WAVE file")]
    [InlineData("fmt", "no fmt chunk")]
    [InlineData("data", "no data chunk")]
    [InlineData("adpcm", "unsupported format (tag 2, 4-bit)")]
    [InlineData("12bit", "unsupported format (tag 1, 12-bit)")]
    [InlineData("channels", "no channels")]
    [InlineData("rate", "no sample rate")]
    public void RefusesWithAReason(string fault, string reason)
    {
        // "riff" changes the fourth byte of the RIFF tag. "fmt" cuts out bytes 12 to 35. "data"
        // drops the last 8 bytes of a file whose data body is empty.
        byte[] file = fault switch
        {
            "riff" => Wav(1, 16, new byte[4]).Select((b, i) => i == 3 ? (byte)'X' : b).ToArray(),
            "fmt" => Wav(1, 16, new byte[4]).Where((b, i) => i < 12 || i >= 36).ToArray(),
            "data" => Wav(1, 16, new byte[0])[..^8],
            "adpcm" => Wav(2, 4, new byte[4]),
            "12bit" => Wav(1, 12, new byte[4]),
            "channels" => Wav(1, 16, new byte[4], channels: 0),
            _ => Wav(1, 16, new byte[4], rate: 0),
        };
        Assert.False(WavDecoder.TryReadFormat(file, file.Length, file.Length, out _, out var why));
        Assert.Equal(reason, why);
    }

    [Fact]
    public void AFmtChunkPastTheFirst64KiB_IsStillIndexed()
    {
        using var host = new Host();
        // The 70000 bytes of junk push the fmt chunk past 64 KiB. 800 bytes of 16-bit mono audio
        // make 400 frames.
        host.Write("late", Wav(1, 16, new byte[800], junk: 70000));
        var bank = new AudioBank();
        Assert.True(bank.Scan(host.BankDir, null));
        Assert.Equal(400, bank.Get("late").Frames);
    }
}

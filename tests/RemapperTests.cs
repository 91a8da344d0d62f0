/*
 * Checks how Remapper remembers what its Fallback returned for a game clip. The constructor
 * installs a counting Fallback, and Dispose removes it because the property is static and is
 * shared across tests. Clips registered in ClipRegistry count as the mod's own. Each test asserts
 * through _asked how many lookups reached the fallback.
 */
using OGSoundRemaster.Audio;
using UnityEngine;
using Xunit;
using static OGSoundRemaster.Tests.Host;

namespace OGSoundRemaster.Tests;

public class RemapperTests : IDisposable
{
    private int _asked;
    private AudioClip _answer;
    private readonly AudioClip _game = Clip("game"), _ours = Ours();

    public RemapperTests() { Remapper.Fallback = c => { _asked++; return _answer; }; }

    public void Dispose() { Remapper.Fallback = null; }

    private static AudioClip Ours()
    {
        var clip = Clip("OGSR:ours");
        ClipRegistry.Register(clip);
        return clip;
    }

    [Fact]
    public void RemembersTheReplacement_AndNeverRemapsItsOwnClips()
    {
        _answer = _ours;
        Assert.Same(_ours, Remapper.Resolve(_game));
        Assert.Same(_ours, Remapper.Resolve(_game));
        Assert.Null(Remapper.Resolve(_ours));
        // Three resolves reach the fallback once: the repeat is answered from memory, and the
        // registered clip is refused without asking.
        Assert.Equal(1, _asked);
    }

    [Fact]
    public void RemembersNoMatch_UntilAPinClearsIt()
    {
        Assert.Null(Remapper.Resolve(_game));
        Assert.Null(Remapper.Resolve(_game));
        // A null answer is remembered too, so only Pin changes the outcome.
        Assert.Equal(1, _asked);
        Remapper.Pin(_game, _ours);
        Assert.Same(_ours, Remapper.Resolve(_game));
    }

    [Fact]
    public void ForgetsAReplacementTheStoreEvicted()
    {
        Remapper.Pin(_game, _ours);
        // Once the pinned clip leaves the registry, the pin is no longer trusted and a single
        // fallback call supplies a fresh registered clip.
        ClipRegistry.Unregister(_ours);
        _answer = Ours();
        Assert.Same(_answer, Remapper.Resolve(_game));
        Assert.Equal(1, _asked);
    }
}

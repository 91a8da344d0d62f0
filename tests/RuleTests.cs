/*
 * Pins down the behaviour that the binding and mapping code depends on, one test per class. Real
 * files are written through Host and then scanned into an AudioBank. SoundMap, NameResolver and
 * RoleBinder are built on that bank. Tests that create a ClipStore call Shutdown at the end.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using OGSoundRemaster.Audio;
using OGSoundRemaster.Binding;
using OGSoundRemaster.Mapping;
using UnityEngine;
using Xunit;
using static OGSoundRemaster.Tests.Host;

namespace OGSoundRemaster.Tests;

/// <summary>The rules that the jobs rest on, grouped by the part that holds them.</summary>
public class RuleTests
{
    /// <summary>
    /// Scans the host's bank directory with null as the second argument; the result of Scan is
    /// ignored here.
    /// </summary>
    private static AudioBank Bank(Host host)
    {
        var bank = new AudioBank();
        bank.Scan(host.BankDir, null);
        return bank;
    }

    private static string[] Rel(List<BankFile> files) { return files.Select(f => f.RelPath).ToArray(); }

    [Fact]
    public void AudioBank_SplitsVariants_AndLooksUpGroupsAndBareNamesByLowerCasedKeys()
    {
        // A trailing number after '_' or '-' is split off as the variant, so "explosion_03" gives
        // 3. A name that is all digits, or has no suffix, keeps its whole text and gets -1.
        Assert.Equal(("explosion", 3), (AudioBank.StripVariant("explosion_03", out int a), a));
        Assert.Equal(("shot", 7), (AudioBank.StripVariant("shot-7", out int b), b));
        Assert.Equal(("123", -1), (AudioBank.StripVariant("123", out int c), c));
        Assert.Equal(("footstep", -1), (AudioBank.StripVariant("footstep", out int d), d));

        // The mixed-case paths are stored lower-cased, as the RelPath assertions show.
        using var host = new Host("Weapons/Explosion_03", "weapons/explosion_1", "weapons/explosion", "Music/Menu");
        var bank = Bank(host);
        var group = new[] { "weapons/explosion", "weapons/explosion_1", "weapons/explosion_03" };
        // The group is ordered as bare name, then variant 1, then variant 3. The full path and the
        // bare base name find the same group.
        Assert.Equal(group, Rel(bank.Group("weapons/explosion")));
        Assert.Equal(group, Rel(bank.Group("explosion")));
        Assert.Equal("weapons/explosion_1", bank.Get("explosion_1").RelPath);
        Assert.Equal("music/menu", bank.Get("music/menu").RelPath);
        // Lookups do not fold case, so callers must pass keys that are already lower-cased.
        Assert.Null(bank.Get("Music/Menu"));
    }

    /// <summary>
    /// The cases cover an exact match, an extension being ignored, camel case being split into
    /// tokens ("TankFire" to tank_fire), and a synonym with a token ("Gunshot_Colt" to
    /// colt45-fire). The last two cases have no match and return null.
    /// </summary>
    [Theory]
    [InlineData("ClickSound", "clicksound")]
    [InlineData("clicksound.wav", "clicksound")]
    [InlineData("TankFire", "tank_fire")]
    [InlineData("Gunshot_Colt", "colt45-fire")]
    [InlineData("Fire_Bell_Ring_Alarm", null)]
    [InlineData("Sound_Loop_01", null)]
    public void NameResolver_MatchesByNameThenByTokensAndSynonyms(string clip, string expected)
    {
        using var host = new Host("clicksound", "tank_fire", "tank_idle_lp", "colt45-fire", "kar98-fire");
        Assert.Equal(expected, new NameResolver(Bank(host)).Resolve(clip, out _)?.RelPath);
    }

    [Fact]
    public void SoundMap_PicksWeaponsPacksMissionsBriefingsAndVehicleFamilies()
    {
        using var host = new Host("tmp-loop", "derived/tmp-single", "kar98-fire", "avoice1/attack", "avoice3/attack",
            "music/sneaky02", "music/tension01", "music/calm01", "music/tension03", "briefing/mission3b");
        var map = new SoundMap(Bank(host));
        // The same weapon name resolves with or without the space. The true case picks the loop
        // file and the false case picks the derived single shot. The flamer falls back to
        // kar98-fire.
        Assert.Equal("tmp-loop", map.WeaponFire("Weapon Thompson", true)[0].RelPath);
        Assert.Equal("derived/tmp-single", map.WeaponFire("WeaponThompson", false)[0].RelPath);
        Assert.Equal("kar98-fire", map.WeaponFire("WeaponFlamer", true)[0].RelPath);

        // Squad 2 maps to avoice3 and squad 5 maps to avoice1.
        Assert.Equal("avoice3/attack", map.SquadVoice(2, "attackMyTargetSound")[0].RelPath);
        Assert.Equal("avoice1/attack", map.SquadVoice(5, "attackMyTargetSound")[0].RelPath);

        // Mission numbers outside the usual range, -3 and 12, still return a two-file music set.
        Assert.Equal(new[] { "music/sneaky02", "music/tension01" }, Rel(map.MissionMusic(-3)));
        Assert.Equal(new[] { "music/calm01", "music/tension03" }, Rel(map.MissionMusic(12)));
        Assert.Equal("briefing/mission3b", map.BriefingVO(12, 'b').RelPath);

        // When a name holds two family words, the result is Bike and Truck in these cases. A null
        // name gives Jeep.
        Assert.Equal(SoundMap.VehicleFamily.Bike, SoundMap.FamilyOf("Opel Blitz bike"));
        Assert.Equal(SoundMap.VehicleFamily.Truck, SoundMap.FamilyOf("supply truck boat"));
        Assert.Equal(SoundMap.VehicleFamily.Jeep, SoundMap.FamilyOf(null));
    }

    [Fact]
    public void ClipStore_DecodesShortClipsInline_AndAnswersEveryWaiterOfALongOne()
    {
        using var host = new Host("short", "long:3");
        var bank = Bank(host);
        var store = new ClipStore(bank, 1L << 30, null);
        // The short file decodes inline under the name "OGSR:" plus its path. The ":3" file is not
        // decoded inline, so GetImmediate returns null and the caller has to Request it.
        Assert.Equal("OGSR:short", store.GetImmediate(bank.Get("short")).name);
        Assert.Null(store.GetImmediate(bank.Get("long")));
        AudioClip first = null, second = null;
        store.Request(bank.Get("long"), c => first = c);
        store.Request(bank.Get("long"), c => second = c);
        // Callbacks are delivered only from PumpMainThread. Both waiters get the same clip, and
        // SyncDecodes counts only the one inline decode.
        Assert.True(FramesUntil(() => { store.PumpMainThread(); return first != null && second != null; }));
        Assert.Same(first, second);
        Assert.Equal(1, store.SyncDecodes);
        store.Shutdown();
    }

    [Fact]
    public void RoleBinder_BindsVehicleRolesInOrder()
    {
        using var host = new Host("buzzer", "car_crash", "jeep_door_start", "jeep_off_door", "jeep_idlelp",
            "jeep_drivinglp", "truck_door_start");
        var bank = Bank(host);
        var store = new ClipStore(bank, 1L << 30, null);
        // Each source is named by its leaf and placed under a root object. The Crate root is not a
        // vehicle, so its clip keeps its original "Engine" name.
        var cases = new (string Root, string Leaf, string Expected)[]
        {
            ("Jeep", "HornCrash", "OGSR:buzzer"), ("Jeep", "Crash_Engine", "OGSR:car_crash"),
            ("Jeep", "Engine_Start_Idle", "OGSR:jeep_door_start"), ("Jeep", "Engine_Off_Idle", "OGSR:jeep_off_door"),
            ("Jeep", "Engine", "OGSR:jeep_drivinglp"), ("Opel_Truck", "Start", "OGSR:truck_door_start"),
            ("Crate", "Engine", "Engine"),
        };
        var sources = cases.Select(c => Source(c.Leaf, parent: new GameObject(c.Root).transform)).ToArray();
        new RoleBinder(bank, store, new SoundMap(bank), null, null).BindVehicleSounds();
        Assert.Equal(cases.Select(c => c.Expected), sources.Select(s => s.clip.name));
        store.Shutdown();
    }

    [Fact]
    public void RoleBinder_CommitsAClipSetWithoutEmptySlots_OrNotAtAll()
    {
        using var host = new Host("a", "b", "broken");
        var bank = Bank(host);
        // Overwriting the file with 100 zero bytes makes it fail to decode.
        File.WriteAllBytes(bank.Get("broken").FullPath, new byte[100]);
        var store = new ClipStore(bank, 1L << 30, null);
        var binder = new RoleBinder(bank, store, new SoundMap(bank), null, null);
        var sets = new List<string[]>();
        void Set(Il2CppReferenceArray<AudioClip> clips) => sets.Add(Names(clips));

        binder.BindClipArray(Set, new List<BankFile> { bank.Get("a"), null, bank.Get("broken"), bank.Get("b") });
        binder.BindClipArray(Set, new List<BankFile> { null, bank.Get("broken") });
        // The first list loses its null slot and its broken slot, so only a and b are committed.
        // The second list has nothing usable, so Set is never called.
        Assert.Equal(new[] { new[] { "OGSR:a", "OGSR:b" } }, sets);
        store.Shutdown();
    }
}

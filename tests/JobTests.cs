/*
 * Drives the plug-in end to end through Host. Each test writes a small WAV bank, loads the
 * plug-in, builds game objects the way a scene would, runs frames, and then checks which clips the
 * components hold or which clip a source sounded. A replacement shows as "OGSR:" followed by the
 * bank file's path without its extension, while clips left alone keep their game names. The last
 * tests drive AudioBank and ClipStore directly, then check the report and Unload.
 */
using Il2CppInterop.Runtime;
using OGSoundRemaster.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static OGSoundRemaster.Tests.Host;

namespace OGSoundRemaster.Tests;

/// <summary>One test a job of ../shared/SCOPE.md, run through Plugin as the loader joins it.</summary>
public class JobTests
{
    /// <summary>
    /// Counts live Pump objects; the tests expect Load to make exactly one when the bank has
    /// readable audio and none otherwise.
    /// </summary>
    private static int Pumps() { return Resources.FindObjectsOfTypeAll(Il2CppType.Of<Pump>()).Length; }

    [Fact]
    public void Load_IndexesTheBankAppliesHooksAndInstallsThePump()
    {
        using var host = new Host("clicksound");
        // 100 zero bytes are no WAV, yet the bank still serves clicksound.
        host.Write("broken", new byte[100]);
        host.Load();
        var ui = Source("UI");
        // The match goes by the clip's name, not the source's, and here ignores case: ClickSound
        // finds clicksound.wav.
        ui.PlayOneShot(Clip("ClickSound"));
        Assert.Equal("OGSR:clicksound", Heard(ui));
        Assert.Equal(1, Pumps());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Load_WithNoBankOrNoReadableAudio_AppliesNoHook(bool unreadableBank)
    {
        using var host = new Host();
        // false leaves the bank empty; true gives it only a file that cannot be read, and both
        // cases count as no audio.
        if (unreadableBank) host.Write("clicksound", new byte[100]);
        host.Load();
        var ui = Source("ClickSound");
        ui.Play();
        Assert.Equal("ClickSound", Heard(ui));
        Assert.Equal(0, Pumps());
    }

    [Fact]
    public void ReplaceAtPlayTime()
    {
        using var host = new Host("clicksound", "ambience/wind_light:3");
        host.Load();
        Frames(20);

        var source = Source("ClickSound");
        source.Play();
        // Play swaps the source's own clip, so the change stays on the source; PlayOneShot keeps
        // the caller's volume of 0.4.
        Assert.Equal("OGSR:clicksound", source.clip.name);
        Assert.Equal("OGSR:clicksound", Heard(source));

        var ui = Source("UI");
        ui.PlayOneShot(Clip("ClickSound"), 0.4f);
        Assert.Equal(("OGSR:clicksound", 0.4f), (Heard(ui), ui.Sounded.Single().Volume));

        var remake = Source("Remake_Whoosh");
        remake.Play();
        Assert.Equal("Remake_Whoosh", Heard(remake));

        var wind = Source("wind_light");
        wind.Play();
        // The 3-second wind file is not heard on the first Play, unlike the short clicksound, so
        // the loop plays again each frame until the replacement is heard.
        Assert.Equal("wind_light", Heard(wind));
        Assert.True(FramesUntil(() => { wind.Play(); return Heard(wind) == "OGSR:ambience/wind_light"; }));
    }

    [Fact]
    public void WeaponsAndEquipment_GetTheirRolesRecordings()
    {
        using var host = new Host("mp40-loop", "derived/mp40-single", "apmineplace", "apmineexp1", "apmineexp2");
        host.Load();
        // The two MP40s differ only in the fire source's loop flag, which picks mp40-loop or
        // derived/mp40-single.
        var auto = Spawn<WeaponMP40>("MP40", w => w.fireSound = Source("fire", loop: true));
        var single = Spawn<WeaponMP40>("MP40", w => w.fireSound = Source("fire"));
        var mine = Spawn<EquipmentAPMine>("Mine", m =>
        {
            m.useSound = Source("place");
            m.explodeSound = Spawn<RandomSoundPlayer>("boom");
        });
        Frames(1);
        Assert.Equal("OGSR:mp40-loop", auto.fireSound.clip.name);
        Assert.Equal("OGSR:derived/mp40-single", single.fireSound.clip.name);
        Assert.Equal("OGSR:apmineplace", mine.useSound.clip.name);
        // The numbered files apmineexp1 and apmineexp2 fill the explode player's clips in that
        // order.
        Assert.Equal(new[] { "OGSR:apmineexp1", "OGSR:apmineexp2" }, Names(mine.explodeSound.clips));
    }

    [Fact]
    public void Characters_GetTheirFamilysDamageAndDeath()
    {
        using var host = new Host("voice/damage1", "voice/death1", "dog_damage", "dog_death", "avoice2/damage", "avoice2/death");
        host.Load();
        void Fields(ControllerBase c)
        {
            c.damagedSound = Spawn<RandomSoundPlayer>("damaged");
            c.deathSound = Spawn<RandomSoundPlayer>("death");
        }
        // The same two fields get a family chosen by type: AIController takes voice/,
        // GermanShepherd takes dog_ even though it derives from AIController, and SquadMember
        // takes avoice2/.
        var enemy = Spawn<AIController>("Enemy", Fields);
        var dog = Spawn<GermanShepherd>("Dog", Fields);
        var squad = Spawn<SquadMember>("Squad", Fields);
        Frames(1);
        Assert.Equal(new[] { "OGSR:voice/damage1", "OGSR:voice/death1" },
            new[] { enemy.damagedSound.clips[0].name, enemy.deathSound.clips[0].name });
        Assert.Equal(new[] { "OGSR:dog_damage", "OGSR:dog_death" },
            new[] { dog.damagedSound.clips[0].name, dog.deathSound.clips[0].name });
        Assert.Equal(new[] { "OGSR:avoice2/damage", "OGSR:avoice2/death" },
            new[] { squad.damagedSound.clips[0].name, squad.deathSound.clips[0].name });
    }

    [Fact]
    public void MusicScreensAndVoices_GetTheMissionsMusicTheFailVoiceOverAndEachPacksVoices()
    {
        using var host = new Host("music/calm01", "music/tension03", "briefing/mission1s", "briefing/mission1f",
            "avoice1/attack", "avoice2/attack");
        host.Load();
        var packs = new Il2CppSystem.Collections.Generic.List<SquadMemberVoicePack>();
        // Pack order picks the folder: the first pack takes avoice1 and the second avoice2.
        packs.Add(new SquadMemberVoicePack { attackMyTargetSound = Spawn<RandomSoundPlayer>("attack") });
        packs.Add(new SquadMemberVoicePack { attackMyTargetSound = Spawn<RandomSoundPlayer>("attack") });
        Spawn<GameManager>("Game", g => g.squadMemberVoicePacks = packs);
        var mission = Spawn<MissionManager>("Mission", m =>
        {
            m.missionIndex = 2;
            m.missionMusicObject = Spawn<RandomLoopingSoundPlayer>("music");
        });
        // These static fields are set before the frame in which the debriefing's Start runs; index
        // 0 with Fail picks briefing/mission1f rather than mission1s.
        DebriefingScreen.missionIndex = 0;
        DebriefingScreen.missionStatus = MissionManager.MissionStatus.Fail;
        var debrief = Spawn<DebriefingScreen>("Debriefing", d => d.voSound = Source("vo"));
        Frames(1);
        Assert.Equal(new[] { "OGSR:music/calm01", "OGSR:music/tension03" }, Names(mission.missionMusicObject.clips));
        Assert.Equal("OGSR:briefing/mission1f", debrief.voSound.clip.name);
        Assert.Equal(new[] { "OGSR:avoice1/attack", "OGSR:avoice2/attack" },
            new[] { packs[0].attackMyTargetSound.clips[0].name, packs[1].attackMyTargetSound.clips[0].name });
    }

    [Fact]
    public void LooseSpeakers_AreBoundByName30FramesLater_UnlessBoundByRole()
    {
        using var host = new Host("ambience/birds_forest_day1", "ambience/birds_forest_day2", "expl1");
        host.Load();
        // These frames run before the spawn; the speaker is still unbound 29 frames after it and
        // is bound at the 30th.
        Frames(40);
        var birds = Spawn<RandomSoundPlayer>("Birds_Forest_Day");
        // This player bears the same name, but as the barrel's explodeSound it gets expl1 by role
        // instead of the bird files.
        var barrel = Spawn<ExplodeWhenDamaged>("Barrel", x => x.explodeSound = Spawn<RandomSoundPlayer>("Birds_Forest_Day"));
        Frames(29);
        Assert.Null(birds.clips);
        Frames(1);
        Assert.Equal(new[] { "OGSR:ambience/birds_forest_day1", "OGSR:ambience/birds_forest_day2" }, Names(birds.clips));
        Assert.Equal(new[] { "OGSR:expl1" }, Names(barrel.explodeSound.clips));
    }

    [Fact]
    public void SceneChange_SwitchesGameClipsAndBindsVehicleRoles()
    {
        using var host = new Host("clicksound", "jeep_idlelp");
        host.Load();
        Frames(20);
        SceneManager.LoadScene("Mission02");
        var button = Source("ClickSound");
        var jeep = new GameObject("Jeep").transform;
        // The source's own clip is Loop_A; it is bound to jeep_idlelp through its parent
        // EngineIdle and its grandparent Jeep, which is attached only after creation.
        var engine = Source("Loop_A", parent: new GameObject("EngineIdle") { }.transform);
        engine.transform.parent.parent = jeep;
        Frames(20);
        Assert.Equal("OGSR:clicksound", button.clip.name);
        Assert.Equal("OGSR:jeep_idlelp", engine.clip.name);
    }

    [Fact]
    public void ClipStore_DecodesOffTheMainThread_FailsToNull_AndEvictsIdleClips()
    {
        using var host = new Host("long:4", "broken", "slow");
        var bank = new AudioBank();
        bank.Scan(host.BankDir, null);
        // Overwritten after the scan, so the bank still lists broken but its decode fails.
        File.WriteAllBytes(bank.Get("broken").FullPath, new byte[100]);
        var store = new ClipStore(bank, 1, null);
        // broken starts non-null so that the test can see the callback hand back null.
        AudioClip longClip = null, broken = Clip("not answered");
        store.Request(bank.Get("long"), c => longClip = c);
        store.Request(bank.Get("broken"), c => broken = c);
        Assert.True(FramesUntil(() => { store.PumpMainThread(); return longClip != null && broken == null; }));
        // Neither clip was decoded inline, and the broken one counts as one failure.
        Assert.Equal(("OGSR:long", 0, 1), (longClip.name, store.SyncDecodes, store.DecodeFailures));

        // After 25.5 s unused, the next pump evicts the long clip, which is then no longer
        // registered as the plug-in's.
        Thread.Sleep(25500);
        store.PumpMainThread();
        Assert.Equal((1, 0), (store.Evictions, store.LiveClips));
        Assert.False(ClipRegistry.IsOurs(longClip.Pointer));
        store.Shutdown();

        // A short clip that a worker is decoding (here from a pipe that holds it) is not decoded again inline.
        var slow = bank.Get("slow");
        byte[] wav = File.ReadAllBytes(slow.FullPath);
        File.Delete(slow.FullPath);
        // mkfifo turns the file into a named pipe, so this part needs a Unix system with mkfifo on
        // the path.
        System.Diagnostics.Process.Start("mkfifo", slow.FullPath).WaitForExit();
        store = new ClipStore(bank, 1L << 30, null);
        store.Prefetch(new[] { slow });
        // Opening a FIFO for writing blocks until a reader has it open, so this returns only once
        // the prefetch is reading the pipe.
        var pipe = new FileStream(slow.FullPath, FileMode.Open, FileAccess.Write);
        var writer = new Thread(() => { Thread.Sleep(300); pipe.Write(wav); pipe.Dispose(); });
        writer.Start();
        // While the worker waits on the pipe, GetImmediate answers null instead of decoding the
        // file a second time on this thread.
        Assert.Null(store.GetImmediate(slow));
        AudioClip slowClip = null;
        store.Request(slow, c => slowClip = c);
        Assert.True(FramesUntil(() => { store.PumpMainThread(); return slowClip != null; }));
        writer.Join();
        Assert.Equal((0, 0, 1), (store.SyncDecodes, store.DecodeFailures, store.LiveClips));
        store.Shutdown();
    }

    [Fact]
    public void Report_ShowsTheBankFiguresAndNames()
    {
        using var host = new Host("clicksound");
        host.Load();
        Source("UI").PlayOneShot(Clip("ClickSound"));
        Source("Remake_Whoosh").Play();
        // Quit sends OnApplicationQuit, and the report file is expected to exist after it.
        Engine.Quit();
        string report = File.ReadAllText(Path.Combine(PathOfReport(host)));
        // The report holds counts, each mapped name with its arrow, and each unmatched name
        // indented on its own.
        Assert.Contains("indexed         : 1 files", report);
        Assert.Contains("remap lookups", report);
        Assert.Contains("ClickSound  ->  clicksound", report);
        Assert.Contains("   Remake_Whoosh", report);
    }

    private static string PathOfReport(Host host) { return Path.Combine(host.PluginsDir, "OGSoundRemaster", "OGSoundRemaster.report.txt"); }

    [Fact]
    public void Unload_RemovesEveryHook()
    {
        using var host = new Host("clicksound");
        host.Load();
        host.Plugin.Unload();
        var ui = Source("ClickSound");
        ui.Play();
        Assert.Equal("ClickSound", Heard(ui));
    }
}

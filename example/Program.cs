// The host's part around the plug-in, played with the stand-ins of stubs/: the BepInEx loader
// loads it, the Unity engine runs frames, and the game sets up and plays a main menu and a mission.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.SceneManagement;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <plugins folder>");
    return 2;
}

// The loader: the plugins folder, then the class that the plug-in's BepInPlugin attribute marks.
Paths.PluginPath = Path.GetFullPath(args[0]);
Type pluginType = Assembly.Load("OGSoundRemaster").GetTypes()
    .First(t => t.GetCustomAttribute<BepInPlugin>() != null);
var plugin = (BasePlugin)Activator.CreateInstance(pluginType);
plugin.Load();

// The engine: frames at 60 a second.
void Frames(int count)
{
    for (int i = 0; i < count; i++) { Engine.RunFrame(1f / 60f); Thread.Sleep(2); }
}

// The game: silent clips of its own, sources that play them, and components woken once their
// fields are set, as a scene's objects are.
AudioClip Clip(string name) => AudioClip.Create(name, 22050, 1, 22050, false);
AudioSource Source(AudioClip clip, bool loop = false)
{
    var source = new GameObject(clip.name).AddComponent<AudioSource>();
    source.clip = clip;
    source.loop = loop;
    return source;
}
T Spawn<T>(string name, Action<T> setFields) where T : Component
{
    var go = new GameObject(name);
    go.SetActive(false);
    var component = go.AddComponent<T>();
    setFields(component);
    go.SetActive(true);
    return component;
}
void Heard(string gameClip, AudioSource source) =>
    Console.WriteLine("  " + gameClip + " -> " + source.Sounded[^1].Clip.name);

Frames(30);
Console.WriteLine("== main menu");
SceneManager.LoadScene("MainMenu");
var menu = Spawn<MainMenuScreen>("MainMenu", m => m.menuMusic = Source(Clip("Menu_Theme"), loop: true));
Frames(60);
menu.menuMusic.Play();
Heard("Menu_Theme", menu.menuMusic);
var ui = Source(Clip("UI"));
ui.PlayOneShot(Clip("ClickSound"));
Heard("ClickSound", ui);

Console.WriteLine("== mission");
SceneManager.LoadScene("Mission01");
Frames(30);
Spawn<PlayerController>("Player", p => { });
var mp40 = Spawn<WeaponMP40>("MP40", w => w.fireSound = Source(Clip("MP40_Shot"), loop: true));
Frames(30);
mp40.fireSound.Play();
Heard("MP40_Shot", mp40.fireSound);
var birds = Spawn<RandomSoundPlayer>("Birds_Forest_Day", p => { });
Frames(40);
Console.WriteLine("  RandomSoundPlayer " + birds.name + " holds " + (birds.clips == null ? "its own clips"
    : string.Join(", ", Enumerable.Range(0, birds.clips.Length).Select(i => birds.clips[i].name))));
var radio = Source(Clip("Remake_Whoosh"));
radio.Play();
Heard("Remake_Whoosh", radio);

Engine.Quit();
plugin.Unload();
foreach (string report in Directory.GetFiles(Paths.PluginPath, "OGSoundRemaster.report.txt", SearchOption.AllDirectories))
    Console.WriteLine("report: " + report);
return 0;

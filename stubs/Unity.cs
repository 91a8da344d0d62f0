// Stand-in for the Unity engine (UnityEngine.CoreModule and AudioModule as the game's IL2CPP
// interop exposes them): objects, components, audio clips and sources, and a plain engine loop.
// It renders and plays nothing; AudioSource records what would have sounded. The real game
// replaces it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = Interlocked.Increment(ref _nextInstanceId);
        private string _name = "";
        internal bool Destroyed;

        public Object() { Engine.Track(this); }
        public Object(IntPtr pointer) : base(pointer) { Engine.Track(this); }

        public virtual string name { get { return _name; } set { _name = value; } }

        public int GetInstanceID() { return _instanceId; }

        /// <summary>
        /// Takes effect at once, so the object equals null straight away; Unity delays the
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            obj.Destroyed = true;
            Engine.Untrack(obj);
            if (obj is GameObject go)
                foreach (var c in go.Components.ToArray()) Destroy(c);
            else if (obj is Component comp && !(comp.gameObject is null))
                comp.gameObject.Components.Remove(comp);
        }

        /// <summary>Unity's null rule: a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override int GetHashCode() { return _instanceId; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptAcrossScenes;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>As in Unity, a component added to an inactive object wakes when it is activated.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) foreach (var c in Components.ToArray()) Engine.Wake(c);
        }

        public T AddComponent<T>() where T : Component { return Engine.AddComponent<T>(this); }

        public T GetComponent<T>() where T : class { return Components.OfType<T>().FirstOrDefault(); }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        internal bool Woken;

        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject?.transform; } }

        public override string name
        {
            get { return gameObject?.name; }
            set { if (!(gameObject is null)) gameObject.name = value; }
        }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        private int _samples, _channels, _frequency;

        /// <summary>
        /// The stream argument is ignored and the samples are always held in memory; in Unity it
        /// makes a streamed clip whose data comes from a read callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, _samples = lengthSamples, _channels = channels, _frequency = frequency,
                _data = new float[(long)lengthSamples * channels],
            };
        }

        /// <summary>Keeps the samples; false for data that does not fit the clip.</summary>
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data is null || offsetSamples < 0 ||
                (long)offsetSamples * _channels + data.Values.Length > _data.Length) return false;
            Array.Copy(data.Values, 0, _data, (long)offsetSamples * _channels, data.Values.Length);
            return true;
        }

        public float length { get { return _frequency > 0 ? (float)_samples / _frequency : 0f; } }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>Stand-in only: each clip that sounded through this source, with its volume.</summary>
        public readonly List<(AudioClip Clip, float Volume)> Sounded = new List<(AudioClip, float)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play()
        {
            // isPlaying never returns to false here; in Unity it does once the clip ends or the
            // source stops.
            isPlaying = true;
            Sounded.Add((clip, 1f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip) { PlayOneShotHelper(this, clip, 1f); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale) { PlayOneShotHelper(this, clip, volumeScale); }

        public static void PlayOneShotHelper(AudioSource source, AudioClip clip, float volumeScale)
        {
            source.Sounded.Add((clip, volumeScale));
        }
    }

    public static class SystemInfo
    {
        public static int systemMemorySize
        {
            // Reports the memory that the .NET GC may use, in MB, which can differ from the system
            // RAM that Unity reports.
            get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type or a subclass of it.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        {
            var found = Engine.LiveObjects().Where(o => type.Managed.IsInstanceOfType(o)).ToArray();
            var arr = new Il2CppReferenceArray<Object>(found.Length);
            for (int i = 0; i < found.Length; i++) arr[i] = found[i];
            return arr;
        }
    }

    /// <summary>
    /// Stand-in only: the engine's part, for the example and the tests. AddComponent runs Awake,
    /// RunFrame runs Start once and then Update on each live MonoBehaviour, Quit runs
    /// OnApplicationQuit.
    /// </summary>
    public static class Engine
    {
        private static readonly List<Object> Live = new List<Object>();

        internal static void Track(Object o) { lock (Live) Live.Add(o); }
        internal static void Untrack(Object o) { lock (Live) Live.Remove(o); }
        internal static Object[] LiveObjects() { lock (Live) return Live.ToArray(); }

        internal static T AddComponent<T>(GameObject go) where T : Component
        {
            Type t = typeof(T);
            // Plug-in types exist in IL2CPP only once registered; the game's own types always do.
            if (t.Assembly != typeof(Engine).Assembly && !ClassInjector.IsRegistered(t))
                throw new InvalidOperationException(t.FullName + " is not registered in IL2CPP");
            ConstructorInfo byPointer = t.GetConstructor(new[] { typeof(IntPtr) });
            T c = byPointer != null
                ? (T)byPointer.Invoke(new object[] { Il2CppObjectBase.NewPointer() })
                : Activator.CreateInstance<T>();
            c.gameObject = go;
            go.Components.Add(c);
            if (go.activeSelf) Wake(c);
            return c;
        }

        internal static void Wake(Component c)
        {
            if (c.Woken || c.Destroyed) return;
            c.Woken = true;
            Send(c, "Awake");
        }

        /// <summary>Runs one frame of the given length in seconds.</summary>
        public static void RunFrame(float deltaSeconds)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaSeconds;
            foreach (var b in Behaviours())
            {
                if (b.Started || b.Destroyed) continue;
                b.Started = true;
                Send(b, "Start");
            }
            foreach (var b in Behaviours()) if (!b.Destroyed) Send(b, "Update");
        }

        public static void Quit()
        {
            foreach (var b in Behaviours()) Send(b, "OnApplicationQuit");
        }

        private static MonoBehaviour[] Behaviours()
        {
            // Tests activeSelf only; Unity runs Start and Update just for enabled behaviours on
            // objects active in the hierarchy, so there an inactive parent stops them.
            return LiveObjects().OfType<MonoBehaviour>().Where(b => b.gameObject.activeSelf).ToArray();
        }

        private static void Send(Object target, string message)
        {
            target.GetType()
                  .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                             null, Type.EmptyTypes, null)
                  ?.Invoke(target, null);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static string _active = "";

        public static Scene GetActiveScene() { return new Scene { name = _active }; }

        /// <summary>Destroys the scene's game objects (not those kept across scenes) and makes the named scene active.</summary>
        public static void LoadScene(string sceneName)
        {
            // The switch happens at once and loads no objects; Unity completes LoadScene in the
            // next frame.
            foreach (var go in Engine.LiveObjects().OfType<GameObject>())
                if (!go.KeptAcrossScenes) Object.Destroy(go);
            _active = sceneName;
        }
    }
}

// Stand-in for the Unity engine (assembly UnityEngine.CoreModule). Not Unity: only what the mod
// calls, with plain engine behaviour. Engine.Frame plays one frame (time moves on, Update on each
// behaviour, coroutines, then OnGUI); GUI.drawn is the screen that the last OnGUI pass drew.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 2, HideAndDontSave = 3 }

    public class Object
    {
        internal bool destroyed;
        public string name;
        public HideFlags hideFlags;

        /// <summary>Keeps the object's GameObject through Engine.LoadScene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? ((Component)target).gameObject;
            go.persistent = true;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in GameObject.live)
                foreach (Component c in go.components)
                    if (type.IsInstanceOfType(c)) found.Add(c);
            return found.ToArray();
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return base.Equals(other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Makes the component and runs its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour b) b.Call("Awake");
            return c;
        }

        public Component GetComponent(Type type) { return components.Find(type.IsInstanceOfType); }
        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }
        public T[] GetComponents<T>() where T : Component { return components.FindAll(c => c is T).ConvertAll(c => (T)c).ToArray(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return new Coroutine(this, routine); }

        /// <summary>Runs the named message method (Awake, Update, OnGUI, OnDestroy) if the class has one.</summary>
        internal void Call(string message)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // As in Unity, an exception is logged and the frame goes on.
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
                return;
            }
        }
    }

    public class ScriptableObject : Object { }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private int afterFrame = -1;
        private float until;

        /// <summary>Runs the routine up to its first yield at once, as Unity does.</summary>
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            running.Add(this);
            Step();
        }

        /// <summary>null waits for the next frame, WaitForSeconds until that time has passed.</summary>
        internal void Step()
        {
            if (owner == null) { running.Remove(this); return; }
            if (Engine.frameCount <= afterFrame || Time.time < until) return;
            bool more;
            try { more = routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine(e); more = false; }
            if (!more) { running.Remove(this); return; }
            afterFrame = Engine.frameCount;
            // Any yielded value other than WaitForSeconds waits a single frame here. Unity waits
            // for a yielded Coroutine or nested IEnumerator to finish.
            until = routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
        }
    }

    /// <summary>The stand-in's own driver: whoever plays the game calls Frame once a frame.</summary>
    public static class Engine
    {
        public static int frameCount { get; private set; }

        public static void Frame(float deltaTime)
        {
            frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Here realtimeSinceStartup moves on by exactly deltaTime each frame, while in Unity
            // it follows the wall clock.
            Time.realtimeSinceStartup += deltaTime;
            // Only Update and OnGUI are called here. Unlike Unity, Start and LateUpdate never run.
            foreach (MonoBehaviour b in Object.FindObjectsOfType(typeof(MonoBehaviour))) if (b.enabled) b.Call("Update");
            foreach (Coroutine c in Coroutine.running.ToArray()) c.Step();
            GUI.drawn.Clear();
            foreach (MonoBehaviour b in Object.FindObjectsOfType(typeof(MonoBehaviour))) if (b.enabled) b.Call("OnGUI");
        }

        public static void Frames(float seconds, float deltaTime)
        {
            for (float t = 0f; t < seconds - deltaTime / 2f; t += deltaTime) Frame(deltaTime);
        }

        /// <summary>Destroys every GameObject not kept by DontDestroyOnLoad.</summary>
        public static void LoadScene()
        {
            foreach (GameObject go in GameObject.live.ToArray())
            {
                if (go.persistent) continue;
                foreach (Component c in go.components)
                {
                    if (c is MonoBehaviour b) b.Call("OnDestroy");
                    c.destroyed = true;
                }
                go.destroyed = true;
                GameObject.live.Remove(go);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, while Unity gives the size of the actual window.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();
        /// <summary>The int form leaves out max, the float form takes it in.</summary>
        public static int Range(int min, int max) { return min < max ? rng.Next(min, max) : min; }
        public static float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }
    }

    /// <summary>Looks along +z from its position, with a 60 degree vertical view.</summary>
    public class Camera : Behaviour
    {
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            float half = (float)Math.Tan(Math.PI / 6.0);
            float aspect = (float)Screen.width / Screen.height;
            return new Vector3(0.5f + d.x / (d.z * half * aspect) / 2f, 0.5f + d.y / (d.z * half) / 2f, d.z);
        }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        /// <summary>What the current OnGUI pass drew.</summary>
        public static readonly List<(Rect position, string text)> drawn = new List<(Rect, string)>();
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { drawn.Add((position, text)); }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly HashSet<string> triggers = new HashSet<string>();
        public void SetBool(string name, bool value) { bools[name] = value; }
        public void SetTrigger(string name) { triggers.Add(name); }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return (float)samples / frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1f, time, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        /// <summary>Every clip that PlayOneShot played, in order.</summary>
        public readonly List<AudioClip> playedOneShots = new List<AudioClip>();

        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play only sets a flag here. isPlaying stays true until Stop, even for a clip that is not
        /// looping, while in Unity it turns false when the clip ends. playOnAwake is likewise never
        /// acted on, unlike Unity.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void PlayOneShot(AudioClip clip) { playedOneShots.Add(clip); }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour { }
}

namespace Unity.Collections
{
    public enum Allocator { None, Temp, TempJob, Persistent }
}

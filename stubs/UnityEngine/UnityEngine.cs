// Stand-in for the Unity engine, which is not rebuilt here. It holds only what the game's scripts,
// the Firebase stand-in and the start call, and a frame loop (Engine) that does the engine's part:
// Awake at once, Start before the next frame, coroutines, InvokeRepeating and OnApplicationQuit.
// In place of a renderer, what the screen would show is printed as lines. As in the engine, its API
// (Debug.Log aside) throws when called from another thread once the frame loop runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
        }

        // The stand-in loads no scene content, so nothing is unloaded and there is nothing to keep.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            Engine.MainThreadOnly("AddComponent");
            T component = new T { name = name, gameObject = this };
            if (component is MonoBehaviour behaviour) Engine.Add(behaviour);
            return component;
        }

        public void SetActive(bool value)
        {
            Engine.MainThreadOnly("SetActive");
            if (activeSelf != value) Engine.Show(name + (value ? " shown" : " hidden"));
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(string methodName) => StartCoroutine((IEnumerator)Engine.Call(this, methodName));

        public void StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.Repeat(this, methodName, time, repeatRate);

        public void CancelInvoke(string methodName) => Engine.Cancel(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>
    /// The engine's frame loop, in the stand-in only. It runs on the thread that calls Run; actions
    /// posted from other threads run at its next frame.
    /// </summary>
    public static class Engine
    {
        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
        }

        class Repeating
        {
            public MonoBehaviour owner;
            public string method;
            public double due;
            public float rate;
        }

        static readonly object gate = new object();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> starting = new List<MonoBehaviour>();
        static readonly List<Action> posted = new List<Action>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<Repeating> repeating = new List<Repeating>();
        static Thread mainThread;
        static bool quitting;

        static double Now => clock.Elapsed.TotalSeconds;

        static bool Alive(MonoBehaviour behaviour) => !behaviour.destroyed && !behaviour.gameObject.destroyed;

        internal static void Show(string line) => Console.WriteLine(line);

        internal static void MainThreadOnly(string member)
        {
            if (mainThread != null && Thread.CurrentThread != mainThread)
                throw new InvalidOperationException(member + " can only be called from the main thread");
        }

        /// <summary>Runs the action on the frame loop's thread at its next frame.</summary>
        public static void Post(Action action)
        {
            lock (gate) posted.Add(action);
        }

        /// <summary>Ends the frame loop after the actions posted before it.</summary>
        public static void Quit() => Post(() => quitting = true);

        public static void Run()
        {
            mainThread = Thread.CurrentThread;
            while (!quitting)
            {
                Frame();
                Thread.Sleep(15);
            }

            foreach (MonoBehaviour behaviour in Copy(behaviours, false))
                if (Alive(behaviour)) Guard(() => Call(behaviour, "OnApplicationQuit"));
        }

        static void Frame()
        {
            // Coroutines started during this frame are first resumed in the next one.
            List<Routine> resumed = Copy(routines, false);
            foreach (MonoBehaviour behaviour in Copy(starting, true))
                if (Alive(behaviour)) Guard(() => Call(behaviour, "Start"));
            foreach (Action action in Copy(posted, true)) Guard(action);
            foreach (Repeating invoke in Copy(repeating, false))
            {
                lock (gate)
                    if (invoke.due > Now || !repeating.Contains(invoke)) continue;
                invoke.due = Now + invoke.rate;
                if (Alive(invoke.owner)) Guard(() => Call(invoke.owner, invoke.method));
            }

            foreach (Routine routine in resumed)
            {
                if (!Alive(routine.owner))
                    lock (gate) routines.Remove(routine);
                else if (!(routine.body.Current is CustomYieldInstruction wait && wait.keepWaiting))
                    Step(routine);
            }
        }

        static List<T> Copy<T>(List<T> list, bool clear)
        {
            lock (gate)
            {
                List<T> copy = new List<T>(list);
                if (clear) list.Clear();
                return copy;
            }
        }

        // An exception ends only the routine, invoke or callback that threw it, and is logged.
        static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError((e as TargetInvocationException)?.InnerException ?? e);
            }
        }

        // Methods are found by name, private ones too, as the engine does.
        internal static object Call(MonoBehaviour behaviour, string method) =>
            behaviour.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, null);

        internal static void Add(MonoBehaviour behaviour)
        {
            lock (gate)
            {
                behaviours.Add(behaviour);
                starting.Add(behaviour);
            }

            Guard(() => Call(behaviour, "Awake"));
        }

        // A coroutine runs at once up to its first yield, as in the engine.
        internal static void Start(MonoBehaviour owner, IEnumerator body)
        {
            MainThreadOnly("StartCoroutine");
            Step(new Routine { owner = owner, body = body });
        }

        static void Step(Routine routine)
        {
            bool running = false;
            Guard(() => running = routine.body.MoveNext());
            lock (gate)
            {
                if (!running) routines.Remove(routine);
                else if (!routines.Contains(routine)) routines.Add(routine);
            }
        }

        internal static void Repeat(MonoBehaviour owner, string method, float time, float rate)
        {
            MainThreadOnly("InvokeRepeating");
            lock (gate) repeating.Add(new Repeating { owner = owner, method = method, due = Now + time, rate = rate });
        }

        internal static void Cancel(MonoBehaviour owner, string method)
        {
            MainThreadOnly("CancelInvoke");
            lock (gate) repeating.RemoveAll(invoke => invoke.owner == owner && invoke.method == method);
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    /// <summary>A real HTTP GET; on failure error is set and text stays empty.</summary>
    public class WWW : CustomYieldInstruction
    {
        static readonly HttpClient client = new HttpClient();
        public string text = string.Empty;
        public string error;
        volatile bool done;

        public WWW(string url)
        {
            Fetch(url);
        }

        async void Fetch(string url)
        {
            try
            {
                text = await client.GetStringAsync(url);
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            done = true;
        }

        public override bool keepWaiting => !done;
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Show("" + message);

        public static void LogError(object message) => Engine.Show("ERROR: " + message);
    }

    public static class JsonUtility
    {
        /// <summary>The object's public fields; a null string is written as "", as the engine does.</summary>
        public static string ToJson(object obj)
        {
            JsonObject json = new JsonObject();
            foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                json[field.Name] = JsonSerializer.SerializeToNode(
                    field.GetValue(obj) ?? (field.FieldType == typeof(string) ? "" : null), field.FieldType);
            return json.ToJsonString();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        public void PlayOneShot(AudioClip clip) => Engine.Show("Sound " + clip.name + " played");
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // Scenes are not written here: loading one only shows that it was loaded.
        public static void LoadScene(string sceneName)
        {
            Engine.MainThreadOnly("LoadScene");
            Engine.Show("Scene " + sceneName + " loaded");
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => calls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in calls) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        string shown = string.Empty;

        public string text
        {
            get => shown;
            set
            {
                Engine.MainThreadOnly("set_text");
                if (shown != value) Engine.Show(name + ": " + value);
                shown = value;
            }
        }
    }

    public class Button : MonoBehaviour
    {
        public Events.UnityEvent onClick = new Events.UnityEvent();
    }
}

// Stand-in for Firebase App, Auth and Realtime Database, which can't be had here. Auth is a sign-in
// service and only a plain stand-in: nobody signs in. The database does the real work: one JSON tree
// shared by every game instance on this machine, kept as an append-only log of writes in one file
// (the FIREBASE_DB_FILE setting, else <temp folder>/<database host>.jsonl). Each instance replays
// the log a few times a second and raises ValueChanged on the engine's main thread, once for each
// write that changes a watched path's value; ContinueWithOnMainThread runs its continuation there too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase
{
    public enum DependencyStatus
    {
        Available,
        UnavailableOther,
    }

    public class AppOptions
    {
        public Uri DatabaseUrl { get; set; }
        public string ApiKey { get; set; }
        public string AppId { get; set; }
        public string ProjectId { get; set; }
    }

    public class FirebaseApp
    {
        public static FirebaseApp DefaultInstance { get; } = new FirebaseApp();
        public AppOptions Options { get; private set; } = new AppOptions();

        /// <summary>
        /// The name is ignored and nothing is registered, so FirebaseDatabase.DefaultInstance still
        /// uses DefaultInstance's options, not these. Firebase keeps a created app under its name.
        /// </summary>
        public static FirebaseApp Create(AppOptions options, string name) => new FirebaseApp { Options = options };

        /// <summary>
        /// Always gives Available without checking anything, and FixDependenciesAsync does nothing.
        /// Firebase checks, and can repair, Google Play services on Android.
        /// </summary>
        public static DependencyStatus CheckDependencies() => DependencyStatus.Available;

        public static Task FixDependenciesAsync() => Task.CompletedTask;

        public static Task<DependencyStatus> CheckAndFixDependenciesAsync() => Task.FromResult(CheckDependencies());
    }
}

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        // The continuation runs on the engine's main thread, at its next frame.
        public static Task ContinueWithOnMainThread(this Task task, Action<Task> continuation) =>
            task.ContinueWith(done => Engine.Post(() => continuation(done)));

        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation) =>
            task.ContinueWith(done => Engine.Post(() => continuation(done)));
    }
}

namespace Firebase.Auth
{
    public class FirebaseAuth
    {
        public static FirebaseAuth DefaultInstance { get; } = new FirebaseAuth();

        public static FirebaseAuth GetAuth(FirebaseApp app) => new FirebaseAuth();

        // Nobody signs in through the stand-in: there is no user and the events never fire.
        public FirebaseUser CurrentUser => null;
        public event EventHandler StateChanged { add { } remove { } }
        public event EventHandler IdTokenChanged { add { } remove { } }
    }

    public class FirebaseUser
    {
        FirebaseUser()
        {
        }

        public Task<string> TokenAsync(bool forceRefresh) => throw new NotSupportedException("Nobody signs in here");
    }
}

namespace Firebase.Database
{
    public class FirebaseDatabase
    {
        class Listener
        {
            public string path;
            public DatabaseReference reference;
            public EventHandler<ValueChangedEventArgs> handler;
            public bool told;
            public string last;
        }

        // Replays the log and hands the events on, on the engine's main thread.
        class Dispatcher : MonoBehaviour
        {
            void Poll() => DefaultInstance.Dispatch();
        }

        static readonly Lazy<FirebaseDatabase> defaultInstance =
            new Lazy<FirebaseDatabase>(() => new FirebaseDatabase(FirebaseApp.DefaultInstance.Options.DatabaseUrl));

        readonly string file;
        readonly List<Listener> listeners = new List<Listener>();
        readonly List<(Listener, DataSnapshot)> events = new List<(Listener, DataSnapshot)>();
        JsonNode root;
        long replayed;

        FirebaseDatabase(Uri url)
        {
            file = Environment.GetEnvironmentVariable("FIREBASE_DB_FILE") ??
                   Path.Combine(Path.GetTempPath(), (url?.Host ?? "default") + ".jsonl");
            new GameObject("Firebase").AddComponent<Dispatcher>().InvokeRepeating("Poll", 0f, 0.1f);
        }

        public static FirebaseDatabase DefaultInstance => defaultInstance.Value;

        public DatabaseReference RootReference => GetReference("");

        public DatabaseReference GetReference(string path) => new DatabaseReference(this, path);

        public DatabaseReference GetReferenceFromUrl(string url) => GetReference(new Uri(url).AbsolutePath);

        /// <summary>
        /// Segments holding '.', '#', '$', '[' or ']' pass here, while Firebase rejects such paths.
        /// </summary>
        internal static string[] Keys(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        internal static JsonNode Find(JsonNode node, string path)
        {
            foreach (string key in Keys(path)) node = (node as JsonObject)?[key];
            return node;
        }

        // Writes lock the log file against every other instance while they append.
        FileStream Open(FileShare share)
        {
            while (true)
            {
                try
                {
                    return new FileStream(file, FileMode.OpenOrCreate,
                        share == FileShare.None ? FileAccess.ReadWrite : FileAccess.Read, share);
                }
                catch (IOException e) when (e.GetType() == typeof(IOException))
                {
                    Thread.Sleep(2);
                }
            }
        }

        // Applies the writes logged since the last replay, in order. The caller holds the lock.
        void Replay()
        {
            byte[] bytes;
            using (FileStream log = Open(FileShare.Read))
            {
                log.Position = replayed;
                bytes = new byte[log.Length - replayed];
                log.ReadExactly(bytes);
            }

            int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            replayed += end;
            foreach (string line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (KeyValuePair<string, JsonNode> change in (JsonObject)JsonNode.Parse(line))
                    Set(Keys(change.Key), change.Value?.DeepClone());
                foreach (Listener listener in listeners) Notify(listener);
            }
        }

        // A null or empty value drops its key and every parent that it leaves empty.
        void Set(string[] keys, JsonNode value)
        {
            if (value is JsonObject { Count: 0 }) value = null;
            if (keys.Length == 0)
                root = value;
            else if (value == null)
            {
                if (root is JsonObject top && Remove(top, keys, 0)) root = null;
            }
            else
            {
                if (!(root is JsonObject)) root = new JsonObject();
                JsonObject node = (JsonObject)root;
                for (int i = 0; i < keys.Length - 1; i++)
                {
                    if (!(node[keys[i]] is JsonObject child)) node[keys[i]] = child = new JsonObject();
                    node = child;
                }

                node[keys[keys.Length - 1]] = value;
            }
        }

        static bool Remove(JsonObject node, string[] keys, int i)
        {
            if (i == keys.Length - 1 || (node[keys[i]] is JsonObject child && Remove(child, keys, i + 1)))
                node.Remove(keys[i]);
            return node.Count == 0;
        }

        void Notify(Listener listener)
        {
            JsonNode value = Find(root, listener.path);
            string json = value?.ToJsonString();
            if (listener.told && json == listener.last) return;
            listener.told = true;
            listener.last = json;
            events.Add((listener, new DataSnapshot(value?.DeepClone())));
        }

        internal Task Write(JsonObject changes) => Task.Run(() =>
        {
            lock (this)
            {
                using (FileStream log = Open(FileShare.None))
                {
                    log.Seek(0, SeekOrigin.End);
                    log.Write(Encoding.UTF8.GetBytes(changes.ToJsonString() + "\n"));
                }

                Replay();
            }
        });

        internal DataSnapshot Read(string path)
        {
            lock (this)
            {
                Replay();
                return new DataSnapshot(Find(root, path)?.DeepClone());
            }
        }

        // The handler is first called with the current value, as Firebase does.
        internal void Listen(DatabaseReference reference, string path, EventHandler<ValueChangedEventArgs> handler)
        {
            lock (this)
            {
                Replay();
                Listener listener = new Listener { path = path, reference = reference, handler = handler };
                listeners.Add(listener);
                Notify(listener);
            }
        }

        internal void Unlisten(string path, EventHandler<ValueChangedEventArgs> handler)
        {
            lock (this) listeners.Remove(listeners.Find(listener => listener.path == path && listener.handler == handler));
        }

        void Dispatch()
        {
            List<(Listener, DataSnapshot)> due;
            lock (this)
            {
                Replay();
                due = new List<(Listener, DataSnapshot)>(events);
                events.Clear();
            }

            foreach ((Listener listener, DataSnapshot snapshot) in due)
            {
                // A handler removed by an earlier event is not called again.
                lock (this)
                    if (!listeners.Contains(listener)) continue;
                try
                {
                    listener.handler(listener.reference, new ValueChangedEventArgs(snapshot));
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError(e);
                }
            }
        }
    }

    public class DatabaseReference
    {
        readonly FirebaseDatabase database;
        readonly string path;

        internal DatabaseReference(FirebaseDatabase database, string path)
        {
            this.database = database;
            this.path = string.Join("/", FirebaseDatabase.Keys(path));
        }

        public DatabaseReference Child(string pathString) => new DatabaseReference(database, path + "/" + pathString);

        public Task<DataSnapshot> GetValueAsync() => Task.Run(() => database.Read(path));

        public Task SetValueAsync(object value) => SetRawJsonValueAsync(JsonSerializer.Serialize(value));

        public Task SetRawJsonValueAsync(string jsonValue) =>
            database.Write(new JsonObject { [path] = JsonNode.Parse(jsonValue) });

        public Task UpdateChildrenAsync(IDictionary<string, object> update)
        {
            JsonObject changes = new JsonObject();
            foreach (KeyValuePair<string, object> change in update)
                changes[path + "/" + change.Key] = JsonSerializer.SerializeToNode(change.Value);
            return database.Write(changes);
        }

        public Task RemoveValueAsync() => SetValueAsync(null);

        public event EventHandler<ValueChangedEventArgs> ValueChanged
        {
            add => database.Listen(this, path, value);
            remove => database.Unlisten(path, value);
        }
    }

    public class DataSnapshot
    {
        readonly JsonNode node;

        internal DataSnapshot(JsonNode node)
        {
            this.node = node;
        }

        public DataSnapshot Child(string path) => new DataSnapshot(FirebaseDatabase.Find(node, path));

        public long ChildrenCount => (node as JsonObject)?.Count ?? 0;

        /// <summary>A long, double, bool or string as stored, a Dictionary for an object, or null.</summary>
        public object Value => ToValue(node);

        static object ToValue(JsonNode node)
        {
            switch (node)
            {
                case JsonObject children:
                    return children.ToDictionary(child => child.Key, child => ToValue(child.Value));
                case JsonValue leaf when leaf.GetValueKind() == JsonValueKind.String:
                    return leaf.GetValue<string>();
                case JsonValue leaf when leaf.GetValueKind() == JsonValueKind.Number:
                    return leaf.TryGetValue(out long whole) ? (object)whole : leaf.GetValue<double>();
                case JsonValue leaf:
                    return leaf.GetValue<bool>();
                // A JSON array, such as one written by SetValueAsync with a list, gives null here,
                // with ChildrenCount 0 and null children. Firebase keeps an array as children
                // keyed 0, 1, 2 and gives back a List.
                default:
                    return null;
            }
        }
    }

    public class ValueChangedEventArgs : EventArgs
    {
        internal ValueChangedEventArgs(DataSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public DataSnapshot Snapshot { get; }

        // The stand-in has no access rules, so no read is refused.
        public DatabaseError DatabaseError { get; }
    }

    public class DatabaseError
    {
        public string Message { get; }
    }
}

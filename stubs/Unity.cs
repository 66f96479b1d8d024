// Stand-in for the Unity engine (UnityEngine, Unity.Collections): objects, components, a frame loop with
// coroutines, a clock and placeholder asset bundles. Not Unity: only what FennoLia and the other stand-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
    }
}

namespace UnityEngine
{
    /// <summary>
    /// This has no == operator, so Equals compares the fields exactly, unlike Unity's Vector3,
    /// whose == allows a small tolerance.
    /// </summary>
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
        }
    }

    /// <summary>
    /// Unlike Unity's Object, this does not overload ==, so a destroyed object still compares
    /// unequal to null; only the destroyed flag marks it.
    /// </summary>
    public class Object
    {
        private static int _nextInstanceId;
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private readonly int _instanceId = Interlocked.Increment(ref _nextInstanceId);

        internal bool destroyed;

        public string name { get; set; }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        /// <summary>
        /// Copies only the name, with "(Clone)" appended, and the position, unlike Unity's
        /// Instantiate, which also copies every component and child.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = original.transform.position;
            return copy;
        }

        /// <summary>Released at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed)
            {
                return;
            }
            obj.destroyed = true;
            PendingDestroy.Add(obj);
        }

        internal static void ReleaseDestroyed()
        {
            // What OnDestroy destroys goes too.
            while (PendingDestroy.Count > 0)
            {
                Object obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                obj.Release();
            }
        }

        internal virtual void Release()
        {
        }
    }

    public class Material : Object
    {
    }

    public class AnimationClip : Object
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public class GameObject : Object
    {
        /// <summary>Game objects in the scene; assets loaded from a bundle are not.</summary>
        private static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            if (inScene)
            {
                Scene.Add(this);
            }
        }

        public Transform transform { get; }

        public static GameObject Find(string name)
        {
            return Scene.FirstOrDefault(candidate => candidate.name == name);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            FrameLoop.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        internal static List<MonoBehaviour> LiveBehaviours()
        {
            return Scene.ToArray().SelectMany(gameObject => gameObject.components).OfType<MonoBehaviour>()
                .Where(behaviour => !behaviour.destroyed && !behaviour.gameObject.destroyed).ToList();
        }

        internal override void Release()
        {
            Scene.Remove(this);
            foreach (Component component in components.ToArray())
            {
                component.Release();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal override void Release()
        {
            destroyed = true;
            gameObject.components.Remove(this);
            FrameLoop.Call(this, "OnDestroy");
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator Routine;

        internal Coroutine(IEnumerator routine)
        {
            Routine = routine;
        }
    }

    public class MonoBehaviour : Component
    {
        private readonly List<Coroutine> _coroutines = new List<Coroutine>();

        internal bool started;

        /// <summary>Runs to the first yield now, then a step a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            _coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            _coroutines.Remove(routine);
        }

        internal void StepCoroutines()
        {
            _coroutines.ToList().ForEach(Step);
        }

        /// <summary>
        /// Whatever a coroutine yields, it resumes on the next frame, unlike Unity, which honours
        /// yield instructions such as WaitForSeconds.
        /// </summary>
        private void Step(Coroutine coroutine)
        {
            try
            {
                if (coroutine.Routine.MoveNext())
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                FrameLoop.LogException(ex);
            }
            _coroutines.Remove(coroutine);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static float _skipped;

        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds + _skipped; } }

        /// <summary>Stand-in only: moves the clock on as if that much time had passed.</summary>
        public static void Skip(float seconds)
        {
            _skipped += seconds;
        }
    }

    /// <summary>Stand-in only: the engine's frame. Start once, Update, coroutines, LateUpdate, then OnDestroy.</summary>
    public static class FrameLoop
    {
        public static void Step()
        {
            foreach (MonoBehaviour behaviour in GameObject.LiveBehaviours().Where(behaviour => !behaviour.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            GameObject.LiveBehaviours().ForEach(behaviour => Call(behaviour, "Update"));
            GameObject.LiveBehaviours().ForEach(behaviour => behaviour.StepCoroutines());
            GameObject.LiveBehaviours().ForEach(behaviour => Call(behaviour, "LateUpdate"));
            Object.ReleaseDestroyed();
        }

        public static void Run(float seconds)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            while (elapsed.Elapsed.TotalSeconds < seconds)
            {
                Step();
                Thread.Sleep(16);
            }
        }

        internal static void Call(Component component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                // As in Unity, one failing component does not stop the frame.
                LogException(ex.InnerException);
            }
        }

        internal static void LogException(Exception ex)
        {
            Console.WriteLine("[Error:Unity] " + ex);
        }
    }

    /// <summary>A placeholder bundle is a text file with one asset a line: "&lt;Type&gt; &lt;name&gt;".</summary>
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private readonly string _path;
        private readonly List<Object> _assets = new List<Object>();

        private AssetBundle(string path)
        {
            _path = path;
        }

        /// <summary>
        /// A missing file gives null silently here, while Unity also returns null but logs an
        /// error.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            string fullPath = Path.GetFullPath(path);
            if (Loaded.Any(bundle => bundle._path == fullPath))
            {
                Console.WriteLine("[Error:Unity] The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            if (!File.Exists(fullPath))
            {
                return null;
            }

            AssetBundle loaded = new AssetBundle(fullPath);
            foreach (string line in File.ReadAllLines(fullPath))
            {
                string[] row = line.Trim().Split(' ', 2);
                Object asset = row.Length < 2 ? null : CreateAsset(row[0], row[1].Trim());
                if (asset != null)
                {
                    loaded._assets.Add(asset);
                }
            }
            Loaded.Add(loaded);
            return loaded;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            return Loaded.ToArray();
        }

        /// <summary>
        /// The argument is ignored and bundles are only forgotten, unlike Unity, which with true
        /// also destroys the assets loaded from them.
        /// </summary>
        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            Loaded.Clear();
        }

        public bool Contains(string name)
        {
            return _assets.Any(asset => asset.name == name);
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return _assets.OfType<T>().FirstOrDefault(asset => asset.name == name);
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return _assets.OfType<T>().ToArray();
        }

        private static Object CreateAsset(string type, string name)
        {
            switch (type)
            {
                case "GameObject":
                    return new GameObject(name, false);
                case "Material":
                    return new Material { name = name };
                case "AnimationClip":
                    return new AnimationClip { name = name };
                default:
                    return null;
            }
        }
    }
}

// Stand-in for Unity's engine services that the project's files call: logging, application
// paths, settings, time, math structs, attributes, JSON and Resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object s_lock = new object();
        /// <summary>Every line logged since the host last cleared it.</summary>
        internal static readonly List<string> history = new List<string>();

        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);

        static void Write(string kind, object message)
        {
            string line = $"[{kind}] {message}";
            lock (s_lock)
            {
                history.Add(line);
                Console.WriteLine(line);
            }
        }
    }

    public static class Application
    {
        /// <summary>The project's Assets folder; the project folder is the working directory, as in Unity.</summary>
        public static string dataPath => Path.GetFullPath("Assets").Replace('\\', '/');
    }

    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        /// <summary>
        /// Reads only this in-memory table, which the host fills, where Unity reads preferences
        /// saved between sessions.
        /// </summary>
        public static int GetInt(string key, int defaultValue) => ints.TryGetValue(key, out int value) ? value : defaultValue;
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
    }

    public static class Time
    {
        /// <summary>
        /// Stays at 0.02 unless the host sets it; Unity measures each frame's time.
        /// </summary>
        static float s_deltaTime = 0.02f;

        public static float deltaTime
        {
            get { UnityThread.Check("get_deltaTime"); return s_deltaTime; }
            internal set { s_deltaTime = value; }
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public partial struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; } = RuntimeInitializeLoadType.AfterSceneLoad;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    public static class JsonUtility
    {
        // Like Unity's serializer: public fields only, no properties.
        static readonly JsonSerializerOptions s_options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        foreach (var property in info.Properties.Where(p => p.AttributeProvider is PropertyInfo).ToList())
                            info.Properties.Remove(property);
                    }
                }
            }
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        /// <summary>
        /// Only public fields are written, where Unity also serializes private fields marked
        /// SerializeField.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions(s_options) { WriteIndented = prettyPrint });

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, s_options);
    }

    public static class Resources
    {
        /// <summary>Finds the asset in any Resources folder under Assets, by its path without extension.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!Directory.Exists(Application.dataPath))
                return null;
            foreach (string folder in Directory.EnumerateDirectories(Application.dataPath, "Resources", SearchOption.AllDirectories))
            {
                foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    string relative = Path.GetRelativePath(folder, file).Replace('\\', '/');
                    if (file.EndsWith(".meta") || relative.Substring(0, relative.Length - Path.GetExtension(relative).Length) != path)
                        continue;
                    if (typeof(T).IsAssignableFrom(typeof(TextAsset)))
                        return (T)(Object)new TextAsset(File.ReadAllText(file)) { name = Path.GetFileNameWithoutExtension(file) };
                    // Any other type gets a new default instance and the file's contents go
                    // unused, where Unity loads the stored asset.
                    if (typeof(T).GetConstructor(Type.EmptyTypes) != null)
                        return (T)Activator.CreateInstance(typeof(T));
                }
            }
            return null;
        }
    }
}

// Stand-in for the Unity engine's services (logging, time, settings, input, physics queries,
// JSON, resources). Physics answers "no hit"; JsonUtility hands on to System.Text.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Engine services kept in process: log messages go out only through
    /// Application.logMessageReceived, time moves only through Advance, and assets and bundles come
    /// from lists filled by callers.
    /// </summary>
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum CursorLockMode { None, Locked }
    public enum QueryTriggerInteraction { UseGlobal }
    public enum ForceMode { Force, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { Interpolate }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
    }

    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; }
        public ILogHandler logHandler { get; set; }
        public void LogFormat(LogType logType, Object context, string format, params object[] args) => logHandler?.LogFormat(logType, context, format, args);
        public void LogException(Exception exception, Object context) => logHandler?.LogException(exception, context);
        public void Log(LogType logType, object message) => LogFormat(logType, null, "{0}", message);
    }

    /// <summary>The default handler writes to the console, as the player log would.</summary>
    /// Like the engine's own handler, it raises Application.logMessageReceived for each message.
    internal sealed class ConsoleLogHandler : ILogHandler
    {
        /// <summary>
        /// Unlike Unity's handler, nothing is written out here, and messages reach only subscribers
        /// of logMessageReceived.
        /// </summary>
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
            => Application.RaiseLog(args == null || args.Length == 0 ? format : string.Format(format, args), "", logType);
        public void LogException(Exception exception, Object context) => Application.RaiseLog(exception.Message, exception.StackTrace, LogType.Exception);
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger(new ConsoleLogHandler());
        public static void Log(object message) => unityLogger.LogFormat(LogType.Log, null, "{0}", message);
        public static void LogWarning(object message) => unityLogger.LogFormat(LogType.Warning, null, "{0}", message);
        public static void LogError(object message) => unityLogger.LogFormat(LogType.Error, null, "{0}", message);
        public static void LogException(Exception exception) => unityLogger.LogException(exception, null);
    }

    public static class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// Stays at 1/60 until Advance sets it, unlike Unity, which measures each frame.
        /// </summary>
        public static float deltaTime { get; private set; } = 1f / 60f;
        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += deltaTime;
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// Always true, unlike Unity in edit mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    public static class QualitySettings
    {
        public static int asyncUploadBufferSize { get; set; } = 4;
        public static int asyncUploadTimeSlice { get; set; } = 2;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public struct LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "Room",
            "Colliders", "Triggers", "Props", "InteractableObject", "ScanNode", "Enemies", "PlayerRagdoll", "Unused", "MapHazards", "EnemiesNotRendered",
            "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "Vehicle", "", "", "" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    /// <summary>There is no physics world in the stand-in: every query reports no hit.</summary>
    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => false;
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => new RaycastHit[0];
    }

    /// <summary>Hands on to System.Text.Json, with public fields, as Unity's serializer reads them.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json also reads and writes public properties under these options, which
        /// Unity's serializer skips.
        /// </summary>
        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { IncludeFields = true };
        private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Plain);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Plain);
        public static object FromJson(string json, Type type) => JsonSerializer.Deserialize(json, type, Plain);
    }

    /// <summary>Assets the stand-in knows of: anything a caller registers with Resources.Add.</summary>
    public static class Resources
    {
        internal static readonly List<Object> Assets = new List<Object>();
        public static void Add(Object asset) { if (!Assets.Contains(asset)) Assets.Add(asset); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindObjectsOfType(type, true);
        /// <summary>
        /// Matches an asset registered with Add by its name, not a Resources folder path as in
        /// Unity.
        /// </summary>
        public static T Load<T>(string path) where T : Object => Assets.OfType<T>().FirstOrDefault(a => a.name == path);
    }

    public class AsyncOperation : YieldInstruction
    {
        public int priority { get; set; }
    }

    public class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        public string path { get; private set; }
        public static AssetBundle LoadFromFile(string path)
        {
            if (!System.IO.File.Exists(path)) return null;
            var b = new AssetBundle { path = path, name = System.IO.Path.GetFileName(path) };
            Loaded.Add(b);
            return b;
        }
        /// <summary>
        /// The crc and offset are ignored, unlike Unity, which checks the crc and reads from the
        /// offset.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path);
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset) => LoadFromFile(path);
        /// <summary>
        /// Completes at once, with assetBundle already set on the returned request.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => LoadFromFileAsync(path);
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset) => LoadFromFileAsync(path);
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.ToArray();
        /// <summary>
        /// Always null here, while Unity loads the named asset from the bundle.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => null;
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; set; }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}

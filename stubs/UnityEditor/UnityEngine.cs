// Stand-in for the Unity editor's UnityEngine API, which cannot run here: only the members that
// src/ calls, working on a project folder as ../../../shared/UNITY-STANDIN.md lays it out.
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// The object's serialized fields, which SerializedObject reads; null where it has none.
        /// </summary>
        internal JsonObject SerializedData;
    }

    public class ScriptableObject : Object
    {
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class JsonUtility
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// The JSON of the object's public fields.
        /// </summary>
        public static string ToJson(object obj)
        {
            var json = new JsonObject();
            foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                json[field.Name] = JsonSerializer.SerializeToNode(field.GetValue(obj), field.FieldType, Options);
            return json.ToJsonString();
        }
    }

    public static class Application
    {
        public static string dataPath => Directory.GetCurrentDirectory().Replace('\\', '/') + "/Assets";

        public static string productName => UnityEditor.PlayerSettings.productName;

        public static string unityVersion => "standin-1.0";
    }
}

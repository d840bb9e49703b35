// Stand-in for the Unity editor's UnityEditor API, which cannot run here: only the members that
// src/ calls, working on a project folder as ../../../shared/UNITY-STANDIN.md lays it out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using UnityEditor.Build.Reporting;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public enum BuildTarget
    {
        iOS = 9,
        Android = 13,
        WebGL = 20,
        StandaloneLinux64 = 24
    }

    /// <summary>
    /// An asset's id: Unity's 32 hex digits.
    /// </summary>
    [JsonConverter(typeof(GUIDConverter))]
    public struct GUID
    {
        private readonly string hex;

        internal GUID(string hex)
        {
            this.hex = hex;
        }

        public override string ToString() => hex;

        private class GUIDConverter : JsonConverter<GUID>
        {
            public override GUID Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new GUID(reader.GetString());

            public override void Write(Utf8JsonWriter writer, GUID value, JsonSerializerOptions options) => writer.WriteStringValue(value.hex);
        }
    }

    public static class PlayerSettings
    {
        public static string companyName => ReadProjectSetting("companyName") ?? "DefaultCompany";

        public static string productName => ReadProjectSetting("productName") ?? Path.GetFileName(Directory.GetCurrentDirectory());

        /// <summary>
        /// The value of the line "key: value" in ProjectSettings/ProjectSettings.asset, or null.
        /// </summary>
        private static string ReadProjectSetting(string key)
        {
            const string settingsPath = "ProjectSettings/ProjectSettings.asset";
            if (!File.Exists(settingsPath))
                return null;

            return File.ReadAllLines(settingsPath).Select(line => line.Trim())
                .Where(line => line.StartsWith(key + ":", StringComparison.Ordinal))
                .Select(line => line.Substring(key.Length + 1).Trim()).FirstOrDefault();
        }
    }

    public static class EditorUserBuildSettings
    {
        /// <summary>
        /// The editor's -buildTarget argument, else StandaloneLinux64.
        /// </summary>
        public static BuildTarget activeBuildTarget
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                int index = Array.IndexOf(args, "-buildTarget");
                if (index < 0 || index + 1 >= args.Length)
                    return BuildTarget.StandaloneLinux64;

                return Enum.Parse<BuildTarget>(args[index + 1], true);
            }
        }
    }

    public static class AssetDatabase
    {
        private static readonly Dictionary<string, string> pathsByGuid = new Dictionary<string, string>();

        /// <summary>
        /// Writes the .meta files of the asset and of its folder, as the editor does on import.
        /// </summary>
        public static void ImportAsset(string path)
        {
            if (!File.Exists(path))
                return;

            foreach (string imported in new[] { path, Path.GetDirectoryName(path) })
            {
                if (!File.Exists(imported + ".meta"))
                    File.WriteAllText(imported + ".meta", "guid: " + GuidOf(imported) + "\n");
            }
        }

        /// <summary>
        /// A .buildreport file is read as a BuildReport, an .asset file as the settings object
        /// whose type its first line names; anything else, or a missing file, gives null.
        /// </summary>
        public static T LoadAssetAtPath<T>(string assetPath) where T : Object
        {
            if (!File.Exists(assetPath))
                return null;

            if (assetPath.EndsWith(".buildreport", StringComparison.Ordinal))
                return BuildReport.Load(assetPath) as T;

            if (assetPath.EndsWith(".asset", StringComparison.Ordinal))
                return LoadSettings(assetPath) as T;

            return null;
        }

        private static Object LoadSettings(string assetPath)
        {
            string[] lines = File.ReadAllLines(assetPath);
            string typeName = lines[0].Trim();
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeName)).FirstOrDefault(found => found != null);
            if (type == null)
                return null;

            return (Object)JsonSerializer.Deserialize(string.Join("\n", lines.Skip(1)), type, JsonUtility.Options);
        }

        /// <summary>
        /// Only "t:ScriptableObject" is known: an id for each .asset file under Assets/.
        /// </summary>
        public static string[] FindAssets(string filter)
        {
            if (filter != "t:ScriptableObject")
                throw new NotSupportedException("The stand-in finds only t:ScriptableObject, not " + filter);

            if (!Directory.Exists("Assets"))
                return new string[0];

            var guids = new List<string>();
            foreach (string file in Directory.GetFiles("Assets", "*.asset", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal))
            {
                string assetPath = file.Replace('\\', '/');
                string guid = GuidOf(assetPath);
                pathsByGuid[guid] = assetPath;
                guids.Add(guid);
            }
            return guids.ToArray();
        }

        public static string GUIDToAssetPath(string guid)
        {
            return pathsByGuid.TryGetValue(guid, out string assetPath) ? assetPath : string.Empty;
        }

        private static string GuidOf(string assetPath)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(assetPath))).ToLowerInvariant();
        }
    }

    public class AssetImporter : Object
    {
        /// <summary>
        /// The importer that the file's extension calls for; null for an empty path or a file
        /// that isn't there.
        /// </summary>
        public static AssetImporter GetAtPath(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".tga":
                case ".psd":
                    return new TextureImporter();
                case ".wav":
                case ".mp3":
                case ".ogg":
                    return new AudioImporter();
                case ".fbx":
                case ".obj":
                    return new ModelImporter();
                default:
                    return new DefaultImporter();
            }
        }
    }

    public class TextureImporter : AssetImporter
    {
    }

    public class AudioImporter : AssetImporter
    {
    }

    public class ModelImporter : AssetImporter
    {
    }

    public class DefaultImporter : AssetImporter
    {
    }

    public class SerializedObject
    {
        private readonly JsonObject data;

        public SerializedObject(Object obj)
        {
            data = obj.SerializedData;
        }

        public SerializedProperty FindProperty(string propertyPath)
        {
            return SerializedProperty.Of(data?[propertyPath]);
        }
    }

    /// <summary>
    /// One serialized value: an array, an object reference or a plain value.
    /// </summary>
    public class SerializedProperty
    {
        private readonly JsonNode node;

        private SerializedProperty(JsonNode node)
        {
            this.node = node;
        }

        internal static SerializedProperty Of(JsonNode node)
        {
            return node == null ? null : new SerializedProperty(node);
        }

        public int arraySize => node.AsArray().Count;

        public SerializedProperty GetArrayElementAtIndex(int index) => new SerializedProperty(node.AsArray()[index]);

        /// <summary>
        /// The referenced object, a report appendix's PackedAssets; null for a null reference.
        /// </summary>
        public Object objectReferenceValue => node is JsonObject data ? new PackedAssets { SerializedData = data } : null;

        public string stringValue => node.GetValue<string>();

        public int intValue => node.GetValue<int>();

        public SerializedProperty FindPropertyRelative(string relativePropertyPath) => Of(node[relativePropertyPath]);
    }
}

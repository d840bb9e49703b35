// Stand-in for the Unity editor's UnityEditor.Build.Reporting API, which cannot run here: only the
// members that src/ calls. A build report is the JSON file that ../../../shared/UNITY-STANDIN.md shows.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor.Build.Reporting
{
    public enum BuildResult
    {
        Unknown = 0,
        Succeeded = 1,
        Failed = 2,
        Cancelled = 3
    }

    [Flags]
    public enum BuildOptions
    {
        None = 0,
        Development = 1
    }

    /// <summary>
    /// A report appendix: one packed file and the assets in it.
    /// </summary>
    public class PackedAssets : Object
    {
    }

    public class BuildReport : Object
    {
        public BuildSummary summary;

        public BuildStep[] steps = new BuildStep[0];

        [JsonInclude]
        internal BuildFile[] files = new BuildFile[0];

        public BuildFile[] GetFiles() => files;

        /// <summary>
        /// Reads a report file; a file that isn't a report's JSON throws.
        /// </summary>
        internal static BuildReport Load(string path)
        {
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException("Not a build report: " + path);
            BuildReport report = root.Deserialize<BuildReport>(JsonUtility.Options);
            report.SerializedData = root;
            return report;
        }
    }

    public class BuildSummary
    {
        public BuildTarget platform;
        public BuildResult result;
        public string outputPath;
        public GUID guid;
        public DateTime buildStartedAt;
        public TimeSpan totalTime;
        public ulong totalSize;
        public BuildOptions options;
    }

    public class BuildStep
    {
        public string name;
        public int depth;
        public TimeSpan duration;
        public BuildStepMessage[] messages = new BuildStepMessage[0];
    }

    public class BuildStepMessage
    {
        public LogType type;
        public string content;
    }

    public class BuildFile
    {
        public string path;
        public ulong size;
    }
}

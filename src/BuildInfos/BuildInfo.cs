using UnityEngine;

namespace BuildInfos
{
    /// <summary>
    /// Collected details of one build, gathered for the build report.
    /// </summary>
    class BuildInfo
    {
        public string ProductName;
        public string CompanyName;
        public string OutputPath;
        public ScriptableObject Settings;
        public string Version;
        public string BuildTarget;
        public string ReportPath;
        /// <summary>
        /// The compressed code and data files found in the output folder, with their sizes.
        /// </summary>
        public BuildFileSets.BuildFileSet FileSet;
    }
}

using UnityEngine;

namespace BuildInfos
{
    /// <summary>
    /// The settings of one mini-game channel (WX or DY), read from its ScriptableObject.
    /// </summary>
    class BuildInfo
    {
        public string PlatformName;
        public string SettingsTypeName;
        public string OutputPath;
        public ScriptableObject Settings;
        public string AppId;
        public string ConfigJson;
        public string ExportPath;
        /// <summary>
        /// The compressed code and data files found in the output folder, with their sizes.
        /// </summary>
        public BuildFileSets.BuildFileSet FileSet;
    }
}

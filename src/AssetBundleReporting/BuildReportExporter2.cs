using System;
using System.IO;
using BuildInfos;
using CommandLineSettings;
using Files;
using Paths;
using UnityEditor;
using UnityEditor.Build.Reporting;
using UnityEngine;
using WELVANO.BuildReportSDK;
using WELVANO.BuildReportSDK.MiniGame;
using WELVANO.BuildReportSDK.Mobile;
using Object = UnityEngine.Object;

namespace AssetBundleReporting
{
    internal class BuildReportExporter2 : SingletonBase<BuildReportExporter2>
    {
        public enum BundlePathSourceTag
        {
            Unkonwn,
            FromUnityAPI,
            FromPipelineArg
        }

        /// <summary>
        /// Cast from a raw enum value so the mini-game platform can be compared even where
        /// UnityEditor has no named member for it.
        /// </summary>
        private const UnityEditor.BuildTarget MiniGameBuildTarget = (UnityEditor.BuildTarget)47;

        public string OutputDirectory;
        public BuildReport BuildReport;
        public Object LoadedReportAsset;
        public UnityEditor.BuildTarget BuildTarget;
        public bool IsReportPending;
        public MobileAppendix ReportGuidLink;
        public string BundlePath;
        public bool IsBundlePathValid;
        public BundlePathSourceTag BundlePathSource;
        public MobileBundleType MobileBundleType;
        public bool HasScriptableObjects;
        public bool IsReportCopied;
        private BuildInfo wxChannelCombineInfo;
        private BuildInfo xChannelCombineInfo;
        public BuildInfo ActivePlatformSettings;

        /// <summary>
        /// Rebuilds the channel descriptors each time, because OnFinish nulls them and
        /// ExportBuildReport would otherwise dereference null on web targets.
        /// </summary>
        public override void OnPrepare()
        {
            MobileBundleType = MobileBundleType.Unknown;
            BundlePathSource = BundlePathSourceTag.Unkonwn;
            BuildReport = null;
            IsBundlePathValid = false;
            wxChannelCombineInfo = new BuildInfo() { ProductName = "WX", CompanyName = "WeChatWASM.WXEditorScriptObject", OutputPath = "webgl" };
            xChannelCombineInfo = new BuildInfo() { ProductName = "DY", CompanyName = "TTSDK.Tool.StarkBuilderSettings", OutputPath = "" };
            ActivePlatformSettings = null;
            HasScriptableObjects = false;
            IsReportCopied = false;
        }

        public void ExportBuildReport()
        {
            OutputDirectory = BuildReportHelpers.GetReportDirectory();
            string reportPath = "Library/LastBuild.buildreport";
            if (!File.Exists(reportPath))
            {
                // A marker file written before throwing lets a calling pipeline detect the missing
                // report without parsing the log.
                StreamWriter cmdPipeBuildReportNotFound = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(OutputDirectory + "BuildReportNotFound");
                cmdPipeBuildReportNotFound.WriteLine("BuildReportNotFound");
                cmdPipeBuildReportNotFound.Flush();
                throw new Exception("LastBuild.buildreport not found!");
            }
            DateTime buildReportWriteTime = File.GetLastWriteTime("Library/LastBuild.buildreport");
            // The write time of the source report names the copy, so rebuilding over the same
            // report overwrites rather than duplicates, as both copies pass overwrite true.
            // Example: a report written at 14:05:09 on 3 March 2024 gives
            // "Build_2024-03-Mar-14-05-09.buildreport" (day before month name).
            string buildReportName = "Build_" + buildReportWriteTime.ToString("yyyy-dd-MMM-HH-mm-ss") + ".buildreport";
            // The asset path and the data path are expected to point at the same folder through
            // two routes: the file is copied via the filesystem path, then imported by its asset
            // path.
            string buildReportAssetPath = BuildReportHelpers.EnsureAssetTempFolder() + buildReportName;
            string buildReportFullName = BuildReportHelpers.EnsureDataTempFolder() + buildReportName;
            File.Copy("Library/LastBuild.buildreport", OutputDirectory + buildReportName, true);
            // The copy must exist on disk before ImportAsset, or the asset database has nothing to
            // import and LoadAssetAtPath returns null.
            File.Copy("Library/LastBuild.buildreport", buildReportFullName, true);

            try
            {
                AssetDatabase.ImportAsset(buildReportAssetPath);
                BuildReport = AssetDatabase.LoadAssetAtPath<BuildReport>(buildReportAssetPath);
                LoadedReportAsset = AssetDatabase.LoadAssetAtPath<Object>(buildReportAssetPath);
            }
            catch (Exception)
            {
                // The marker is written, then the original exception is rethrown unchanged.
                StreamWriter cmdPipeBuildReportLoadFailed = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(OutputDirectory + "BuildReportLoadFailed");
                cmdPipeBuildReportLoadFailed.WriteLine("BuildReportLoadFailed");
                cmdPipeBuildReportLoadFailed.Flush();
                throw;
            }

            // A null BuildReport from a failed load is not caught above and throws here.
            if (BuildReport.steps.Length != 0)
            {
                var step = BuildReport.steps[0];
                // Only the first step is inspected; a bundle build whose first step has another
                // name leaves IsReportCopied false.
                if (step.name != null && step.name.Contains("Asset Bundles"))
                    IsReportCopied = true;
            }

            BuildTarget = BuildReport.summary.platform;
            if (BuildTarget == BuildTarget.Android || BuildTarget == BuildTarget.iOS)
            {
                IsReportPending = true;
                if (BuildTarget == BuildTarget.Android)
                    BundlePath = SingletonBase<CommandLineConfig>.Instance.androidBundlePath;
                else if (BuildTarget == BuildTarget.iOS)
                    BundlePath = SingletonBase<CommandLineConfig>.Instance.loggedBundlePath;

                // On mobile the command-line path is preferred; an empty or missing one falls back
                // to the Unity output path, and the source tag records which was used.
                if (string.IsNullOrEmpty(BundlePath))
                {
                    Debug.Log("Not Set Bundle Path");
                    BundlePath = BuildReport.summary.outputPath;
                    BundlePathSource = BundlePathSourceTag.FromUnityAPI;
                }
                else if (!File.Exists(BundlePath))
                {
                    Debug.LogWarning("BundlePath From PipelineArg NotFound: " + BundlePath);
                    BundlePath = BuildReport.summary.outputPath;
                    BundlePathSource = BundlePathSourceTag.FromUnityAPI;
                }
                else
                {
                    BundlePathSource = BundlePathSourceTag.FromPipelineArg;
                }

                // Rechecks existence after the fallback, since the Unity output path may itself be
                // empty or absent; a GUID link is created only for an existing file.
                if (!string.IsNullOrEmpty(BundlePath) && File.Exists(BundlePath))
                {
                    IsBundlePathValid = true;
                    // Only a file, not a directory, passes File.Exists, so a folder output path on
                    // mobile never gets a link.
                    ReportGuidLink = MobileHelper.GenerateMobileAppendix(BundlePath, BuildReport.summary.guid.ToString());
                }
                else if (string.IsNullOrEmpty(BundlePath))
                {
                    IsBundlePathValid = false;
                    Debug.LogWarning("BundlePath Is Null");
                }
                else
                {
                    IsBundlePathValid = false;
                    Debug.LogWarning("BundlePath NotFound: [" + BundlePathSource.ToString() + "]" + BundlePath);
                }
            }
            else if (BuildTarget == BuildTarget.WebGL || BuildTarget == MiniGameBuildTarget)
            {
                BundlePath = BuildReport.summary.outputPath;
                BundlePathSource = BundlePathSourceTag.FromUnityAPI;
                LoadAssetDatabaseBundleConfig(wxChannelCombineInfo);
                LoadAssetDatabaseBundleConfig(xChannelCombineInfo);

                // WX is tested first, so when both channel export paths occur in the output path,
                // WX settings win.
                if (!string.IsNullOrEmpty(wxChannelCombineInfo.ReportPath) && BundlePath.Contains(wxChannelCombineInfo.ReportPath))
                    ActivePlatformSettings = wxChannelCombineInfo;
                else if (!string.IsNullOrEmpty(xChannelCombineInfo.ReportPath) && BundlePath.Contains(xChannelCombineInfo.ReportPath))
                    ActivePlatformSettings = xChannelCombineInfo;

                // Both channel loads must run before this check, since it reads the flag the loads
                // set and the ReportPath each one filled in.
                if (HasScriptableObjects && !IsReportCopied && ActivePlatformSettings != null)
                {
                    if (!string.IsNullOrEmpty(ActivePlatformSettings.Version))
                        ActivePlatformSettings.FileSet = MiniGameHelper.CreateBuildFileSet(ActivePlatformSettings.ReportPath, ActivePlatformSettings.OutputPath);
                }
            }
            else
            {
                BundlePath = BuildReport.summary.outputPath;
                BundlePathSource = BundlePathSourceTag.FromUnityAPI;
            }

            // 临时文件删除
            string tempFileDel = BuildReportHelpers.EnsureAssetTempFolder();
            // Drops the trailing separator so the sibling ".meta" file name can be formed; assumes
            // the folder path ends with exactly one separator character.
            tempFileDel = tempFileDel.Substring(0, tempFileDel.Length - 1);
            // Deletes the imported report copy along with the folder; BuildReport still references
            // the already loaded object.
            Directory.Delete(tempFileDel, true);
            File.Delete(tempFileDel + ".meta");
        }

        private void LoadAssetDatabaseBundleConfig(BuildInfo channelInfoXScriptableObject)
        {
            var bundleConfigFinds = AssetDatabase.FindAssets("t:ScriptableObject");

            foreach (var bundleCfgFind in bundleConfigFinds)
            {
                var allAssetPaths = AssetDatabase.GUIDToAssetPath(bundleCfgFind);

                try
                {
                    // Settings holds each ScriptableObject in turn; the loop stops at the matched
                    // channel settings, so they stay in it.
                    channelInfoXScriptableObject.Settings = AssetDatabase.LoadAssetAtPath<ScriptableObject>(allAssetPaths);
                }
                catch
                {
                    Debug.LogError("Exception occurred when loading scriptable object at path : " + allAssetPaths);
                    continue;
                }

                try
                {
                    if (channelInfoXScriptableObject.Settings != null && channelInfoXScriptableObject.ProductName == "WX")
                    {
                        var settingsTypeName = channelInfoXScriptableObject.Settings.GetType().FullName;
                        if (!string.IsNullOrEmpty(settingsTypeName) && settingsTypeName == channelInfoXScriptableObject.CompanyName)
                        {
                            // Settings are read by reflection because the channel SDK types are
                            // matched only by full type name, so this compiles without those SDKs
                            // present.
                            var projectConfField = channelInfoXScriptableObject.Settings.GetType().GetField("ProjectConf");
                            if (projectConfField != null)
                            {
                                var getProjectConf = projectConfField.GetValue(channelInfoXScriptableObject.Settings);
                                if (getProjectConf != null)
                                {
                                    var projAppIDField = getProjectConf.GetType().GetField("Appid");
                                    // GetField may return null here, which throws and is caught
                                    // below, skipping this asset.
                                    var getAppID = projAppIDField.GetValue(getProjectConf);
                                    if (getAppID != null && !string.IsNullOrEmpty(getAppID.ToString()))
                                        channelInfoXScriptableObject.Version = getAppID.ToString();

                                    var getExportFilePath = getProjectConf.GetType().GetField("DST");
                                    var getExportFilePathValue = getExportFilePath.GetValue(getProjectConf);
                                    if (getExportFilePathValue != null && !string.IsNullOrEmpty(getExportFilePathValue.ToString()))
                                        channelInfoXScriptableObject.ReportPath = getExportFilePathValue.ToString();

                                    // Version and ReportPath persist across iterations, so a match
                                    // needs both values, possibly gathered from different assets
                                    // of the matching type.
                                    if (!string.IsNullOrEmpty(channelInfoXScriptableObject.Version) && !string.IsNullOrEmpty(channelInfoXScriptableObject.ReportPath))
                                    {
                                        HasScriptableObjects = true;
                                        // BuildTarget here receives the JSON text of the settings
                                        // object, not a platform value.
                                        channelInfoXScriptableObject.BuildTarget = JsonUtility.ToJson(channelInfoXScriptableObject.Settings);
                                        return;
                                    }
                                }
                            }
                        }
                    }

                    //抖音小游戏        FindAssets()获取的路径为 "Assets/TTCache/StarkBuilderSettings.asset"
                    if (channelInfoXScriptableObject.Settings != null && channelInfoXScriptableObject.ProductName == "DY")
                    {
                        var settingsTypeName = channelInfoXScriptableObject.Settings.GetType().FullName;
                        if (!string.IsNullOrEmpty(settingsTypeName) && settingsTypeName == channelInfoXScriptableObject.CompanyName)
                        {
                            var getDyAppId = channelInfoXScriptableObject.Settings.GetType().GetProperty("appId");
                            if (getDyAppId != null)
                            {
                                var getAppID = getDyAppId.GetValue(channelInfoXScriptableObject.Settings, null);
                                if (getAppID != null && !string.IsNullOrEmpty(getAppID.ToString()))
                                    channelInfoXScriptableObject.Version = getAppID.ToString();
                            }

                            // Tries "webGLOutputDir" first and falls back to "OutputDir", covering
                            // settings types that name the field either way.
                            var getExportFilePath = channelInfoXScriptableObject.Settings.GetType().GetField("webGLOutputDir");
                            if (getExportFilePath == null)
                                getExportFilePath = channelInfoXScriptableObject.Settings.GetType().GetField("OutputDir");

                            if (getExportFilePath != null)
                            {
                                var getExportFilePathValue = getExportFilePath.GetValue(channelInfoXScriptableObject.Settings);
                                if (getExportFilePathValue != null && !string.IsNullOrEmpty(getExportFilePathValue.ToString()))
                                    channelInfoXScriptableObject.ReportPath = getExportFilePathValue.ToString();
                            }

                            if (!string.IsNullOrEmpty(channelInfoXScriptableObject.Version) && !string.IsNullOrEmpty(channelInfoXScriptableObject.ReportPath))
                            {
                                HasScriptableObjects = true;
                                channelInfoXScriptableObject.BuildTarget = JsonUtility.ToJson(channelInfoXScriptableObject.Settings);
                                return;
                            }
                        }
                    }
                }
                catch
                {
                    Debug.LogError("Exception occurred when fetching field info of scriptable object at path :" + allAssetPaths);
                    continue;
                }
            }
        }

        public override void OnFinish()
        {
            OutputDirectory = null;
            BuildReport = null;
            ReportGuidLink = null;
            BundlePath = null;
            MobileBundleType = MobileBundleType.Unknown;
            wxChannelCombineInfo = null;
            xChannelCombineInfo = null;
        }
    }
}

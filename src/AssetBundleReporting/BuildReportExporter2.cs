/*
 * Copies Unity's last build report into the report output and temp folders, loads it through the
 * AssetDatabase, and classifies the build from the report's platform and first step. Mobile builds
 * then resolve a bundle file, taking the command-line path or falling back to the report's output
 * path, and build an appendix for it. WebGL and the numeric mini-game target instead scan project
 * ScriptableObjects for two channel settings assets and pick the channel whose export path appears
 * in the output path. OnPrepare must run before ExportBuildReport, because it rebuilds the channel
 * descriptors that OnFinish sets to null.
 */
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
    /// <summary>
    /// Results of one export are kept as public fields on the singleton, so callers read them after
    /// ExportBuildReport returns and before OnFinish clears them.
    /// </summary>
    internal class BuildReportExporter2 : SingletonBase<BuildReportExporter2>
    {
        /// <summary>
        /// Records where BundlePath came from; Unkonwn stays set for targets whose branch never
        /// assigns a source.
        /// </summary>
        public enum BundlePathSourceTag
        {
            Unkonwn,
            FromUnityAPI,
            FromPipelineArg
        }

        /// <summary>
        /// This cast target is not a named BuildTarget member, so it is compared by value and
        /// routed down the same branch as WebGL.
        /// </summary>
        private const UnityEditor.BuildTarget MiniGameBuildTarget = (UnityEditor.BuildTarget)47;

        public string OutputDirectory;
        public BuildReport BuildReport;
        public Object LoadedReportAsset;
        public UnityEditor.BuildTarget BuildTarget;
        public bool IsMobile;
        public MobileAppendix MobileAppendix;
        public string BundlePath;
        /// <summary>
        /// True only on the mobile branch, and only when the resolved BundlePath names an existing
        /// file.
        /// </summary>
        public bool IsBundlePathValid;
        public BundlePathSourceTag BundlePathSource;
        public MobileBundleType MobileBundleType;
        public bool IsMiniGame;
        public bool IsAssetBundleBuild;
        /// <summary>
        /// The two channel descriptors are filled in by reflection in LoadMiniGameSettings; at most
        /// one of them becomes ActivePlatformSettings.
        /// </summary>
        private BuildInfo wxChannelInfo;
        private BuildInfo dyChannelInfo;
        public BuildInfo ActivePlatformSettings;

        /// <summary>
        /// Rebuilds the channel descriptors each time, because OnFinish nulls them and
        /// ExportBuildReport would otherwise dereference null on web targets.
        /// </summary>
        public override void OnPrepare()
        {
            // Resets every flag that ExportBuildReport sets only conditionally, so no value
            // carries over from an earlier run.
            MobileBundleType = MobileBundleType.Unknown;
            BundlePathSource = BundlePathSourceTag.Unkonwn;
            BuildReport = null;
            IsBundlePathValid = false;
            wxChannelInfo = new BuildInfo() { PlatformName = "WX", SettingsTypeName = "WeChatWASM.WXEditorScriptObject", OutputPath = "webgl" };
            dyChannelInfo = new BuildInfo() { PlatformName = "DY", SettingsTypeName = "TTSDK.Tool.StarkBuilderSettings", OutputPath = "" };
            ActivePlatformSettings = null;
            IsMiniGame = false;
            IsAssetBundleBuild = false;
        }

        public void ExportBuildReport()
        {
            OutputDirectory = BuildReportHelpers.GetReportDirectory();
            // Relative path, resolved against the current directory, which in the editor is the
            // project root.
            string reportPath = "Library/LastBuild.buildreport";
            if (!File.Exists(reportPath))
            {
                // Writes a marker file named after the failure into the report directory before
                // throwing, so an outside pipeline can detect the failure without parsing the log.
                StreamWriter cmdPipeBuildReportNotFound = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(OutputDirectory + "BuildReportNotFound");
                cmdPipeBuildReportNotFound.WriteLine("BuildReportNotFound");
                cmdPipeBuildReportNotFound.Flush();
                throw new Exception("LastBuild.buildreport not found!");
            }
            DateTime buildReportWriteTime = File.GetLastWriteTime("Library/LastBuild.buildreport");
            // The report is renamed after its own write time, so repeated exports of an unchanged
            // report overwrite the same copy instead of piling up.
            string buildReportName = "Build_" + buildReportWriteTime.ToString("yyyy-dd-MMM-HH-mm-ss") + ".buildreport";
            string buildReportAssetPath = BuildReportHelpers.EnsureAssetTempFolder() + buildReportName;
            string buildReportFullName = BuildReportHelpers.EnsureDataTempFolder() + buildReportName;
            // The copy in OutputDirectory is the one that persists; the temp folder is deleted at
            // the end of this method.
            File.Copy("Library/LastBuild.buildreport", OutputDirectory + buildReportName, true);
            File.Copy("Library/LastBuild.buildreport", buildReportFullName, true);

            try
            {
                AssetDatabase.ImportAsset(buildReportAssetPath);
                // The same asset is loaded twice, once as a typed BuildReport for reading steps
                // and summary, and once as a plain Object kept in LoadedReportAsset.
                BuildReport = AssetDatabase.LoadAssetAtPath<BuildReport>(buildReportAssetPath);
                LoadedReportAsset = AssetDatabase.LoadAssetAtPath<Object>(buildReportAssetPath);
            }
            catch (Exception)
            {
                // As with the missing-report case, a marker file is written and the original
                // exception is rethrown unchanged.
                StreamWriter cmdPipeBuildReportLoadFailed = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(OutputDirectory + "BuildReportLoadFailed");
                cmdPipeBuildReportLoadFailed.WriteLine("BuildReportLoadFailed");
                cmdPipeBuildReportLoadFailed.Flush();
                throw;
            }

            // Guards against a report with no steps, where indexing steps[0] would throw.
            if (BuildReport.steps.Length != 0)
            {
                var step = BuildReport.steps[0];
                // Only the first step is inspected; a bundle build whose first step has another
                // name leaves IsAssetBundleBuild false.
                if (step.name != null && step.name.Contains("Asset Bundles"))
                    IsAssetBundleBuild = true;
            }

            BuildTarget = BuildReport.summary.platform;
            if (BuildTarget == BuildTarget.Android || BuildTarget == BuildTarget.iOS)
            {
                IsMobile = true;
                // Each mobile platform takes its own path from the command-line config; an empty
                // value means the pipeline gave none.
                if (BuildTarget == BuildTarget.Android)
                    BundlePath = SingletonBase<CommandLineConfig>.Instance.androidBundlePath;
                else if (BuildTarget == BuildTarget.iOS)
                    BundlePath = SingletonBase<CommandLineConfig>.Instance.iOSBundlePath;

                // Whichever branch is taken, BundlePathSource ends as either FromUnityAPI or
                // FromPipelineArg, so the warning below can report which path failed.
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
                // empty or absent; an appendix is read only for an existing file.
                if (!string.IsNullOrEmpty(BundlePath) && File.Exists(BundlePath))
                {
                    IsBundlePathValid = true;
                    // Only a file, not a directory, passes File.Exists, so a folder output path on
                    // mobile never gets an appendix.
                    MobileAppendix = MobileHelper.GenerateMobileAppendix(BundlePath, BuildReport.summary.guid.ToString());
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
                // Mini-game builds never use a pipeline path; the report's output path is what the
                // channel ExportPaths are matched against.
                BundlePath = BuildReport.summary.outputPath;
                BundlePathSource = BundlePathSourceTag.FromUnityAPI;
                // Both channels are loaded whatever the output path, and each load may set the
                // shared IsMiniGame flag.
                LoadMiniGameSettings(wxChannelInfo);
                LoadMiniGameSettings(dyChannelInfo);

                // WX is tested first, so if both ExportPaths occur in BundlePath, WX wins.
                // Matching is by substring: an ExportPath of "out" matches an output path of
                // "build/out/webgl".
                if (!string.IsNullOrEmpty(wxChannelInfo.ExportPath) && BundlePath.Contains(wxChannelInfo.ExportPath))
                    ActivePlatformSettings = wxChannelInfo;
                else if (!string.IsNullOrEmpty(dyChannelInfo.ExportPath) && BundlePath.Contains(dyChannelInfo.ExportPath))
                    ActivePlatformSettings = dyChannelInfo;

                // Both channel loads must run before this check, since it reads the flag the loads
                // set and the ExportPath each one filled in.
                if (IsMiniGame && !IsAssetBundleBuild && ActivePlatformSettings != null)
                {
                    // A file set is built only for a matched, non-bundle mini-game build with an
                    // AppId; otherwise FileSet keeps whatever the descriptor already had.
                    if (!string.IsNullOrEmpty(ActivePlatformSettings.AppId))
                        ActivePlatformSettings.FileSet = MiniGameHelper.CreateBuildFileSet(ActivePlatformSettings.ExportPath, ActivePlatformSettings.OutputPath);
                }
            }
            else
            {
                // Every other target just records the report's output path, with no validity check
                // and no appendix.
                BundlePath = BuildReport.summary.outputPath;
                BundlePathSource = BundlePathSourceTag.FromUnityAPI;
            }

            // 临时文件删除
            string tempFileDel = BuildReportHelpers.EnsureAssetTempFolder();
            // EnsureAssetTempFolder returns a path ending in a separator; dropping that last
            // character gives the folder name, so the sibling ".meta" file can be named.
            tempFileDel = tempFileDel.Substring(0, tempFileDel.Length - 1);
            Directory.Delete(tempFileDel, true);
            File.Delete(tempFileDel + ".meta");
        }

        private void LoadMiniGameSettings(BuildInfo channelInfo)
        {
            // Every ScriptableObject in the project is listed again for each call, so a mini-game
            // export scans the project twice.
            var assetGuids = AssetDatabase.FindAssets("t:ScriptableObject");

            foreach (var assetGuid in assetGuids)
            {
                var assetPath = AssetDatabase.GUIDToAssetPath(assetGuid);

                try
                {
                    // Settings holds each ScriptableObject in turn; the loop stops at the matched
                    // channel settings, so they stay in it.
                    channelInfo.Settings = AssetDatabase.LoadAssetAtPath<ScriptableObject>(assetPath);
                }
                catch
                {
                    Debug.LogError("Exception occurred when loading scriptable object at path : " + assetPath);
                    continue;
                }

                try
                {
                    // PlatformName decides which reflection path runs; a descriptor named neither
                    // "WX" nor "DY" never matches and never returns early.
                    if (channelInfo.Settings != null && channelInfo.PlatformName == "WX")
                    {
                        var settingsTypeName = channelInfo.Settings.GetType().FullName;
                        if (!string.IsNullOrEmpty(settingsTypeName) && settingsTypeName == channelInfo.SettingsTypeName)
                        {
                            // The settings type is read only by reflection on field names, so this
                            // code does not need the channel's types at compile time; a renamed
                            // field just leaves the values unset.
                            var projectConfField = channelInfo.Settings.GetType().GetField("ProjectConf");
                            if (projectConfField != null)
                            {
                                var getProjectConf = projectConfField.GetValue(channelInfo.Settings);
                                if (getProjectConf != null)
                                {
                                    var projAppIDField = getProjectConf.GetType().GetField("Appid");
                                    var getAppID = projAppIDField.GetValue(getProjectConf);
                                    if (getAppID != null && !string.IsNullOrEmpty(getAppID.ToString()))
                                        channelInfo.AppId = getAppID.ToString();

                                    var getExportFilePath = getProjectConf.GetType().GetField("DST");
                                    var getExportFilePathValue = getExportFilePath.GetValue(getProjectConf);
                                    if (getExportFilePathValue != null && !string.IsNullOrEmpty(getExportFilePathValue.ToString()))
                                        channelInfo.ExportPath = getExportFilePathValue.ToString();

                                    // AppId and ExportPath persist across iterations, so a match
                                    // needs both values, possibly gathered from different assets
                                    // of the matching type.
                                    if (!string.IsNullOrEmpty(channelInfo.AppId) && !string.IsNullOrEmpty(channelInfo.ExportPath))
                                    {
                                        IsMiniGame = true;
                                        // ConfigJson is taken from the matched asset itself, which
                                        // is still held in Settings at the early return.
                                        channelInfo.ConfigJson = JsonUtility.ToJson(channelInfo.Settings);
                                        return;
                                    }
                                }
                            }
                        }
                    }

                    //抖音小游戏        FindAssets()获取的路径为 "Assets/TTCache/StarkBuilderSettings.asset"
                    if (channelInfo.Settings != null && channelInfo.PlatformName == "DY")
                    {
                        var settingsTypeName = channelInfo.Settings.GetType().FullName;
                        if (!string.IsNullOrEmpty(settingsTypeName) && settingsTypeName == channelInfo.SettingsTypeName)
                        {
                            // DY reads its app id through a property but its export path through a
                            // field, trying webGLOutputDir first and OutputDir second.
                            var getDyAppId = channelInfo.Settings.GetType().GetProperty("appId");
                            if (getDyAppId != null)
                            {
                                var getAppID = getDyAppId.GetValue(channelInfo.Settings, null);
                                if (getAppID != null && !string.IsNullOrEmpty(getAppID.ToString()))
                                    channelInfo.AppId = getAppID.ToString();
                            }

                            var getExportFilePath = channelInfo.Settings.GetType().GetField("webGLOutputDir");
                            if (getExportFilePath == null)
                                getExportFilePath = channelInfo.Settings.GetType().GetField("OutputDir");

                            if (getExportFilePath != null)
                            {
                                var getExportFilePathValue = getExportFilePath.GetValue(channelInfo.Settings);
                                if (getExportFilePathValue != null && !string.IsNullOrEmpty(getExportFilePathValue.ToString()))
                                    channelInfo.ExportPath = getExportFilePathValue.ToString();
                            }

                            // As with WX, the descriptor matches only once both AppId and
                            // ExportPath are non-empty; otherwise the loop goes on to the next
                            // asset.
                            if (!string.IsNullOrEmpty(channelInfo.AppId) && !string.IsNullOrEmpty(channelInfo.ExportPath))
                            {
                                IsMiniGame = true;
                                channelInfo.ConfigJson = JsonUtility.ToJson(channelInfo.Settings);
                                return;
                            }
                        }
                    }
                }
                catch
                {
                    // A reflection failure on one asset is logged and skipped, so one bad asset
                    // does not stop the scan.
                    Debug.LogError("Exception occurred when fetching field info of scriptable object at path :" + assetPath);
                    continue;
                }
            }
        }

        public override void OnFinish()
        {
            // OnFinish clears only the reference-heavy state; the flags and ActivePlatformSettings
            // keep their values until the next OnPrepare resets them.
            OutputDirectory = null;
            BuildReport = null;
            MobileAppendix = null;
            BundlePath = null;
            MobileBundleType = MobileBundleType.Unknown;
            wxChannelInfo = null;
            dyChannelInfo = null;
        }
    }
}

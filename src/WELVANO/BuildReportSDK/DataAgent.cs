using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.Build.Reporting;
using UnityEngine;
using WELVANO.BuildReportSDK;
using WELVANO.BuildReportSDK.MiniGame;
using WELVANO.BuildReportSDK.Mobile;
using WELVANO.BuildReportSDK.Tools;

namespace WELVANO.BuildReportSDK
{
    /// <summary>
    /// Writes build_steps.csv plus one lookup file for each message type; each step row holds
    /// message ids rather than message text.
    /// </summary>
    internal class BuildStepsOutputer : Singleton<BuildStepsOutputer>
    {
        /// <summary>
        /// Each map gives every distinct message text of its type a dense id starting at 0, in the
        /// order it is first seen.
        /// </summary>
        Dictionary<string, int> LogMsgMap;

        Dictionary<string, int> AssertMsgMap;

        Dictionary<string, int> WarningMsgMap;

        Dictionary<string, int> ExceptionMsgMap;

        Dictionary<string, int> ErrorMsgMap;


        List<string> dataList;

        public void Output()
        {
            var sw = StreamManager.Ins.GetStreamWriter(DataAgent.Ins.DataFolderPathAbs + "build_steps.csv");
            OutputHeader(sw);

            BuildReport report = DataAgent.Ins.buildReport;
            BuildStep[] steps = report.steps;
            for (int i = 0; i < steps.Length; i++)
            {
                BuildStep step = steps[i];
                dataList.Add(step.depth.ToString());
                dataList.Add(step.name);
                dataList.Add(step.duration.TotalSeconds.ToString("F3"));

                string logMsgIdsStr = "";
                string assertMsgIdsStr = "";
                string warningMsgIdsStr = "";
                string exceptionMsgIdsStr = "";
                string errorMsgIdsStr = "";

                foreach (BuildStepMessage msg in step.messages)
                {
                    // Message types other than these five add nothing to the row.
                    switch (msg.type)
                    {
                        case LogType.Log:
                            if (LogMsgMap.ContainsKey(msg.content))
                            {
                                // Ids are joined with a "##" before each one; a step with log
                                // messages 0 and 3 gets "##0##3", and a step without any gets an
                                // empty cell.
                                logMsgIdsStr += "##" + LogMsgMap[msg.content];
                            }
                            else
                            {
                                // The map's count before adding becomes the new id, so ids go 0,
                                // 1, 2 with no gaps as long as nothing is removed.
                                int curId = LogMsgMap.Count;
                                LogMsgMap.Add(msg.content, curId);
                                logMsgIdsStr += "##" + curId;
                            }
                            break;
                        case LogType.Assert:
                            if (AssertMsgMap.ContainsKey(msg.content))
                            {
                                assertMsgIdsStr += "##" + AssertMsgMap[msg.content];
                            }
                            else
                            {
                                int curId = AssertMsgMap.Count;
                                AssertMsgMap.Add(msg.content, curId);
                                assertMsgIdsStr += "##" + curId;
                            }
                            break;
                        case LogType.Warning:
                            if (WarningMsgMap.ContainsKey(msg.content))
                            {
                                warningMsgIdsStr += "##" + WarningMsgMap[msg.content];
                            }
                            else
                            {
                                int curId = WarningMsgMap.Count;
                                WarningMsgMap.Add(msg.content, curId);
                                warningMsgIdsStr += "##" + curId;
                            }
                            break;
                        case LogType.Exception:
                            if (ExceptionMsgMap.ContainsKey(msg.content))
                            {
                                exceptionMsgIdsStr += "##" + ExceptionMsgMap[msg.content];
                            }
                            else
                            {
                                int curId = ExceptionMsgMap.Count;
                                ExceptionMsgMap.Add(msg.content, curId);
                                exceptionMsgIdsStr += "##" + curId;
                            }
                            break;
                        case LogType.Error:
                            if (ErrorMsgMap.ContainsKey(msg.content))
                            {
                                errorMsgIdsStr += "##" + ErrorMsgMap[msg.content];
                            }
                            else
                            {
                                int curId = ErrorMsgMap.Count;
                                ErrorMsgMap.Add(msg.content, curId);
                                errorMsgIdsStr += "##" + curId;
                            }
                            break;
                    }
                }

                dataList.Add(logMsgIdsStr);
                dataList.Add(assertMsgIdsStr);
                dataList.Add(warningMsgIdsStr);
                dataList.Add(exceptionMsgIdsStr);
                dataList.Add(errorMsgIdsStr);

                // The rows must keep eight columns in the order of OutputHeader; changing one
                // means changing both.
                CSVHelper.WriteLine(sw, dataList, 8);
                // The shared list is cleared after each row because every row is built by
                // appending to it.
                dataList.Clear();
            }
            sw.Flush();

            // One two-column header is shared by all five message files.
            List<string> header = new List<string>(2);
            header.Add("ID");
            header.Add("Content");

            var swLogMsg = StreamManager.Ins.GetStreamWriter(DataAgent.Ins.DataFolderPathAbs + "log_msgs.csv");
            CSVHelper.WriteLine(swLogMsg, header, 2);
            // The lookup files are written only after every step has been read, so each map holds
            // all ids used in build_steps.csv.
            foreach (var kv in LogMsgMap)
            {
                dataList.Clear();
                dataList.Add(kv.Value.ToString());
                dataList.Add(kv.Key);
                CSVHelper.WriteLine(swLogMsg, dataList, 2);
            }
            swLogMsg.Flush();

            var swAssertMsg = StreamManager.Ins.GetStreamWriter(DataAgent.Ins.DataFolderPathAbs + "assert_msgs.csv");
            CSVHelper.WriteLine(swAssertMsg, header, 2);
            foreach (var kv in AssertMsgMap)
            {
                dataList.Clear();
                dataList.Add(kv.Value.ToString());
                dataList.Add(kv.Key);
                CSVHelper.WriteLine(swAssertMsg, dataList, 2);
            }
            swAssertMsg.Flush();

            var swWarningMsg = StreamManager.Ins.GetStreamWriter(DataAgent.Ins.DataFolderPathAbs + "warning_msgs.csv");
            CSVHelper.WriteLine(swWarningMsg, header, 2);
            foreach (var kv in WarningMsgMap)
            {
                dataList.Clear();
                dataList.Add(kv.Value.ToString());
                dataList.Add(kv.Key);
                CSVHelper.WriteLine(swWarningMsg, dataList, 2);
            }
            swWarningMsg.Flush();

            var swExceptionMsg = StreamManager.Ins.GetStreamWriter(DataAgent.Ins.DataFolderPathAbs + "exception_msgs.csv");
            CSVHelper.WriteLine(swExceptionMsg, header, 2);
            foreach (var kv in ExceptionMsgMap)
            {
                dataList.Clear();
                dataList.Add(kv.Value.ToString());
                dataList.Add(kv.Key);
                CSVHelper.WriteLine(swExceptionMsg, dataList, 2);
            }
            swExceptionMsg.Flush();

            var swErrorMsg = StreamManager.Ins.GetStreamWriter(DataAgent.Ins.DataFolderPathAbs + "error_msgs.csv");
            CSVHelper.WriteLine(swErrorMsg, header, 2);
            foreach (var kv in ErrorMsgMap)
            {
                dataList.Clear();
                dataList.Add(kv.Value.ToString());
                dataList.Add(kv.Key);
                CSVHelper.WriteLine(swErrorMsg, dataList, 2);
            }
            swErrorMsg.Flush();
        }

        private void OutputHeader(StreamWriter sw)
        {
            dataList.Clear();
            dataList.Add("Depth");
            dataList.Add("StepName");
            dataList.Add("Duration");
            dataList.Add("LogMsgID");
            dataList.Add("AssertMsgID");
            dataList.Add("WarningMsgID");
            dataList.Add("ExceptionMsgID");
            dataList.Add("ErrorMsgID");
            CSVHelper.WriteLine(sw, dataList, 8);
            dataList.Clear();
        }

        public override void Close()
        {
        }

        /// <summary>
        /// Maps are made here rather than in Output, so ids keep counting across calls to Output
        /// until Init runs again.
        /// </summary>
        public override void Init()
        {
            LogMsgMap = new Dictionary<string, int>();
            AssertMsgMap = new Dictionary<string, int>();
            WarningMsgMap = new Dictionary<string, int>();
            ExceptionMsgMap = new Dictionary<string, int>();
            ErrorMsgMap = new Dictionary<string, int>();
            dataList = new List<string>(8);
        }
    }

    /// <summary>
    /// Shared state for one run: the loaded report, the target and the bundle or mini-game paths
    /// that the outputers read.
    /// </summary>
    internal class DataAgent : Singleton<DataAgent>
    {
        public string DataFolderPathAbs;
        public BuildReport buildReport;
        public BuildTarget buildTarget;

        public bool isMobile;
        public MobileAppendix mobileAppendix;

        public string bundlePath;
        public BundlePathSourceTag bundlePathSourceTag;

        public MobileBundleType mobileBundleType;

        public bool bundleFound = false;

        public bool isMiniGame = false;

        public bool isAssetBunleBuild = false;

        MiniGameConfig wxMiniGameConfig;

        MiniGameConfig dyMiniGameConfig;

        public MiniGameConfig BuildMiniGame;

        public enum BundlePathSourceTag
        {
            /// <summary>
            /// This stays until a bundle path has been chosen.
            /// </summary>
            Unkonwn, //Initial value
            FromUnityAPI,
            FromPipelineArg,
        }

        public override void Init()
        {
            mobileBundleType = MobileBundleType.Unknown;
            bundlePathSourceTag = BundlePathSourceTag.Unkonwn;
            buildReport = null;
            bundleFound = false;
            wxMiniGameConfig = new MiniGameConfig
            {
                MiniGameType = "WX",
                MiniGameConfigTypeNameV1 = "WeChatWASM.WXEditorScriptObject",
                MiniGameConfigTypeNameV2 = "UnityEditor.Build.Profile.WeChatBuildProfile",
                MiniGameBuildSubPath = "webgl"
            };

            dyMiniGameConfig = new MiniGameConfig
            {
                MiniGameType = "DY",
                MiniGameConfigTypeNameV1 = "TTSDK.Tool.StarkBuilderSettings",
                MiniGameConfigTypeNameV2= "TTSDK.Tool.StarkBuilderSettings",
                MiniGameBuildSubPath = ""
            };

            BuildMiniGame = null;
            isMiniGame = false;
            isAssetBunleBuild = false;
        }

        public void LoadBuildReportData()
        {
            DataFolderPathAbs = Utils.GetDataFolderPathAbs();
            const string buildReportPath = "Library/LastBuild.buildreport";
            if (!File.Exists(buildReportPath))
            {
                // The marker file lets an outside caller see that no report existed, because the
                // exception alone only reaches the editor log.
                var swNoLastBuildFlag = StreamManager.Ins.GetStreamWriter(DataFolderPathAbs + "BuildReportNotFound");
                swNoLastBuildFlag.WriteLine("BuildReportNotFound");
                swNoLastBuildFlag.Flush();
                throw new Exception("LastBuild.buildreport not found!");
            }
            DateTime buildTime = File.GetLastWriteTime(buildReportPath);
            // The report copy is named after the report file's last write time, so rerunning on
            // the same build overwrites the same copy instead of adding a new one.
            string buildReportFileName = "Build_" + buildTime.ToString("yyyy-dd-MMM-HH-mm-ss") + ".buildreport";
            string buildReportPathRelative = Utils.GetBuildReportAssetsDirRelative() + buildReportFileName;
            string buildReportPathAbs = Utils.GetBuildReportAssetsDirAbs() + buildReportFileName;
            File.Copy(buildReportPath, DataFolderPathAbs + buildReportFileName, true);
            File.Copy(buildReportPath, buildReportPathAbs, true);

            try
            {
                // The copy must be imported before it can be loaded as a BuildReport asset; the
                // raw file under Library is not an asset path the AssetDatabase can load.
                AssetDatabase.ImportAsset(buildReportPathRelative);
                buildReport = AssetDatabase.LoadAssetAtPath<BuildReport>(buildReportPathRelative);
            }
            catch (Exception)
            {
                // A marker file is written before rethrowing so that a process reading the data
                // folder can tell a load failure apart from a missing report.
                var swNoLastBuildFlag = StreamManager.Ins.GetStreamWriter(DataFolderPathAbs + "BuildReportLoadFailed");
                swNoLastBuildFlag.WriteLine("BuildReportLoadFailed");
                swNoLastBuildFlag.Flush();
                throw;
            }
            // Only the first step's name is checked: a report with no steps is never treated as an
            // asset bundle build.
            if (buildReport.steps.Length!=0)
            {
                var firstStep = buildReport.steps[0];
                if (firstStep.name != null && firstStep.name.Contains("Asset Bundles"))
                {
                    isAssetBunleBuild = true;
                }
            }

            buildTarget = buildReport.summary.platform;

            if (buildTarget == BuildTarget.Android || buildTarget == BuildTarget.iOS)
            {
                isMobile = true;
                if (buildTarget == BuildTarget.Android)
                    bundlePath = CMDManager.Ins.androidBundlePath;
                else if (buildTarget == BuildTarget.iOS)
                    bundlePath = CMDManager.Ins.iOSBundlePath;
                // The pipeline argument wins when it names an existing file; otherwise the
                // engine's output path is used and the source tag records which one was taken.
                if (string.IsNullOrEmpty(bundlePath))
                {
                    Debug.Log("Not Set Bundle Path");
                    bundlePath = buildReport.summary.outputPath;
                    bundlePathSourceTag = BundlePathSourceTag.FromUnityAPI;
                }
                else if (!File.Exists(bundlePath))
                {
                    Debug.LogWarning("BundlePath From PipelineArg NotFound: " + bundlePath);
                    bundlePath = buildReport.summary.outputPath;
                    bundlePathSourceTag = BundlePathSourceTag.FromUnityAPI;
                }
                else
                {
                    bundlePathSourceTag = BundlePathSourceTag.FromPipelineArg;
                }

                // This is checked again because the fallback output path may also be empty or
                // missing, and only a real file gets a mobile appendix.
                if (!string.IsNullOrEmpty(bundlePath) && File.Exists(bundlePath))
                {
                    bundleFound = true;
                    mobileAppendix = MobileHelper.GenerateMobileAppendix(bundlePath, buildReport.summary.guid.ToString());
                }
                else if (string.IsNullOrEmpty(bundlePath))
                {
                    bundleFound = false;
                    Debug.LogWarning("BundlePath Is Null");
                }
                else if (!File.Exists(bundlePath))
                {
                    bundleFound = false;
                    Debug.LogWarning("BundlePath NotFound: [" + bundlePathSourceTag.ToString() + "]" + bundlePath);
                }
            }
            else if (buildTarget == BuildTarget.WebGL || buildTarget == BuildTarget.VisionOS)//微信小游戏
            {
                // Backslashes become forward slashes so the Contains test below matches the
                // forward-slash output paths stored by CheckMiniGameConfig.
                bundlePath = buildReport.summary.outputPath.Replace("\\", "/");
                bundlePathSourceTag = BundlePathSourceTag.FromUnityAPI;

                CheckMiniGameConfig(wxMiniGameConfig);
                CheckMiniGameConfig(dyMiniGameConfig);
                // WeChat is tested first, so when both configured output paths occur in the bundle
                // path, the WeChat config is chosen.
                if (!string.IsNullOrEmpty(wxMiniGameConfig.MiniGameOutputPath) && bundlePath.Contains(wxMiniGameConfig.MiniGameOutputPath))
                    BuildMiniGame = wxMiniGameConfig;
                else if (!string.IsNullOrEmpty(dyMiniGameConfig.MiniGameOutputPath) && bundlePath.Contains(dyMiniGameConfig.MiniGameOutputPath))
                    BuildMiniGame = dyMiniGameConfig;
                if (BuildMiniGame == null)
                {
                    string err = bundlePath;
                    // Close clears the shared state before throwing, so a later run does not see a
                    // half-filled agent; Init has to run again before the next load.
                    Close();
                    throw new Exception("Bundle path not match:" + err);
                }
                isMiniGame = true;
                // Asset bundle builds skip the appendix and so skip the app id check; file output
                // for them takes the generic branch instead.
                if (isMiniGame && !isAssetBunleBuild)
                {
                    if(!string.IsNullOrEmpty(BuildMiniGame.Appid))
                        BuildMiniGame.MiniGameAppendix = MiniGameHelper.GenerateMiniGameAppendix(BuildMiniGame.MiniGameOutputPath,BuildMiniGame.MiniGameBuildSubPath);
                    else
                    {
                        Close();
                        throw new Exception("MiniGame App Id is empty.");
                    }

                }

            }
            else
            {
                bundlePath = buildReport.summary.outputPath.Replace("\\", "/");
                bundlePathSourceTag = BundlePathSourceTag.FromUnityAPI;
            }

            //delete temp assets
            string tempAssetsDirRelative = Utils.GetBuildReportAssetsDirRelative();
            // The trailing separator is cut off so the same string names both the folder and its
            // sibling ".meta" file.
            tempAssetsDirRelative = tempAssetsDirRelative.Substring(0, tempAssetsDirRelative.Length - 1);
            // Deleting the temp folder runs only on success; every throw above leaves the imported
            // copy in place.
            Directory.Delete(tempAssetsDirRelative, true);
            File.Delete(tempAssetsDirRelative + ".meta");
        }

        public override void Close()
        {
            DataFolderPathAbs = null;
            buildReport = null;
            DataFolderPathAbs = null;
            buildReport = null;
            mobileAppendix = null;
            bundlePath = null;
            mobileBundleType = MobileBundleType.Unknown;
            wxMiniGameConfig = null;
            dyMiniGameConfig = null;
        }

        private void CheckMiniGameConfig(MiniGameConfig config)
        {
            //Search from assets
            var guids = AssetDatabase.FindAssets("t:ScriptableObject");
            ScriptableObject so = null;
            ScriptableObject soV1 = null;
            ScriptableObject soV2 = null;
            foreach (var guid in guids)
            {
                var path = AssetDatabase.GUIDToAssetPath(guid);
                so = AssetDatabase.LoadAssetAtPath<ScriptableObject>(path);

                if (so == null)
                {
                    continue;
                }
                //Skip file in package
                if (path.StartsWith("Packages"))
                {
                    continue;
                }

                var soTypeName = so.GetType().FullName;
                // A V1 match is kept, but the loop keeps scanning and stops only at a V2 match, so
                // V2 is preferred whenever both kinds exist.
                if (!string.IsNullOrEmpty(soTypeName) && soTypeName == config.MiniGameConfigTypeNameV1)
                    soV1 = so;
                if (!string.IsNullOrEmpty(soTypeName) && soTypeName == config.MiniGameConfigTypeNameV2)
                    soV2 = so;
                if (soV2 != null)
                {
                    break;
                }

            }
            // When neither type is found, a null object is passed to GetConfig and the config
            // stays without app id or output path.
            var soMatched = soV2 != null ? soV2 : soV1;
            var miniGameConfig = BuildReportRunnerInternal.MiniGameHelper.GetConfig(soMatched);
            if (miniGameConfig != null)
            { 
                config.Appid = miniGameConfig.AppId;
                // The output path is stored with forward slashes so it can be compared with the
                // slash-normalised bundle path.
                config.MiniGameOutputPath = miniGameConfig.BundlePath.Replace("\\", "/");
                config.MiniGameConfigJson = JsonUtility.ToJson(soMatched);
            }
        }
    }

    /// <summary>
    /// Writes packed_assets.csv with one row and a running id for each packed file, and
    /// contents.csv with one row per asset, linked to its file by that id.
    /// </summary>
    internal class PackedAssetsOutputer : Singleton<PackedAssetsOutputer>
    {
        public void Output()
        {
            var sw = StreamManager.Ins.GetStreamWriter(DataAgent.Ins.DataFolderPathAbs + "packed_assets.csv");
            var swc = StreamManager.Ins.GetStreamWriter(DataAgent.Ins.DataFolderPathAbs + "contents.csv");

            BuildReport report = DataAgent.Ins.buildReport;

            List<string> dataList = new List<string>(5);
            dataList.Add("ShortPath");
            dataList.Add("ShortPathID");
            CSVHelper.WriteLine(sw, dataList, 2);
            dataList.Clear();

            dataList.Add("ShortPathID");
            dataList.Add("Name");
            dataList.Add("Type");
            dataList.Add("PackedSize");
            dataList.Add("BuildTimeAssetPath");
            CSVHelper.WriteLine(swc, dataList, 5);
            dataList.Clear();

            int curIndex = 0;
            foreach (var item in report.packedAssets)
            {
                string shortpath = item.shortPath;
                // The id is kept before curIndex moves on so that every content row uses the id of
                // its own file.
                int shortPathID = curIndex;
                dataList.Add(shortpath);
                dataList.Add(curIndex.ToString());
                CSVHelper.WriteLine(sw, dataList, 2);
                dataList.Clear();
                curIndex = curIndex + 1;

                foreach (PackedAssetInfo asset in item.contents)
                {                    
                    try
                    {
                        string type;
                        AssetImporter importer = AssetImporter.GetAtPath(asset.sourceAssetPath);

                        if (importer != null)
                        {
                            type = importer.GetType().Name;
                            // The trailing "Importer" is removed, so "TextureImporter" becomes
                            // "Texture".
                            if (type.EndsWith("Importer"))
                                type = type.Substring(0, type.Length - 8);
                        }
                        else
                        {
                            type = "Unknown";
                        }

                        // The packed size is cast to int, so a size beyond int range does not come
                        // out as its true value.
                        int size = (int)asset.packedSize;
                                                
                        string path = asset.sourceAssetPath;
                        string fileName = "Unknown";
                        // The name falls back to the full path, and then to the bare file name
                        // once the path has no invalid characters.
                        if (!string.IsNullOrEmpty(path))
                            fileName = path;
                        // A null source path makes Contains throw here; the catch below logs it
                        // and skips only that asset.
                        if (!System.IO.Path.GetInvalidPathChars().Any(x => path.Contains(x)))
                            fileName = System.IO.Path.GetFileName(path);

                        dataList.Add(shortPathID.ToString());
                        dataList.Add((fileName).ToString());
                        dataList.Add(type.ToString());
                        dataList.Add(size.ToString());
                        dataList.Add(path);
                        CSVHelper.WriteLine(swc, dataList, 5);
                        dataList.Clear();
                    }
                    catch (Exception e)
                    {
                        // One failing asset is logged and skipped, so the rest of the contents
                        // still get written.
                        Debug.LogException(e);
                    }
                }
            }
            sw.Flush();
            swc.Flush();

        }

        public void OnOldUnityVersion()
        {
        }

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }



    
}

/*
 * Writes projectinfo.json, a pretty-printed JSON summary of the editor project: plugin and Unity
 * versions, player settings, build target and license info. For mini-game builds with an app ID,
 * it also adds a platform-keyed app ID entry. It then copies the active platform settings'
 * ConfigJson to minigameconfig.json for mini-game builds. Both files go to
 * BuildReportHelpers.GetReportDirectory(), and the flags and settings are read from the
 * BuildReportExporter2 singleton as it stands at call time.
 */
using System;
using System.IO;
using AssetBundleReporting;
using LitJson;
using Files;
using Paths;
using UnityEditor;
using UnityEngine;
using WELVANO.BuildReportSDK.Tools.LitJson;

namespace ProjectInfoExporter
{
    internal class ProjectInfoWriter : SingletonBase<ProjectInfoWriter>
    {
        public void WriteProjectInfo()
        {
            var sw = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(BuildReportHelpers.GetReportDirectory() + "projectinfo.json");
            JsonData projectInfoJson = new JsonData();
            string pluginVersion = BuildReportHelpers.GetVersionString();
            bool isMiniGame = SingletonBase<BuildReportExporter2>.Instance.IsMiniGame;
            // An empty appId stands for "no active platform settings". The check below then never
            // reaches ActivePlatformSettings.
            string appId = SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings != null
                ? SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings.AppId
                : string.Empty;

            // Local time as a 14-digit string with no separators, running from the year down to
            // the second.
            projectInfoJson["StartTime"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            projectInfoJson["PluginVersion"] = pluginVersion;
            projectInfoJson["UnityVersion"] = Application.unityVersion;
            projectInfoJson["CompanyName"] = PlayerSettings.companyName;
            projectInfoJson["ProductName"] = PlayerSettings.productName;
            projectInfoJson["Platform"] = EditorUserBuildSettings.activeBuildTarget.ToString();

            // The key is built from the settings' PlatformName, so a name such as Foo yields
            // Foo_AppID; an empty appId keeps the key out of the JSON entirely.
            if (isMiniGame && !string.IsNullOrEmpty(appId))
            {
                string platformName = SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings.PlatformName;
                projectInfoJson[platformName + "_AppID"] = appId;
            }

            // License info is looked up from Application.dataPath, the project's Assets folder.
            projectInfoJson["License"] = LicenseUtility.GetLicenseInfo(Application.dataPath);

            // Serialized with LitJson's JsonWriter so that PrettyPrint can indent the output; it
            // goes out in one WriteLine and is flushed before the config file is written.
            var writer = new JsonWriter();
            writer.PrettyPrint = true;
            JsonMapper.ToJson(projectInfoJson, writer);
            sw.WriteLine(writer.ToString());
            sw.Flush();

            // This runs even when appId is empty. The settings' JSON (ConfigJson) goes out verbatim and
            // replaces any existing minigameconfig.json.
            if (isMiniGame && SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings != null)
            {
                string configContent = SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings.ConfigJson;
                File.WriteAllText(BuildReportHelpers.GetReportDirectory() + "minigameconfig.json", configContent);
            }
        }

        public override void OnPrepare()
        {
        }

        public override void OnFinish()
        {
        }
    }
}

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
            JsonData minigameconfigjson = new JsonData();
            string pluginVersion = BuildReportHelpers.GetVersionString();
            bool hasScriptableObjects = SingletonBase<BuildReportExporter2>.Instance.HasScriptableObjects;
            // An empty appId stands for "no active platform settings". The check at 157 then never
            // reaches ActivePlatformSettings.
            string appId = SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings != null
                ? SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings.Version
                : string.Empty;

            // Local time, 14 digits in yyyyMMddHHmmss order.
            minigameconfigjson["StartTime"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            minigameconfigjson["PluginVersion"] = pluginVersion;
            minigameconfigjson["UnityVersion"] = Application.unityVersion;
            minigameconfigjson["CompanyName"] = PlayerSettings.companyName;
            minigameconfigjson["ProductName"] = PlayerSettings.productName;
            minigameconfigjson["Platform"] = EditorUserBuildSettings.activeBuildTarget.ToString();

            // The key is named after the platform: a ProductName of "X" gives "X_AppID". It is
            // written only when an app id exists.
            if (hasScriptableObjects && !string.IsNullOrEmpty(appId))
            {
                string platformName = SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings.ProductName;
                minigameconfigjson[platformName + "_AppID"] = appId;
            }

            minigameconfigjson["License"] = LicenseUtility.GetLicenseInfo(Application.dataPath);

            var writer = new JsonWriter();
            writer.PrettyPrint = true;
            JsonMapper.ToJson(minigameconfigjson, writer);
            // The whole pretty-printed document is written as one line call. The cached writer is
            // flushed but stays open.
            sw.WriteLine(writer.ToString());
            sw.Flush();

            // This runs even when appId is empty. The settings' JSON (BuildTarget) goes out verbatim and
            // replaces any existing minigameconfig.json.
            if (hasScriptableObjects && SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings != null)
            {
                string configContent = SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings.BuildTarget;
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

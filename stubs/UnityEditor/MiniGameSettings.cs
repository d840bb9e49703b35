// Stand-in for the settings types of the WeChat and Douyin mini-game SDKs, which the exporter
// reads by type name: only the fields and properties it reads.
using UnityEngine;

namespace WeChatWASM
{
    public class WXEditorScriptObject : ScriptableObject
    {
        public ProjectConfData ProjectConf;
    }

    public class ProjectConfData
    {
        public string Appid;
        public string DST;
    }
}

namespace TTSDK.Tool
{
    public class StarkBuilderSettings : ScriptableObject
    {
        public string appId { get; set; }

        public string webGLOutputDir;
    }
}

/*
 * Covers WebGL builds made with a mini-game settings asset. It checks which settings are used, how
 * the code and data files are sized in place of the report's file list, and which app id and
 * settings JSON land in projectinfo.json and minigameconfig.json. The last test shows the two
 * cases where the report's own file list is kept.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BuildReportSDK.Tests
{
    public class MiniGameTests
    {
        /// <summary>
        /// A settings asset holds its type's full name on the first line and the JSON of its fields
        /// after it, which is how AssetDatabase.LoadSettings reads it.
        /// </summary>
        private const string WeChatSettings = "WeChatWASM.WXEditorScriptObject\n{\"ProjectConf\":{\"Appid\":\"wx0123\",\"DST\":\"Builds/wx\"}}";

        private const string ReportFiles = """[ { "path": "Builds/wx/index.html", "size": 11 }, { "path": "Builds/wx/game.js", "size": 22 } ]""";

        /// <summary>
        /// Joins cells with commas and rows with |, so a whole table compares as one string.
        /// </summary>
        private static string Rows(ProjectFolder project)
        {
            return string.Join("|", project.Csv("output_files.csv").Select(row => string.Join(",", row)));
        }

        [Fact]
        public void WeChatOnlyProject_SizesCodeAndDataFilesAndWritesAppIdAndSettings()
        {
            using (var project = new ProjectFolder())
            {
                project.Write("Assets/WX-SDK/MiniGameConfig.asset", WeChatSettings);
                // Sizes follow from the lengths: the compressed code file is 10 bytes and
                // raw/webgl.wasm is 30, giving 30,10. The 20-byte data file has no uncompressed
                // counterpart, giving 0,20.
                project.Write("Builds/wx/webgl/game.webgl.wasm.code.unityweb.wasm.br", new string('c', 10));
                project.Write("Builds/wx/webgl/raw/webgl.wasm", new string('w', 30));
                project.Write("Builds/wx/webgl/game.webgl.data.unityweb.bin.br", new string('d', 20));
                project.WriteReport("\"WebGL\"", "Builds/wx", files: ReportFiles);

                project.Run();

                Assert.Equal("File,UncompressedSize,CompressedSize|game.webgl.wasm.code.unityweb.wasm.br,30,10|game.webgl.data.unityweb.bin.br,0,20", Rows(project));
                Assert.Contains("\"WX_AppID\"", project.Output("projectinfo.json"));
                Assert.Contains("\"wx0123\"", project.Output("projectinfo.json"));
                // JsonUtility.ToJson writes only public fields, here the single field ProjectConf.
                Assert.Equal("{\"ProjectConf\":{\"Appid\":\"wx0123\",\"DST\":\"Builds/wx\"}}", project.Output("minigameconfig.json"));
            }
        }

        [Fact]
        public void DouyinBuild_TakesTheSettingsWhoseFolderIsInTheOutputPath()
        {
            using (var project = new ProjectFolder())
            {
                project.Write("Assets/WX-SDK/MiniGameConfig.asset", WeChatSettings);
                project.Write("Assets/TTCache/StarkBuilderSettings.asset", "TTSDK.Tool.StarkBuilderSettings\n{\"appId\":\"tt42\",\"webGLOutputDir\":\"Builds/dy\"}");
                project.Write("Builds/dy/code/game.webgl.wasm.code.unityweb.wasm.txt", new string('c', 5));
                project.Write("Builds/dy/data/game.webgl.data.unityweb.bin.txt", new string('d', 6));
                project.Write("Builds/dy/webgl.wasm", new string('w', 50));
                project.Write("Builds/dy/webgl.data", new string('x', 60));
                // 47 matches no BuildTarget member, so the choice must come from the output path.
                // Builds/dy is the TTSDK settings' webGLOutputDir, not the WeChatWASM DST.
                project.WriteReport("47", "Builds/dy", files: ReportFiles);

                project.Run();

                // The 5-byte code and 6-byte data files pair with the 50-byte webgl.wasm and the
                // 60-byte webgl.data, giving 50,5 and 60,6.
                Assert.Equal("File,UncompressedSize,CompressedSize|game.webgl.wasm.code.unityweb.wasm.txt,50,5|game.webgl.data.unityweb.bin.txt,60,6", Rows(project));
                string projectInfo = project.Output("projectinfo.json");
                Assert.Contains("\"DY_AppID\"", projectInfo);
                Assert.Contains("\"tt42\"", projectInfo);
                Assert.DoesNotContain("WX_AppID", projectInfo);
                // appId is a property, not a field, so ToJson leaves it out.
                Assert.Equal("{\"webGLOutputDir\":\"Builds/dy\"}", project.Output("minigameconfig.json"));
            }
        }

        [Fact]
        public void NoCodeOrDataFile_GivesOneEmptyRow()
        {
            using (var project = new ProjectFolder())
            {
                project.Write("Assets/WX-SDK/MiniGameConfig.asset", WeChatSettings);
                project.Write("Builds/wx/webgl/index.html", "<html/>");
                project.WriteReport("\"WebGL\"", "Builds/wx", files: ReportFiles);

                project.Run();

                // When neither file is found, the table gets one row with an empty name and zero
                // sizes.
                Assert.Equal("File,UncompressedSize,CompressedSize|,0,0", Rows(project));
            }
        }

        [Fact]
        public void SettingsWithoutAppId_OrAssetBundleBuild_GetTheReportsOwnFileList()
        {
            using (var project = new ProjectFolder())
            {
                // An empty Appid turns the settings off: the report's File,Size list is used, with
                // no app id and no minigameconfig.json.
                project.Write("Assets/WX-SDK/MiniGameConfig.asset", WeChatSettings.Replace("wx0123", ""));
                project.WriteReport("\"WebGL\"", "Builds/wx", files: ReportFiles);

                project.Run();

                Assert.Equal("File,Size|index.html,11|game.js,22", Rows(project));
                Assert.DoesNotContain("_AppID", project.Output("projectinfo.json"));
                Assert.False(File.Exists(Path.Combine(project.Root, "SolroLin", "minigameconfig.json")));

                project.Write("Assets/WX-SDK/MiniGameConfig.asset", WeChatSettings);
                project.Write("Builds/wx/webgl/game.webgl.data.unityweb.bin.br", "data");
                project.WriteReport("\"WebGL\"", "Builds/wx", files: ReportFiles,
                    steps: """[ { "name": "Build Asset Bundles", "depth": 0, "duration": "00:00:01", "messages": [] } ]""");

                project.Run();

                Assert.Equal("File,Size|index.html,11|game.js,22", Rows(project));
            }
        }
    }
}

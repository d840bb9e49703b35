/*
 * Runs one desktop build through the export end to end. It writes project settings, two asset
 * files and a build report into a throwaway project folder, runs the export once, and then reads
 * back each table the export writes. Every expected value is traced from the inputs written at the
 * top, so changing an input means changing its matching assertion.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BuildReportSDK.Tests
{
    public class ExportTests
    {
        [Fact]
        public void DesktopBuild_WritesEveryTable()
        {
            using (var project = new ProjectFolder())
            {
                string root = project.Root;
                // Indented lines still match, since the settings reader trims each line before
                // looking for "key:". These two names reach the summary's Name and
                // projectinfo.json.
                project.Write("ProjectSettings/ProjectSettings.asset", "PlayerSettings:\n  companyName: Test Studio\n  productName: Space Rocks\n");
                // Only the extension matters here: AssetImporter.GetAtPath maps .png to a
                // TextureImporter and .wav to an AudioImporter, which contents.csv shows as
                // Texture and Audio.
                project.Write("Assets/Textures/hero.png", "png");
                project.Write("Assets/Audio/jump.wav", "wav");
                // The null appendix gives a null object reference and gets no ShortPathID, so the
                // two packed files are numbered 0 and 1. Assets/Gone/old.mat has no file on disk,
                // so GetAtPath gives null and its type is Unknown.
                project.WriteReport("\"StandaloneLinux64\"", "Builds/Linux/game.x86_64",
                    steps: """
                        [ { "name": "Build player", "depth": 0, "duration": "00:00:12.5",
                            "messages": [ { "type": "Warning", "content": "slow" }, { "type": "Log", "content": "done" } ] },
                          { "name": "Write data", "depth": 1, "duration": "00:00:02", "messages": [ { "type": "Error", "content": "disk" } ] } ]
                        """,
                    files: $$"""
                        [ { "path": "{{root}}/Builds/Linux/game.x86_64", "size": 100 },
                          { "path": "{{root}}/Builds/Linux/UnityPlayer.so", "size": 200 },
                          { "path": "{{root}}/Temp/StagingArea/game", "size": 300 },
                          { "path": "{{root}}/Builds/Linux/game_Data/data.unity3d", "size": 400 } ]
                        """,
                    appendices: """
                        [ null,
                          { "m_ShortPath": "sharedassets0.assets",
                            "m_Contents": [ { "buildTimeAssetPath": "Assets/Textures/hero.png", "packedSize": 2048 },
                                            { "buildTimeAssetPath": "Assets/Gone/old.mat", "packedSize": 16 } ] },
                          { "m_ShortPath": "resources.resource",
                            "m_Contents": [ { "buildTimeAssetPath": "Assets/Audio/jump.wav", "packedSize": 512 } ] } ]
                        """);

                project.Run();

                var summary = project.Summary();
                Assert.Equal("Space Rocks", summary["Name"]);
                Assert.Equal("StandaloneLinux64", summary["Platform"]);
                Assert.Equal("Succeeded", summary["BuildResult"]);
                // The path comes from the report, and the executable is only listed in it, never
                // written to disk, hence NotFound.
                Assert.Equal("[FromUnityAPI][NotFound]Builds/Linux/game.x86_64", summary["OutputPath"]);
                // Compared in local time, so the test holds in any time zone.
                Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yy-MM-dd HH:mm:ss"), summary["StartTime"]);
                Assert.Equal("90", summary["TotalTime"]);
                // 4321 is the report's own total, not the 1000 that the four listed file sizes add
                // up to.
                Assert.Equal("4321", summary["TotalSize"]);
                Assert.Equal("Development", summary["Options"]);

                // Durations are seconds with three decimals, so "00:00:12.5" gives 12.500. Each
                // message cell holds "##" and that message's number within its type, so the first
                // step's warning and log are both ##0.
                Assert.Equal(new[]
                {
                    "Depth,StepName,Duration,LogMsgID,AssertMsgID,WarningMsgID,ExceptionMsgID,ErrorMsgID",
                    "0,Build player,12.500,##0,,##0,,",
                    "1,Write data,2.000,,,,,##0"
                }, project.Csv("build_steps.csv").Select(row => string.Join(",", row)));
                // Carriage returns are removed so the check holds whatever line ending the writer
                // uses.
                Assert.Equal("ID,Content\n0,done\n", project.Output("log_msgs.csv").Replace("\r", ""));
                Assert.Equal("ID,Content\n0,slow\n", project.Output("warning_msgs.csv").Replace("\r", ""));
                Assert.Equal("ID,Content\n0,disk\n", project.Output("error_msgs.csv").Replace("\r", ""));
                // Types with no messages still get a table holding only the header.
                Assert.Equal("ID,Content\n", project.Output("assert_msgs.csv").Replace("\r", ""));
                Assert.Equal("ID,Content\n", project.Output("exception_msgs.csv").Replace("\r", ""));

                // Rows are relative to the output folder Builds/Linux, and the Temp/StagingArea
                // file, which lies outside it, is left out.
                Assert.Equal(new[] { "File,Size", "game.x86_64,100", "UnityPlayer.so,200", "game_Data/data.unity3d,400" },
                    project.Csv("output_files.csv").Select(row => string.Join(",", row)));

                Assert.Equal(new[] { "ShortPath,ShortPathID", "sharedassets0.assets,0", "resources.resource,1" },
                    project.Csv("packed_assets.csv").Select(row => string.Join(",", row)));
                Assert.Equal(new[]
                {
                    "ShortPathID,Name,Type,PackedSize,BuildTimeAssetPath",
                    "0,hero.png,Texture,2048,Assets/Textures/hero.png",
                    "0,old.mat,Unknown,16,Assets/Gone/old.mat",
                    "1,jump.wav,Audio,512,Assets/Audio/jump.wav"
                }, project.Csv("contents.csv").Select(row => string.Join(",", row)));

                // Keys are padded with spaces so the colons line up; License is written as an
                // empty string.
                string projectInfo = project.Output("projectinfo.json");
                Assert.Contains("\"CompanyName\"   : \"Test Studio\"", projectInfo);
                Assert.Contains("\"ProductName\"   : \"Space Rocks\"", projectInfo);
                Assert.Contains("\"Platform\"      : \"StandaloneLinux64\"", projectInfo);
                Assert.Contains("\"License\"       : \"\"", projectInfo);
                // No mini-game settings asset exists under Assets/, so no minigameconfig.json is
                // written.
                Assert.False(File.Exists(Path.Combine(root, "SolroLin", "minigameconfig.json")));
            }
        }
    }
}

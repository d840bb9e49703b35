/*
 * Covers the ways an export can stop or start empty: no report, a report that isn't JSON, and a
 * report listing no files. It also checks what happens to the report copy and the SolroLin folder
 * across two runs. The last test checks how messages are numbered per type, and that cells holding
 * commas, quotes or line breaks come back intact.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace BuildReportSDK.Tests
{
    public class FailureAndMessageTests
    {
        [Fact]
        public void NoReport_WritesMarkerAndEditorExitsOne()
        {
            using (var project = new ProjectFolder())
            {
                // RunEditor reports the exit code and console output, while Run lets exceptions
                // reach the test, which the next test relies on.
                var run = project.RunEditor();

                Assert.Equal(1, run.ExitCode);
                Assert.Contains("LastBuild.buildreport not found!", run.Output);
                // The marker file is named after the failure and holds the same word.
                Assert.Equal("BuildReportNotFound", project.Output("BuildReportNotFound").Trim());
            }
        }

        [Fact]
        public void UnloadableReport_WritesMarkerAndLetsTheLoadExceptionOut()
        {
            using (var project = new ProjectFolder())
            {
                project.Write("Library/LastBuild.buildreport", "not a build report");

                // ThrowsAny also accepts subclasses of JsonException. The marker must still be
                // written before the exception escapes.
                Assert.ThrowsAny<JsonException>(() => project.Run());
                Assert.Equal("BuildReportLoadFailed", project.Output("BuildReportLoadFailed").Trim());
            }
        }

        [Fact]
        public void ReportWithNoFiles_WritesTheHeaderAndTheTablesAfterIt()
        {
            using (var project = new ProjectFolder())
            {
                project.WriteReport("\"StandaloneLinux64\"", "Builds/game");

                project.Run();

                // With no files argument the table holds only its header, yet projectinfo.json is
                // still written.
                Assert.Equal("File,Size", project.Output("output_files.csv").Trim());
                Assert.Contains("\"Platform\"      : \"StandaloneLinux64\"", project.Output("projectinfo.json"));
            }
        }

        [Fact]
        public void LoadedReport_IsCopiedByWriteTime_TempAssetsGo_AndASecondRunStartsEmpty()
        {
            using (var project = new ProjectFolder())
            {
                project.WriteReport("\"StandaloneLinux64\"", "Builds/game", files: """[ { "path": "Builds/game", "size": 1 } ]""");
                var writeTime = new DateTime(2024, 3, 3, 14, 5, 9);
                // These relative paths rely on the current directory being the project root, since
                // the editor APIs used here also read Library/, Assets/ and ProjectSettings/ by
                // relative path.
                File.SetLastWriteTime("Library/LastBuild.buildreport", writeTime);
                Directory.CreateDirectory("SolroLin");
                // A file left over from an earlier run, which the export is expected to delete.
                File.WriteAllText("SolroLin/stale.csv", "old");

                project.Run();

                // The copy's name is built from the report's last write time, not from the time of
                // the run.
                string copyName = "Build_" + writeTime.ToString("yyyy-dd-MMM-HH-mm-ss") + ".buildreport";
                Assert.Equal(File.ReadAllText("Library/LastBuild.buildreport"), project.Output(copyName));
                // Both the temporary folder and the .meta file that importing into it creates must
                // be gone.
                Assert.False(Directory.Exists("Assets/SolroLinTmp"));
                Assert.False(File.Exists("Assets/SolroLinTmp.meta"));
                Assert.False(File.Exists("SolroLin/stale.csv"));

                // An hour later gives a different copy name, and the second run must clear the
                // first copy, leaving exactly one.
                File.SetLastWriteTime("Library/LastBuild.buildreport", writeTime.AddHours(1));
                project.Run();

                Assert.False(File.Exists(Path.Combine("SolroLin", copyName)));
                Assert.Single(Directory.GetFiles("SolroLin", "*.buildreport"));
            }
        }

        [Fact]
        public void Messages_AreNumberedPerTypeInOrderFirstSeen_AndQuotedCellsReadBack()
        {
            using (var project = new ProjectFolder())
            {
                // Type 7 is not a LogType member, so its "other" message lands in no table. The
                // "a" in the second step and the repeated "e" reuse the numbers they got when
                // first seen.
                project.WriteReport("\"StandaloneLinux64\"", "Builds/game", files: """[ { "path": "Builds/game", "size": 1 } ]""", steps: """
                    [ { "name": "Compile, link", "depth": 0, "duration": "00:00:01", "messages": [
                          { "type": "Log", "content": "a" }, { "type": "Log", "content": "b" }, { "type": "Log", "content": "c" },
                          { "type": "Assert", "content": "assert \"x\"" }, { "type": "Exception", "content": "line 1\nline 2" } ] },
                      { "name": "Pack", "depth": 1, "duration": "00:00:02", "messages": [
                          { "type": "Log", "content": "a" }, { "type": "Log", "content": "d, e" }, { "type": 7, "content": "other" },
                          { "type": "Warning", "content": "w" }, { "type": "Error", "content": "e" }, { "type": "Error", "content": "e" } ] } ]
                    """);

                project.Run();

                var steps = project.Csv("build_steps.csv");
                Assert.Equal(new[] { "Compile, link", "1.000", "##0##1##2", "##0", "", "##0", "" }, steps[1].Skip(1));
                // Skip(1) drops Depth. The log cell ##0##3 is "a" reused plus "d, e" as the fourth
                // new log, and the two identical errors give ##0##0.
                Assert.Equal(new[] { "Pack", "2.000", "##0##3", "", "##0", "", "##0##0" }, steps[2].Skip(1));
                Assert.Equal(new[] { "0,a", "1,b", "2,c", "3,d, e" }, project.Csv("log_msgs.csv").Skip(1).Select(row => string.Join(",", row)));
                Assert.Equal("assert \"x\"", project.Csv("assert_msgs.csv")[1][1]);
                Assert.Equal("line 1\nline 2", project.Csv("exception_msgs.csv")[1][1]);
                Assert.DoesNotContain("other", string.Concat(Directory.GetFiles("SolroLin", "*_msgs.csv").Select(File.ReadAllText)));
                foreach (string table in new[] { "build_steps.csv", "log_msgs.csv", "assert_msgs.csv", "warning_msgs.csv", "exception_msgs.csv", "error_msgs.csv" })
                {
                    var rows = project.Csv(table);
                    // Equal column counts show that commas inside cells are quoted rather than
                    // splitting the row.
                    Assert.All(rows, row => Assert.Equal(rows[0].Length, row.Length));
                }
            }
        }
    }
}

/*
 * Covers Android and iOS builds whose package is a zip. Each entry becomes a row with its
 * uncompressed and compressed sizes, and TotalSize becomes the package's length on disk. The
 * package is taken from the -AndroidBundlePath argument when that file exists, otherwise from the
 * report's output path. With neither on disk, the report's own file list and total are used. The
 * last test reads a zip directly with ZipArchiveReader.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;
using ZipArchive;

namespace BuildReportSDK.Tests
{
    public class MobileTests
    {
        /// <summary>
        /// Writes a zip whose entries hold the given texts, the first one stored, the rest deflated.
        /// </summary>
        private static string WriteZip(ProjectFolder project, string relativePath, params (string Name, string Text)[] entries)
        {
            // An empty file opened in Update mode becomes a new archive.
            string path = project.WriteBytes(relativePath, new byte[0]);
            using (var zip = System.IO.Compression.ZipFile.Open(path, ZipArchiveMode.Update))
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    // The first entry is stored, so its two sizes match; the others are deflated,
                    // so repeated text shrinks.
                    ZipArchiveEntry entry = zip.CreateEntry(entries[i].Name, i == 0 ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                    using (var stream = entry.Open())
                        stream.Write(Encoding.ASCII.GetBytes(entries[i].Text));
                }
            }
            return path;
        }

        private static string Rows(ProjectFolder project, string name)
        {
            return string.Join("|", project.Csv(name).Select(row => string.Join(",", row)));
        }

        [Fact]
        public void AndroidBundlePathArgument_SizesEachEntryOfThatApk()
        {
            using (var project = new ProjectFolder())
            {
                // The report's own path, Builds/other.apk, is never written, so only the argument
                // can give a Found package.
                project.WriteReport("\"Android\"", "Builds/other.apk", files: """[ { "path": "Builds/other.apk", "size": 1 } ]""");
                string apk = WriteZip(project, "Pipeline/game.apk", ("AndroidManifest.xml", "manifest"), ("lib/arm64/libmain.so", new string('x', 1000)));

                // EditorUserBuildSettings matches -buildTarget case-insensitively into
                // BuildTarget.
                var run = project.RunEditor("-buildTarget", "Android", "-AndroidBundlePath", apk);

                Assert.True(run.ExitCode == 0, run.Output);
                var summary = project.Summary();
                Assert.Equal("[FromPipelineArg][Found]" + apk, summary["OutputPath"]);
                Assert.Equal(new FileInfo(apk).Length.ToString(), summary["TotalSize"]);
                var rows = project.Csv("output_files.csv");
                // The stored 8-character manifest gives 8,8, while the 1000 repeated characters
                // are deflated to less than 1000.
                Assert.Equal("File,UncompressedSize,CompressedSize|AndroidManifest.xml,8,8", string.Join("|", rows.Take(2).Select(row => string.Join(",", row))));
                Assert.Equal(new[] { "lib/arm64/libmain.so", "1000" }, rows[2].Take(2));
                Assert.True(int.Parse(rows[2][2]) < 1000);
                Assert.Contains("\"Platform\"      : \"Android\"", project.Output("projectinfo.json"));
            }
        }

        [Fact]
        public void AndroidBundlePathArgumentNotThere_FallsBackToOutputPath()
        {
            using (var project = new ProjectFolder())
            {
                project.WriteReport("\"Android\"", "Builds/game.apk", files: """[ { "path": "Builds/game.apk", "size": 1 } ]""");
                WriteZip(project, "Builds/game.apk", ("classes.dex", "dex"), ("resources.arsc", "arsc"));

                // The argument names a file that isn't there, so the console logs that, and the
                // report's path, which does exist, is used instead.
                var run = project.RunEditor("-AndroidBundlePath", Path.Combine(project.Root, "missing.apk"));

                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Contains("BundlePath From PipelineArg NotFound", run.Output);
                Assert.Equal("[FromUnityAPI][Found]Builds/game.apk", project.Summary()["OutputPath"]);
                // Only the stored entry's compressed size is fixed; resources.arsc is deflated, so
                // its compressed size isn't asserted.
                Assert.StartsWith("File,UncompressedSize,CompressedSize|classes.dex,3,3|resources.arsc,4,", Rows(project, "output_files.csv"));
            }
        }

        [Fact]
        public void IosIpa_RowsLoseTheCommonPayloadFolder()
        {
            using (var project = new ProjectFolder())
            {
                project.WriteReport("\"iOS\"", "Builds/game.ipa", files: """[ { "path": "Builds/game.ipa", "size": 1 } ]""");
                // Both entries share the folder Payload/Game.app/, which is dropped from the rows.
                string ipa = WriteZip(project, "Builds/game.ipa", ("Payload/Game.app/Info.plist", "plist"), ("Payload/Game.app/Data/level0", "level"));

                project.Run();

                var summary = project.Summary();
                Assert.Equal("[FromUnityAPI][Found]Builds/game.ipa", summary["OutputPath"]);
                Assert.Equal(new FileInfo(ipa).Length.ToString(), summary["TotalSize"]);
                var rows = project.Csv("output_files.csv");
                Assert.Equal(new[] { "Info.plist", "Data/level0" }, rows.Skip(1).Select(row => row[0]));
            }
        }

        [Fact]
        public void FileRows_KeepWholeNamesThatShareLettersOrAreAPrefixOfAnother()
        {
            using (var project = new ProjectFolder())
            {
                project.WriteReport("\"iOS\"", "Builds/game.ipa", files: """[ { "path": "Builds/game.ipa", "size": 1 } ]""");
                // The names share the characters "Payload/Game.app/Info", yet the rows must keep
                // Info.plist and Info whole, so only whole folders are dropped.
                WriteZip(project, "Builds/game.ipa", ("Payload/Game.app/Info.plist", "plist"), ("Payload/Game.app/Info", "info"));

                project.Run();

                Assert.Equal(new[] { "Info.plist", "Info" }, project.Csv("output_files.csv").Skip(1).Select(row => row[0]));
            }

            using (var project = new ProjectFolder())
            {
                // No package is on disk, so the report's list is used; game is a prefix of
                // game.apk and must not be cut out of it.
                project.WriteReport("\"Android\"", "Builds/game.apk",
                    files: """[ { "path": "Builds/game.apk", "size": 700 }, { "path": "Builds/game", "size": 7 } ]""");

                project.Run();

                Assert.Equal("File,Size|game.apk,700|game,7", Rows(project, "output_files.csv"));
            }
        }

        [Fact]
        public void BundleNotThere_ReportsTheReportsOwnSizeAndFiles()
        {
            using (var project = new ProjectFolder())
            {
                // The package is never written, so the summary gives NotFound and the report's
                // total of 777.
                project.WriteReport("\"Android\"", "Builds/game.apk", totalSize: 777,
                    files: """[ { "path": "Builds/game.apk", "size": 700 }, { "path": "Builds/mapping.txt", "size": 77 } ]""");

                project.Run();

                var summary = project.Summary();
                Assert.Equal("[FromUnityAPI][NotFound]Builds/game.apk", summary["OutputPath"]);
                Assert.Equal("777", summary["TotalSize"]);
                Assert.Equal("File,Size|game.apk,700|mapping.txt,77", Rows(project, "output_files.csv"));
            }
        }

        [Fact]
        public void ZipArchiveReader_ReadsNamesAndBothSizesOfStoredAndDeflatedEntries()
        {
            using (var project = new ProjectFolder())
            {
                // "plain text" is 10 bytes and stored, so both its sizes are 10. The 5000 copies
                // of one letter deflate to at most 100 bytes.
                string path = WriteZip(project, "bundle.zip", ("data/stored.txt", "plain text"), ("data/deflated.bin", new string('a', 5000)));

                using (var reader = new ZipArchiveReader(path))
                {
                    Assert.Equal(new FileInfo(path).Length, reader.FileLength());
                    var entries = reader.Entries();
                    // FullName() gives the path inside the archive, and Name only the part after
                    // the last slash.
                    Assert.Equal(new[] { "data/stored.txt", "data/deflated.bin" }, entries.Select(entry => entry.FullName()));
                    Assert.Equal(new[] { "stored.txt", "deflated.bin" }, entries.Select(entry => entry.Name));
                    Assert.Equal(10u, entries[0].UncompressedSize);
                    Assert.Equal(10u, entries[0].CompressedSize);
                    Assert.Equal(5000u, entries[1].UncompressedSize);
                    Assert.InRange(entries[1].CompressedSize, 1u, 100u);
                }
            }
        }
    }
}

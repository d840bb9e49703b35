/*
 * Gives each test a throwaway Unity project folder under the temp path and makes it the process's
 * current directory until Dispose restores the previous one and deletes the folder tree. Tests
 * write inputs such as the last build report into it. They then either call the runner in-process
 * or start a separate process with batch-mode arguments aimed at the folder. Results are read back
 * from CSV files in the SolroLin subfolder through a small quoted-CSV reader. The current
 * directory is shared by the whole process, so instances must not overlap, which is why tests run
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using WELVANO.BuildReportSDK;
using Xunit;

// Each test makes the current folder a project folder of its own, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BuildReportSDK.Tests
{
    /// <summary>
    /// A Unity project folder that a test writes, made the current folder as the editor does.
    /// </summary>
    internal sealed class ProjectFolder : IDisposable
    {
        /// <summary>
        /// Captured by the field initializer before the constructor changes the current directory,
        /// so Dispose can go back to it.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();

        public ProjectFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each instance gets its own
            // folder name.
            Root = Path.Combine(Path.GetTempPath(), "buildreport-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Directory.SetCurrentDirectory(Root);
        }

        public string Root { get; }

        public string Write(string relativePath, string text)
        {
            return WriteBytes(relativePath, Encoding.UTF8.GetBytes(text));
        }

        public string WriteBytes(string relativePath, byte[] data)
        {
            string path = Path.Combine(Root, relativePath);
            // Creates any missing parents, such as Library for "Library/LastBuild.buildreport".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Writes Library/LastBuild.buildreport; steps, files and appendices are JSON arrays.
        /// </summary>
        public void WriteReport(string platform, string outputPath, string steps = "[]", string files = "[]", string appendices = "[]", long totalSize = 4321)
        {
            // With $$ single braces stay literal JSON and double braces are holes. Platform goes
            // in unquoted, so callers pass the JSON token itself, while outputPath is wrapped in
            // quotes.
            Write("Library/LastBuild.buildreport", $$"""
                {
                  "summary": { "platform": {{platform}}, "result": "Succeeded", "outputPath": "{{outputPath}}",
                               "guid": "0123456789abcdef0123456789abcdef", "buildStartedAt": "2026-12-01T10:00:00Z",
                               "totalTime": "00:01:30", "totalSize": {{totalSize}}, "options": "Development" },
                  "steps": {{steps}},
                  "files": {{files}},
                  "m_Appendices": {{appendices}}
                }
                """);
        }

        public string Output(string name)
        {
            return File.ReadAllText(Path.Combine(Root, "SolroLin", name));
        }

        public List<string[]> Csv(string name)
        {
            return ParseCsv(Output(name));
        }

        public Dictionary<string, string> Summary()
        {
            // Skips the header row and maps the first cell to the second. A duplicate key makes
            // ToDictionary throw.
            return Csv("summary.csv").Skip(1).ToDictionary(row => row[0], row => row[1]);
        }

        public void Run()
        {
            BuildReportRunnerInternal.Run();
        }

        /// <summary>
        /// Runs the editor stand-in as a process on this folder: its exit code and what it printed.
        /// </summary>
        public (int ExitCode, string Output) RunEditor(params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Unity.dll"));
            // The fixed arguments come first and the caller's extra arguments are appended after
            // them.
            foreach (string argument in new[] { "-batchmode", "-quit", "-projectPath", Root, "-executeMethod", "WELVANO.BuildReportSDK.BuildReportRunnerInternal.Run" }.Concat(arguments))
                start.ArgumentList.Add(argument);

            using (Process process = Process.Start(start))
            {
                // Stderr drains in the background while stdout is read, so neither pipe can fill
                // and stall the child. The result is all of stdout followed by all of stderr, not
                // interleaved.
                var errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Reads CSV text, with quoted cells that may hold commas, doubled quotes and line breaks.
        /// </summary>
        public static List<string[]> ParseCsv(string text)
        {
            var rows = new List<string[]>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Inside quotes a doubled quote becomes one literal quote and the second is
                // skipped, so "a""b" yields a"b.
                if (quoted && c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    cell.Append(text[++i]);
                else if (c == '"')
                    quoted = !quoted;
                else if (!quoted && c == ',')
                {
                    row.Add(cell.ToString());
                    cell.Clear();
                }
                else if (!quoted && c == '\n')
                {
                    // An unquoted newline ends the row. TrimEnd drops the \r of a CRLF line end.
                    row.Add(cell.ToString().TrimEnd('\r'));
                    rows.Add(row.ToArray());
                    row.Clear();
                    cell.Clear();
                }
                else
                    cell.Append(c);
            }
            return rows;
        }

        public void Dispose()
        {
            // Leaves the folder first so it is no longer the current directory when it is deleted
            // recursively.
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(Root, true);
        }
    }
}

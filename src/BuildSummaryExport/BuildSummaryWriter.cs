/*
 * Writes a build summary as key/value CSV rows to summary.csv in the exporter's output directory.
 * WriteSummary reads the build report, product name and bundle-path details from the
 * BuildReportExporter2 singleton and gets its writer from the LogWriterCache singleton. Each row
 * goes through WriteRow, which reuses one two-item list. OnPrepare and OnFinish do nothing here.
 */
namespace BuildSummaryExport {
    using System.Collections.Generic;
    using System.IO;
    using UnityEditor;
    using UnityEditor.Build.Reporting;
    using UnityEngine;
    using AssetBundleReporting;
    using CsvOutput;
    using Files;

    class BuildSummaryWriter : SingletonBase<BuildSummaryWriter> {
        /// <summary>
        /// Two-item list reused by every WriteRow call, so a row does not allocate a new list.
        /// </summary>
        List<string> rowBuffer;

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void WriteRow (StreamWriter writer, string key, string value) {
            // Created on first use, so WriteRow works even if nothing set it up earlier.
            if (rowBuffer == null) { rowBuffer = new List<string> (2); }

            rowBuffer.Clear ();
            rowBuffer.Add (key);
            rowBuffer.Add (value);
            CsvHelper.WriteRow (writer, rowBuffer, 2);

            // Emptied again after writing so the buffer keeps no row between calls.
            rowBuffer.Clear ();
        }

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void WriteSummary () {
            string sizeText;

            StreamWriter writer = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter (SingletonBase<BuildReportExporter2>.Instance.OutputDirectory + "summary.csv");
            BuildSummary summary = SingletonBase<BuildReportExporter2>.Instance.BuildReport.summary;

            // Header row first, then one row per field in a fixed order.
            WriteRow (writer, "Key", "Value");

            WriteRow (writer, "Name", UnityEngine.Application.productName);

            WriteRow (writer, "Platform", summary.platform.ToString ());

            WriteRow (writer, "BuildResult", summary.result.ToString ());

            // For a source whose ToString is A, a valid path and BundlePath p, the value is
            // "[A][Found]p".
            WriteRow (writer, "OutputPath", string.Format ("[{0}][{1}]{2}", SingletonBase<BuildReportExporter2>.Instance.BundlePathSource.ToString (), SingletonBase<BuildReportExporter2>.Instance.IsBundlePathValid ? "Found" : "NotFound", SingletonBase<BuildReportExporter2>.Instance.BundlePath));

            // Converted to local time and written with a two-digit year, e.g. 24-03-05 14:07:09.
            WriteRow (writer,
                "StartTime",
                summary.buildStartedAt.ToLocalTime ().ToString ("yy-MM-dd HH:mm:ss"));

            // Seconds as a double in the default ToString format, so fractional seconds are kept.
            WriteRow (
                writer,
                "TotalTime",
                summary.totalTime.TotalSeconds.ToString ());

            // For a mobile build whose archive was read, the size is the archive's length on disk
            // instead of the summary's total size.
            if (SingletonBase<BuildReportExporter2>.Instance.IsMobile && SingletonBase<BuildReportExporter2>.Instance.MobileAppendix != null) {
                sizeText = SingletonBase<BuildReportExporter2>.Instance.MobileAppendix.BuildSize.ToString ();
            } else {
                sizeText = summary.totalSize.ToString ();
            }

            WriteRow (writer, "TotalSize", sizeText);

            WriteRow (writer, "Options", summary.options.ToString ());

            // Flushed so the rows reach the file; the writer is not closed here.
            writer.Flush ();
        }

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnPrepare () {
        }

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnFinish () {
        }

    }

}

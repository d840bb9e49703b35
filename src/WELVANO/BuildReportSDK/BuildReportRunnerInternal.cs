/*
 * Runs a post-build reporting pass over Unity's build report and writes each report to the output
 * directory. Run prepares each singleton writer, loads command-line arguments, deletes the report
 * directory and then runs the exports in a fixed order. OutputFilesOutputer writes
 * output_files.csv, a list of built files with their sizes. It reads the report, the output
 * directory and the platform flags from the shared BuildReportExporter2 instance. The CSV layout
 * depends on whether the build is a mobile, mini-game or other build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AssetBundleReporting;
using BuildReportExporter;
using BuildReportLogging;
using BuildSummaryExport;
using CommandLineSettings;
using Files;
using Paths;
using ProjectInfoExporter;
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
    /// The start: the editor calls Run through -executeMethod after a build.
    /// </summary>
    public static class BuildReportRunnerInternal
    {
        /// <summary>
        /// When true, Output logs the absolute Temp root and every file path it checks to the Unity
        /// console. It is false unless set elsewhere.
        /// </summary>
        public static bool DebugMode = false;

        /// <summary>
        /// Preparation happens outside the try block, so an exception from any OnPrepare skips
        /// every OnFinish call below.
        /// </summary>
        public static void Run()
        {
            SingletonBase<LogWriterCache>.Instance.OnPrepare();
            SingletonBase<CommandLineConfig>.Instance.OnPrepare();
            SingletonBase<BuildReportExporter2>.Instance.OnPrepare();
            SingletonBase<BuildSummaryWriter>.Instance.OnPrepare();
            SingletonBase<BuildReportCsvExporter>.Instance.OnPrepare();
            SingletonBase<OutputFilesOutputer>.Instance.OnPrepare();
            SingletonBase<PackedAssetReportWriter>.Instance.OnPrepare();
            SingletonBase<ProjectInfoWriter>.Instance.OnPrepare();
            try
            {
                SingletonBase<CommandLineConfig>.Instance.LoadArguments();
                BuildReportHelpers.DeleteReportDir();
                // Output runs later in this sequence and reads BuildReport and OutputDirectory
                // from the same BuildReportExporter2 instance that this call runs on.
                SingletonBase<BuildReportExporter2>.Instance.ExportBuildReport();
                SingletonBase<BuildSummaryWriter>.Instance.WriteSummary();
                SingletonBase<BuildReportCsvExporter>.Instance.WriteReport();
                SingletonBase<OutputFilesOutputer>.Instance.Output();
                SingletonBase<PackedAssetReportWriter>.Instance.WritePackedAssetReport();
                SingletonBase<ProjectInfoWriter>.Instance.WriteProjectInfo();
            }
            finally
            {
                // Writers are finished in the reverse of their preparation order. This runs even
                // when an export throws, and the exception still propagates after the last
                // OnFinish.
                SingletonBase<ProjectInfoWriter>.Instance.OnFinish();
                SingletonBase<PackedAssetReportWriter>.Instance.OnFinish();
                SingletonBase<OutputFilesOutputer>.Instance.OnFinish();
                SingletonBase<BuildReportCsvExporter>.Instance.OnFinish();
                SingletonBase<BuildSummaryWriter>.Instance.OnFinish();
                SingletonBase<BuildReportExporter2>.Instance.OnFinish();
                SingletonBase<CommandLineConfig>.Instance.OnFinish();
                SingletonBase<LogWriterCache>.Instance.OnFinish();
            }
        }
    }

    /// <summary>
    /// Writes output_files.csv, one row per built file with its size or sizes. Files under the
    /// project's Temp folder are left out, and paths are shortened to a shared folder prefix where
    /// the layout trims them.
    /// </summary>
    internal class OutputFilesOutputer : SingletonBase<OutputFilesOutputer>
    {
        /// <summary>
        /// Reflection handles for reading the files from a BuildReport, looked up by name on first
        /// use.
        /// </summary>
        System.Reflection.PropertyInfo pGetFiles = null;
        System.Reflection.MethodInfo mGetFiles = null;

        /// <summary>
        /// Prefers a GetFiles method over a files property. It returns null when neither exists or
        /// the value is not a BuildFile[]. The lookup is repeated only while both handles are still
        /// null.
        /// </summary>
        BuildFile[] GetBuildReportFiles()
        {
            BuildReport report = SingletonBase<BuildReportExporter2>.Instance.BuildReport;

            if (pGetFiles == null && mGetFiles == null)
            {
                pGetFiles = typeof(BuildReport).GetProperty("files");
                mGetFiles = typeof(BuildReport).GetMethod("GetFiles");
            }

            if (mGetFiles != null)
            {
                return mGetFiles.Invoke(report, null) as BuildFile[];
            }          
            else if (pGetFiles != null)
            {
                return pGetFiles.GetValue(report, null) as BuildFile[];
            }
            else
                return null;

        }

        public void Output()
        {
            // The file name is concatenated straight onto OutputDirectory, so that string must
            // already end with a separator.
            var sw = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(SingletonBase<BuildReportExporter2>.Instance.OutputDirectory + "output_files.csv");
            BuildReport report = SingletonBase<BuildReportExporter2>.Instance.BuildReport;
            // One list is reused for every row and cleared after each WriteRow. A capacity of 3
            // matches the widest row.
            List<string> dataList = new List<string>(3);

            //移除临时贴图打包目录 - Temp而不是temp
            string tempRootDirAbs = BuildReportHelpers.NormalizePath(Path.GetFullPath("Temp"));
            if(BuildReportRunnerInternal.DebugMode)
                Debug.Log("TempRoot:  " + tempRootDirAbs);
            // Layout choice: a mobile non-AssetBundle build with an appendix gets three columns
            // taken from the appendix. A mini-game non-AssetBundle build with platform settings
            // gets three columns from its file set. Anything else gets two columns from the
            // BuildReport files.
            if (SingletonBase<BuildReportExporter2>.Instance.IsMobile && SingletonBase<BuildReportExporter2>.Instance.MobileAppendix != null && !SingletonBase<BuildReportExporter2>.Instance.IsAssetBundleBuild)
            {
                dataList.Add("File");
                dataList.Add("UncompressedSize");
                dataList.Add("CompressedSize");
                CsvOutput.CsvHelper.WriteRow(sw, dataList, 3);
                dataList.Clear();

                // The report files are fetched here only to test for emptiness. When there are
                // none, just the header is written and the method returns before the final Flush.
                BuildFile[] files = GetBuildReportFiles();
                if (files == null || files.Length == 0)
                    return;

                // The common prefix starts as the first appendix path and is cut to the longest
                // prefix shared with every non-temp path, then back to its last folder, so the rows
                // show paths relative to that folder.
                string commonPath = SingletonBase<BuildReportExporter2>.Instance.MobileAppendix.Files[0].FullName();
                foreach (var file in SingletonBase<BuildReportExporter2>.Instance.MobileAppendix.Files)
                {
                    var path = BuildReportHelpers.NormalizePath(file.FullName());
                    if (path.StartsWith(tempRootDirAbs))
                    {
                        continue;
                    }
                    // A path that is only a prefix of the current common part cuts it to that path.
                    for (int i = 0; i < commonPath.Length; i++)
                    {
                        if (i < path.Length && commonPath[i] == path[i])
                            continue;
                        else
                        {
                            commonPath = commonPath.Substring(0, i);
                            break;
                        }
                    }
                }
                // Cuts back to the last '/'. For example, "/a/b/cat.png" and "/a/b/cow.png" share
                // "/a/b/c", which becomes "/a/b/". With no '/' present, LastIndexOf gives -1, the
                // prefix becomes empty and full paths are written.
                commonPath = commonPath.Substring(0, commonPath.LastIndexOf('/') + 1);

                foreach (var file in SingletonBase<BuildReportExporter2>.Instance.MobileAppendix.Files)
                {
                    var path = BuildReportHelpers.NormalizePath(file.FullName());
                    if (path.StartsWith(tempRootDirAbs))
                    {
                        continue;
                    }
                    long size = file.UncompressedSize;
                    long sizeCompressed = file.CompressedSize;

                    // With commonPath "/a/b/", the path "/a/b/cat.png" is written as "cat.png".
                    dataList.Add(path.Substring(commonPath.Length));
                    dataList.Add(size.ToString());
                    dataList.Add(sizeCompressed.ToString());
                    CsvOutput.CsvHelper.WriteRow(sw, dataList, 3);
                    dataList.Clear();
                }
            }
            else if (SingletonBase<BuildReportExporter2>.Instance.IsMiniGame && SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings!=null && !SingletonBase<BuildReportExporter2>.Instance.IsAssetBundleBuild)
            {
                dataList.Add("File");
                dataList.Add("UncompressedSize");
                dataList.Add("CompressedSize");
                CsvOutput.CsvHelper.WriteRow(sw, dataList, 3);
                dataList.Clear();

                // This layout applies no Temp filtering and no prefix trimming. Each row uses the
                // entry's own FileName().
                foreach (var file in SingletonBase<BuildReportExporter2>.Instance.ActivePlatformSettings.FileSet.Files())
                {

                    long size = file.UncompressedSize;
                    long sizeCompressed = file.CompressedSize;
                    dataList.Add(file.FileName());
                    dataList.Add(size.ToString());
                    dataList.Add(sizeCompressed.ToString());
                    CsvOutput.CsvHelper.WriteRow(sw, dataList, 3);
                    dataList.Clear();
                }
            }
            else
            {
                // The fallback, which also covers every AssetBundle build, has only one size
                // column because BuildFile exposes a single size.
                dataList.Add("File");
                dataList.Add("Size");
                CsvOutput.CsvHelper.WriteRow(sw, dataList, 2);
                dataList.Clear();

                BuildFile[] files = GetBuildReportFiles();
                if (files == null || files.Length == 0)
                    return;
                // The prefix is seeded from the first file's raw path, including a file that is
                // later skipped as temporary.
                string dirCommonPath = files[0].path;
                foreach (var file in files)
                {
                    var path = BuildReportHelpers.NormalizePath(file.path);
                    if(BuildReportRunnerInternal.DebugMode)
                        Debug.Log(path + " StartWithTemp: " + file.path.StartsWith(tempRootDirAbs));
                    if (path.StartsWith(tempRootDirAbs))
                    {
                        continue;
                    }
                    // Narrows the prefix exactly as in the mobile branch. A mismatch or a shorter
                    // path cuts it at the first differing index.
                    for (int i = 0; i < dirCommonPath.Length; i++)
                    {
                        if (i < path.Length && dirCommonPath[i] == path[i])
                            continue;
                        else
                        {
                            dirCommonPath = dirCommonPath.Substring(0, i);
                            break;
                        }

                    }
                }
                // Same folder cut as before. For example, "C:/proj/Build/Data/a" becomes
                // "C:/proj/Build/Data/".
                dirCommonPath = dirCommonPath.Substring(0, dirCommonPath.LastIndexOf('/') + 1);

                foreach (var file in files)
                {
                    var path = BuildReportHelpers.NormalizePath(file.path);
                    if(BuildReportRunnerInternal.DebugMode)
                        Debug.Log(path);
                    if (path.StartsWith(tempRootDirAbs))
                    {
                        continue;
                    }
                    // BuildFile.size is unsigned, so it is kept as ulong rather than the long used
                    // by the other two layouts.
                    ulong size = file.size;
                    dataList.Add(path.Substring(dirCommonPath.Length));
                    dataList.Add(size.ToString());
                    CsvOutput.CsvHelper.WriteRow(sw, dataList, 2);
                    dataList.Clear();

                }

            }

            // The writer is flushed but not disposed here. It stays with LogWriterCache, which
            // handed it out.
            sw.Flush();
        }

        /// <summary>
        /// Nothing is set up per run. The reflection handles stay unset until GetBuildReportFiles
        /// first needs them.
        /// </summary>
        public override void OnPrepare()
        {
        }

        /// <summary>
        /// Nothing to release. The cached reflection handles are left as they are.
        /// </summary>
        public override void OnFinish()
        {
        }
    }



    
}

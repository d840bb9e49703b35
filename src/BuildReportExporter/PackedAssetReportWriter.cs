/*
 * Exports a loaded build report asset as two linked CSV tables: packed_assets.csv gets one row per
 * appendix short path, and contents.csv gets one row per packed asset. The report is read through
 * SerializedObject property lookups, and each appendix object is opened in turn. An integer
 * short-path ID ties every contents row to its packed_assets row. Both writers come from
 * LogWriterCache under the exporter's output directory, and the report asset must already be
 * loaded into BuildReportExporter2 before the call.
 */
using System.Collections.Generic;
using System.IO;
using AssetBundleReporting;
using CsvOutput;
using Files;
using UnityEditor;
using UnityEngine;

namespace BuildReportExporter
{
    internal class PackedAssetReportWriter : SingletonBase<PackedAssetReportWriter>
    {
        /// <summary>
        /// Writes both header rows first, then walks m_Appendices; if the report has no such
        /// property, only the headers are written and flushed.
        /// </summary>
        public void WritePackedAssetReport()
        {
            var swPacked = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(SingletonBase<BuildReportExporter2>.Instance.OutputDirectory + "packed_assets.csv");
            var swContents = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(SingletonBase<BuildReportExporter2>.Instance.OutputDirectory + "contents.csv");
            // One reusable row buffer; it is cleared after every WriteRow, so each row starts
            // empty.
            var contentList = new List<string>(5);
            contentList.Add("ShortPath");
            contentList.Add("ShortPathID");
            CsvHelper.WriteRow(swPacked, contentList, 2);
            contentList.Clear();
            contentList.Add("ShortPathID");
            contentList.Add("Name");
            contentList.Add("Type");
            contentList.Add("PackedSize");
            contentList.Add("BuildTimeAssetPath");
            CsvHelper.WriteRow(swContents, contentList, 5);
            contentList.Clear();

            var serializedObject = new SerializedObject(SingletonBase<BuildReportExporter2>.Instance.LoadedReportAsset);
            var m_Appendices = serializedObject.FindProperty("m_Appendices");
            if (m_Appendices != null)
            {
                // Counts written short paths rather than array indices, so an appendix skipped for
                // a null reference or a missing m_ShortPath leaves no gap in the IDs.
                int shortPathID = 0;
                for (int i = 0; i < m_Appendices.arraySize; i++)
                {
                    var appendix = m_Appendices.GetArrayElementAtIndex(i);
                    Debug.Log(i);

                    if (appendix.objectReferenceValue == null)
                        continue;

                    SerializedObject so = new SerializedObject(appendix.objectReferenceValue);
                    Debug.Log(i);

                    var m_ShortPath = so.FindProperty("m_ShortPath");
                    if (m_ShortPath == null)
                        continue;

                    string shortPath = m_ShortPath.stringValue;
                    Debug.Log(i);
                    Debug.Log(shortPath);
                    contentList.Add(shortPath);
                    contentList.Add(shortPathID.ToString());
                    CsvHelper.WriteRow(swPacked, contentList, 2);
                    contentList.Clear();

                    var m_Contents = so.FindProperty("m_Contents");
                    if (m_Contents == null)
                        continue;

                    // Contents entries that lack a buildTimeAssetPath, or have an empty one,
                    // produce no row.
                    for (int x = 0; x < m_Contents.arraySize; x++)
                    {
                        var itemContent = m_Contents.GetArrayElementAtIndex(x);

                        var buildTimeAssetPath = itemContent.FindPropertyRelative("buildTimeAssetPath");
                        if (buildTimeAssetPath == null)
                            continue;

                        string assetPath = buildTimeAssetPath.stringValue;
                        if (string.IsNullOrEmpty(assetPath))
                            continue;

                        // The type column comes from the class of the importer at that path, or is
                        // "Unknown" when none is found.
                        var importer = AssetImporter.GetAtPath(assetPath);
                        string assetType;

                        if (importer != null)
                            assetType = importer.GetType().Name;
                        else
                            assetType = "Unknown";

                        // Drops the trailing "Importer" (eight characters), so TextureImporter is
                        // written as Texture; "Unknown" passes through unchanged.
                        if (assetType.EndsWith("Importer"))
                            assetType = assetType.Substring(0, assetType.Length - 8);

                        var packedSize = itemContent.FindPropertyRelative("packedSize");
                        string assetName = Path.GetFileName(assetPath);
                        // A missing packedSize property is written as 0.
                        int size = 0;
                        if (packedSize != null)
                            size = packedSize.intValue;

                        contentList.Add(shortPathID.ToString());
                        contentList.Add(assetName);
                        contentList.Add(assetType);
                        contentList.Add(size.ToString());
                        contentList.Add(assetPath);
                        CsvHelper.WriteRow(swContents, contentList, 5);
                        contentList.Clear();
                    }

                    // Advances only after this appendix's contents are written, so all of its
                    // contents rows share the ID on its packed_assets row.
                    shortPathID++;
                }
            }

            // Flushes both writers so the rows reach the files; neither writer is closed here.
            swPacked.Flush();
            swContents.Flush();
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Empty override of the SingletonBase hook, so there is no setup or teardown.
        /// </summary>
        public override void OnPrepare()
        {
        }

        public override void OnFinish()
        {
        }
    }
}

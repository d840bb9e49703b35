/*
 * Scans a mini-game build output folder and its subfolders for a compressed WebGL code file and a
 * compressed data file. For each one it records the name, the size on disk and the size of the
 * matching uncompressed file. The constructor runs this scan once and keeps the result in Files.
 * Code is recorded before data.
 */
using System.Collections.Generic;
using System.IO;

namespace WELVANO.BuildReportSDK.MiniGame
{
    internal class MiniGameAppendix
    {
        internal MiniGameAppendix(string miniGameOutputPath)
        {
            List<FileRecords.FileRecord> outputFiles = PrepareMiniGameOutputFiles(miniGameOutputPath);
            Files = outputFiles.ToArray();
        }

        /// <summary>
        /// Returns one or two records. Directory.GetFiles throws if the path is null or the folder
        /// does not exist, so an existing directory is required.
        /// </summary>
        private static List<FileRecords.FileRecord> PrepareMiniGameOutputFiles(string miniGameOutputPath)
        {
            List<string> tempCodeFilePathList = new List<string>();
            List<string> tempDataFilePathList = new List<string>();
            List<string> uncompressedCodeFilePathList = new List<string>();
            List<string> uncompressedDataFilePathList = new List<string>();
            List<FileRecords.FileRecord> outputFiles = new List<FileRecords.FileRecord>();

            // Patterns are searched in array order, so a .br match lands ahead of a .txt match and
            // is the one picked below when both exist.
            foreach (string codeNamePattern in wasmCodeNamePatterns)
            {
                tempCodeFilePathList.AddRange(Directory.GetFiles(miniGameOutputPath, codeNamePattern, SearchOption.AllDirectories));
            }
            foreach (string dataNamePattern in dataNamePatterns)
            {
                tempDataFilePathList.AddRange(Directory.GetFiles(miniGameOutputPath, dataNamePattern, SearchOption.AllDirectories));
            }
            // for uncompressed
            uncompressedCodeFilePathList.AddRange(Directory.GetFiles(miniGameOutputPath, uncompressedCodePattern, SearchOption.AllDirectories));
            uncompressedDataFilePathList.AddRange(Directory.GetFiles(miniGameOutputPath, uncompressedDataPattern, SearchOption.AllDirectories));

            if (tempCodeFilePathList.Count > 0)
            {
                // Only the first match is used, and any other code files found in other subfolders
                // are ignored.
                var codeFileInfo = new FileInfo(tempCodeFilePathList[0]);
                if (uncompressedCodeFilePathList.Count > 0)
                {
                    var uncompressedCodeFileInfo = new FileInfo(uncompressedCodeFilePathList[0]);
                    outputFiles.Add(new FileRecords.FileRecord(codeFileInfo.Name, codeFileInfo.Length, uncompressedCodeFileInfo.Length));
                }
                else
                {
                    // No uncompressed webgl.wasm was found, so its size is recorded as 0; a
                    // 300-byte compressed file yields (name, 300, 0).
                    outputFiles.Add(new FileRecords.FileRecord(codeFileInfo.Name, codeFileInfo.Length, 0L));
                }
            }
            if (tempDataFilePathList.Count > 0)
            {
                var dataFileInfo = new FileInfo(tempDataFilePathList[0]);
                if (uncompressedDataFilePathList.Count > 0)
                {
                    var uncompressedDataFileInfo = new FileInfo(uncompressedDataFilePathList[0]);
                    outputFiles.Add(new FileRecords.FileRecord(dataFileInfo.Name, dataFileInfo.Length, uncompressedDataFileInfo.Length));
                }
                else
                {
                    outputFiles.Add(new FileRecords.FileRecord(dataFileInfo.Name, dataFileInfo.Length, 0L));
                }
            }
            // An empty record keeps Files non-empty even when the folder has no matches.
            if (outputFiles.Count == 0)
            {
                // set empty file
                outputFiles.Add(new FileRecords.FileRecord(string.Empty, 0L, 0L));
            }
            return outputFiles;
        }

        internal FileRecords.FileRecord[] Files { get; }

        /// <summary>
        /// These patterns have no wildcard, so they match only files named exactly webgl.wasm or
        /// webgl.data.
        /// </summary>
        private const string uncompressedCodePattern = "webgl.wasm";
        private const string uncompressedDataPattern = "webgl.data";
        // for compressed
        private static string[] wasmCodeNamePatterns = new string[] { "*.webgl.wasm.code.unityweb.wasm.br", "*.webgl.wasm.code.unityweb.wasm.txt" };
        private static string[] dataNamePatterns = new string[] { "*.webgl.data.unityweb.bin.br", "*.webgl.data.unityweb.bin.txt" };
    }
}

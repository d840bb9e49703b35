/*
 * Scans a directory tree for the compressed wasm and data files of a build and describes each one
 * with a FileRecord. The record holds the compressed file's name and length, plus the length of
 * the matching uncompressed file when one exists. The constructor runs CollectFiles once and
 * stores the resulting array. Files then hands back that same array on every call. The static
 * constructor fills both pattern arrays before any instance can run the scan.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace BuildFileSets
{
    class BuildFileSet
    {
        /// <summary>
        /// Patterns for the compressed wasm file. The matches from all of them are pooled, and only
        /// the first one is kept.
        /// </summary>
        private static readonly string[] wasmPatterns;

        private static readonly string[] dataPatterns;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly FileRecords.FileRecord[] files;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal BuildFileSet(string directory)
        {
            // Directory.GetFiles throws if the directory does not exist, so a missing build folder
            // makes this constructor fail.
            files = CollectFiles(directory).ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal FileRecords.FileRecord[] Files()
        {
            return files;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<FileRecords.FileRecord> CollectFiles(string directory)
        {
            List<string> wasmFiles = new List<string>();
            List<string> dataFiles = new List<string>();
            List<string> rawWasmFiles = new List<string>();
            List<string> rawDataFiles = new List<string>();
            List<FileRecords.FileRecord> records = new List<FileRecords.FileRecord>();
            // Matches from both patterns go into one list, so wasmFiles[0] is the first hit of the
            // first pattern that found anything. Later hits are ignored.
            foreach (string searchPattern in wasmPatterns)
            {
                wasmFiles.AddRange(Directory.GetFiles(directory, searchPattern, SearchOption.AllDirectories));
            }
            foreach (string searchPattern in dataPatterns)
            {
                dataFiles.AddRange(Directory.GetFiles(directory, searchPattern, SearchOption.AllDirectories));
            }
            // Uncompressed sizes come from files named exactly webgl.wasm or webgl.data anywhere
            // under the directory. When none is found, 0 is recorded as the uncompressed size.
            rawWasmFiles.AddRange(Directory.GetFiles(directory, "webgl.wasm", SearchOption.AllDirectories));
            rawDataFiles.AddRange(Directory.GetFiles(directory, "webgl.data", SearchOption.AllDirectories));
            if (wasmFiles.Count > 0)
            {
                FileInfo wasmInfo = new FileInfo(wasmFiles[0]);
                if (rawWasmFiles.Count > 0)
                {
                    FileInfo rawWasmInfo = new FileInfo(rawWasmFiles[0]);
                    records.Add(new FileRecords.FileRecord(wasmInfo.Name, wasmInfo.Length, rawWasmInfo.Length));
                }
                else
                {
                    records.Add(new FileRecords.FileRecord(wasmInfo.Name, wasmInfo.Length, 0L));
                }
            }
            if (dataFiles.Count > 0)
            {
                FileInfo dataInfo = new FileInfo(dataFiles[0]);
                if (rawDataFiles.Count > 0)
                {
                    FileInfo rawDataInfo = new FileInfo(rawDataFiles[0]);
                    records.Add(new FileRecords.FileRecord(dataInfo.Name, dataInfo.Length, rawDataInfo.Length));
                }
                else
                {
                    records.Add(new FileRecords.FileRecord(dataInfo.Name, dataInfo.Length, 0L));
                }
            }
            // If neither kind of file is found, a single record with an empty name and zero sizes
            // is returned. The result therefore always holds at least one record.
            if (records.Count == 0)
            {
                records.Add(new FileRecords.FileRecord(string.Empty, 0L, 0L));
            }
            return records;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static BuildFileSet()
        {
            wasmPatterns = new string[]
            {
            "*.webgl.wasm.code.unityweb.wasm.br",
            "*.webgl.wasm.code.unityweb.wasm.txt"
            };
            dataPatterns = new string[]
            {
            "*.webgl.data.unityweb.bin.br",
            "*.webgl.data.unityweb.bin.txt"
            };
        }
    }
}

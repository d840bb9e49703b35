/*
 * Read-only holder for one build file's name and two sizes, all set once in the constructor.
 * BuildFileSet takes compressedSize from the compressed file and uncompressedSize from the plain
 * file. The uncompressed size is 0 when no plain file was found.
 */
using System.Runtime.CompilerServices;

namespace FileRecords
{
    class FileRecord
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly string fileName;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly long compressedSize;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly long uncompressedSize;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal FileRecord(string fileName, long compressedSize, long uncompressedSize)
        {
            this.fileName = fileName;
            this.compressedSize = compressedSize;
            this.uncompressedSize = uncompressedSize;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal string FileName()
        {
            return fileName;
        }

        internal long CompressedSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return compressedSize;
            }
        }

        internal long UncompressedSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return uncompressedSize;
            }
        }
    }
}

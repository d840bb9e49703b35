/*
 * Holds one ZIP entry's full path, its last path segment and the compressed and uncompressed sizes
 * read from the central directory. ZipArchiveReader creates one per header, and ToString shows the
 * full path.
 */
using System.Runtime.CompilerServices;

namespace ZipEntries
{
    class ZipEntry
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly string name;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly string fullName;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly uint compressedSize;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly uint uncompressedSize;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ZipEntry(string fullName, uint compressedSize, uint uncompressedSize)
        {
            this.fullName = fullName;
            // For "assets/img/a.png", LastIndexOf gives 10 and Name becomes "a.png". With no
            // slash, -1 + 1 = 0 keeps the whole string, and a trailing slash gives an empty Name.
            name = fullName.Substring(fullName.LastIndexOf('/') + 1);
            this.compressedSize = compressedSize;
            this.uncompressedSize = uncompressedSize;
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return name;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string FullName()
        {
            return fullName;
        }

        public uint CompressedSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return compressedSize;
            }
        }

        public uint UncompressedSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return uncompressedSize;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            return FullName();
        }
    }
}

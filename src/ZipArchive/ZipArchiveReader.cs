/*
 * Lists the entries of a ZIP file on disk with their names and sizes, without extracting anything.
 * The constructor opens the file and finds the end-of-central-directory record by scanning
 * backwards from the end. It reads the central directory's offset and entry count from that
 * record, then walks the headers one after another. Every read seeks the shared FileStream to an
 * absolute position, so reads depend on no earlier stream position. Numbers are decoded with
 * BitConverter in host byte order. The stream stays open until Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using ZipEntries;

namespace ZipArchive
{
    class ZipArchiveReader : IDisposable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string filePath;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly long fileLength;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly List<ZipEntry> entries;

        private readonly FileStream stream;

        /// <summary>
        /// Cached position of the end record. 0 also means "not yet found", so a record at file
        /// start would be searched for again on each call.
        /// </summary>
        private long endOfCentralDirectoryOffset;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ZipArchiveReader(string path)
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            // Validate throws when no end marker exists, so construction fails before any entry is
            // read.
            Validate();
            filePath = path;
            fileLength = stream.Length;
            entries = new List<ZipEntry>();

            long offset = GetCentralDirectoryOffset();
            int count = GetEntryCount();
            for (int i = 0; i < count; i++)
            {
                // Central directory header fields: name, extra and comment lengths sit at 28, 30
                // and 32, the sizes at 20 and 24, and the name starts at 46. For example, a
                // 10-byte name with no extra field or comment makes the next header start 56 bytes
                // further on.
                int nameLength = ReadUInt16(offset + 28);
                int extraLength = ReadUInt16(offset + 30);
                int commentLength = ReadUInt16(offset + 32);
                entries.Add(new ZipEntry(ReadString(offset + 46, nameLength), ReadUInt32(offset + 20), ReadUInt32(offset + 24)));
                // The next record starts after the name, the extra field and the comment.
                offset += 46 + nameLength + extraLength + commentLength;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string FilePath()
        {
            return filePath;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public long FileLength()
        {
            return fileLength;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<ZipEntry> Entries()
        {
            return entries;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private long GetEndOfCentralDirectoryOffset()
        {
            if (endOfCentralDirectoryOffset == 0L)
            {
                endOfCentralDirectoryOffset = FindEndOfCentralDirectory();
            }
            return endOfCentralDirectoryOffset;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private long FindEndOfCentralDirectory()
        {
            // The end-of-central-directory signature, turned into bytes in host order for
            // comparison.
            byte[] marker = BitConverter.GetBytes(101010256);
            // 65557 is the 22-byte minimum record plus the largest possible 65535-byte comment.
            // Starting at 4 checks the last four bytes first, then moves back one byte at a time.
            // Seeking before the start of a short file throws.
            for (int offset = 4; offset <= 65557; offset++)
            {
                stream.Seek(-offset, SeekOrigin.End);
                byte[] buffer = new byte[4];
                stream.Read(buffer, 0, 4);
                if (buffer.SequenceEqual(marker))
                {
                    // Steps back over the four signature bytes so Position is the start of the
                    // record.
                    stream.Seek(-4L, SeekOrigin.Current);
                    return stream.Position;
                }
            }
            throw new Exception("Archive invalid - could not find end-of-central-directory marker.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int GetEntryCount()
        {
            // At offset 10 the end record holds the total entry count, and at 16 the start offset
            // of the central directory.
            return ReadUInt16(GetEndOfCentralDirectoryOffset() + 10);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private long GetCentralDirectoryOffset()
        {
            return ReadUInt32(GetEndOfCentralDirectoryOffset() + 16);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] ReadBytes(long offset, int count)
        {
            stream.Seek(offset, SeekOrigin.Begin);
            byte[] buffer = new byte[count];
            stream.Read(buffer, 0, count);
            return buffer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ushort ReadUInt16(long offset)
        {
            return BitConverter.ToUInt16(ReadBytes(offset, 2), 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private uint ReadUInt32(long offset)
        {
            return BitConverter.ToUInt32(ReadBytes(offset, 4), 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ReadString(long offset, int count)
        {
            // Names are decoded with Encoding.Default, whatever encoding the archive used.
            return Encoding.Default.GetString(ReadBytes(offset, count));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Validate()
        {
            FindEndOfCentralDirectory();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            return FilePath();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            stream.Close();
        }
    }

}

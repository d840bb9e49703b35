using System.Collections.Generic;
using ZipArchive;
using ZipEntries;

namespace WELVANO.BuildReportSDK.Mobile
{
    /// <summary>
    /// The size of an .apk or .ipa on disk and the entries of its archive.
    /// </summary>
    internal class MobileAppendix
    {
        internal MobileAppendix(string applicationPath)
        {
            using (var reader = new ZipArchiveReader(applicationPath))
            {
                BuildSize = reader.FileLength();
                Files = reader.Entries();
            }
        }

        internal long BuildSize { get; }

        internal List<ZipEntry> Files { get; }
    }
}

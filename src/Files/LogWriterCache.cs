using System.Collections.Generic;
using System.IO;

namespace Files
{
    /// <summary>
    /// Keeps one auto-flushing writer per path until CloseAllWriters; after that call the cache is
    /// null and OnPrepare must run again before any lookup.
    /// </summary>
    internal class LogWriterCache : SingletonBase<LogWriterCache>
    {
        private   Dictionary<string, StreamWriter> _writers;

        public override void OnPrepare()
        {
            _writers = new Dictionary<string, StreamWriter>();
        }

        public StreamWriter GetOrOpenWriter(string path)
        {
            StreamWriter sw;

            if (_writers.TryGetValue(path, out sw))
            {
                // A cached writer whose stream is gone is not replaced here; the new writer is
                // handed back uncached and without AutoFlush, so the caller must close it.
                if (sw.BaseStream != null)
                    return sw;

                return new StreamWriter(path);
            }

            sw = new StreamWriter(path);
            sw.AutoFlush = true;
            _writers.Add(path, sw);
            return sw;
        }

        /// <summary>
        /// The append flag only applies when a writer is opened; a cached writer for the path comes
        /// back as it is, whatever flag is passed.
        /// </summary>
        public StreamWriter GetOrOpenWriterAppend(string path, bool append)
        {
            StreamWriter sw;

            if (_writers.TryGetValue(path, out sw))
            {
                if (sw != null && sw.BaseStream != null)
                    return sw;

                return new StreamWriter(path, append);
            }

            sw = new StreamWriter(path, append);
            sw.AutoFlush = true;
            _writers.Add(path, sw);
            return sw;
        }

        /// <summary>
        /// Does not remove the writer from the cache, so the entry stays until CloseAllWriters.
        /// </summary>
        public void CloseWriter(StreamWriter streamWriter)
        {
            streamWriter.Close();
            streamWriter.Dispose();
        }

        public override void OnFinish()
        {
            CloseAllWriters();
        }

        public void CloseAllWriters()
        {
            foreach (var pair in _writers)
            {
                var streamWriter = pair.Value;

                if (streamWriter != null)
                {
                    streamWriter.Close();
                    streamWriter.Dispose();
                }
            }

            _writers.Clear();
            _writers = null;
        }
    }
}

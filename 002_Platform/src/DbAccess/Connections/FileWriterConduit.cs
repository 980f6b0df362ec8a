using System.IO;
using System.Text;

namespace Risk.Platform.DbAccess.Connections
{
    /// <summary>
    /// Writes lines to a flat file, UTF-8 without a byte order mark.
    /// </summary>
    public class FileWriterConduit : FileConduit
    {
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        private StreamWriter _writer;

        public FileWriterConduit(string filePath) : base(filePath)
        {
        }

        /// <summary>
        /// Opens the file for appending (or, with overwrite, truncates it); a missing file is created.
        /// </summary>
        public override void Open(bool overwrite)
        {
            // Closing first flushes and releases any writer from an earlier Open before the file
            // is opened again.
            Close();
            // The second argument means append, so it is the inverse of overwrite.
            _writer = new StreamWriter(ConnectionString, !overwrite, Utf8NoBom);
        }

        public void AppendLine(StringBuilder sb)
        {
            // Throws NullReferenceException before Open or after Close.
            _writer.WriteLine(sb);
        }

        public override void Close()
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}

using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace Risk.Platform.DbAccess.Connections
{
    /// <summary>
    /// Reads a delimited text file with a header line, one data line at a time.
    /// Fields are comma-separated (tab-separated when the header holds more tabs than commas) and may be quoted
    /// as in RFC 4180. Close releases the file but keeps the read position; the next read reopens it there.
    /// </summary>
    public class FileReaderConduit : FileConduit
    {
        private FileStream _stream;
        private long _position;
        private char _delimiter;
        private string[] _header;
        private string[] _next;

        public FileReaderConduit(string filePath) : base(filePath)
        {
        }

        public bool EndOfStream
        {
            // This reads and buffers the next line, so it may open the file. Repeated calls
            // consume nothing.
            get { return NextFields() == null; }
        }

        /// <summary>
        /// The next data line as a one-row reader; the line is consumed.
        /// </summary>
        public IDataReader ReadLine()
        {
            var reader = PeekLine();
            // Dropping the buffered fields is what consumes the line.
            _next = null;
            return reader;
        }

        /// <summary>
        /// The next data line as a one-row reader; the line is not consumed.
        /// </summary>
        public IDataReader PeekLine()
        {
            var fields = NextFields();
            if (fields == null)
            {
                throw new EndOfStreamException("No more data lines in " + ConnectionString);
            }
            return new FileRowReader(_header, fields);
        }

        public override void Close()
        {
            if (_stream == null) return;
            // The byte position is kept and reapplied on reopen. The header and any buffered line
            // stay in memory.
            _position = _stream.Position;
            _stream.Dispose();
            _stream = null;
        }

        private string[] NextFields()
        {
            if (_header == null)
            {
                // A UTF-8 byte order mark decodes to U+FEFF and is trimmed. An empty file gives a
                // header of one empty name and no data lines.
                var headerLine = (ReadRawLine() ?? string.Empty).TrimStart('\uFEFF');
                // A tie goes to comma, e.g. "a\tb,c" has one of each.
                _delimiter = headerLine.Count(c => c == '\t') > headerLine.Count(c => c == ',') ? '\t' : ',';
                _header = SplitFields(headerLine).Select(name => name.Trim()).ToArray();
            }
            if (_next == null)
            {
                var line = ReadRawLine();
                // Blank lines are skipped, including lines of only "\r", since ReadRawLine trims
                // it.
                while (line != null && line.Length == 0)
                {
                    line = ReadRawLine();
                }
                _next = line == null ? null : SplitFields(line);
            }
            return _next;
        }

        private string[] SplitFields(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            // The loop runs one past the end so that the last field is added and an open quote can
            // pull in the next line.
            for (var i = 0; i <= line.Length; i++)
            {
                if (i == line.Length)
                {
                    // a quoted field may run on over the line end
                    var more = quoted ? ReadRawLine() : null;
                    if (more == null)
                    {
                        fields.Add(field.ToString());
                        break;
                    }
                    // A newline inside quotes becomes "\n" even in CRLF files, since the "\r" was
                    // trimmed. The loop goes on at the joined "\n".
                    line += "\n" + more;
                }
                var c = line[i];
                if (quoted)
                {
                    if (c != '"') field.Append(c);
                    else if (i + 1 < line.Length && line[i + 1] == '"') field.Append(line[++i]);
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == _delimiter)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else field.Append(c);
            }
            return fields.ToArray();
        }

        private string ReadRawLine()
        {
            if (_stream == null)
            {
                // FileShare.Read lets other readers open the file meanwhile.
                _stream = new FileStream(ConnectionString, FileMode.Open, FileAccess.Read, FileShare.Read);
                _stream.Position = _position;
            }
            var bytes = new List<byte>();
            int b;
            while ((b = _stream.ReadByte()) != -1 && b != '\n')
            {
                bytes.Add((byte)b);
            }
            // Null is returned only at end of file with nothing read. A last line without a
            // newline is still returned.
            if (b == -1 && bytes.Count == 0) return null;
            // Splitting on the byte '\n' before decoding is sound for UTF-8, since no multibyte
            // sequence contains 0x0A.
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }
    }
}

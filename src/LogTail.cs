/*
 * Follows a growing game log from the point where it was opened and returns only complete lines
 * written after that point. The constructor records the file's length, its creation time and the
 * last bytes before that offset. Each Poll reopens the file, checks that these three still hold,
 * reads what was appended and splits it into lines. An unfinished line is carried over to the next
 * poll.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace IAmLegend
{
    public sealed class LogTail
    {
        /// <summary>
        /// offset is the byte position reading resumes from. skipPartial drops characters up to the
        /// next newline; it covers both a line already in progress at construction and an overlong
        /// line.
        /// </summary>
        private readonly string path; private long offset; private DateTime creation; private bool skipPartial;
        public long BytesRead { get { return offset; } }
        private byte[] anchor = new byte[0];
        private readonly StringBuilder pending = new StringBuilder();
        private readonly Decoder decoder;
        public LogTail(string file)
        {
            path = file;
            using (var stream = Open())
            {
                offset = stream.Length; creation = System.IO.File.GetCreationTimeUtc(path);
                // The text is decoded as ReadLog decodes it: code page 1252 unless the log starts
                // with a byte order mark.
                using (var reader = new StreamReader(stream, Encoding.GetEncoding(1252), true, 1024, true)) { reader.Peek(); decoder = reader.CurrentEncoding.GetDecoder(); }
                // If the last existing byte is not a newline, the line being written is only
                // partly new, so it is skipped rather than returned as a fragment.
                if (offset > 0) { stream.Position = offset - 1; skipPartial = stream.ReadByte() != 10; }
                SaveAnchor(stream);
            }
        }
        private FileStream Open() { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        private void SaveAnchor(FileStream stream)
        {
            // Keeps up to 64 bytes ending at offset, so Poll can detect content rewritten in
            // place; with offset 10 the anchor holds bytes 0 to 9, and with offset 0 it is empty
            // and always matches.
            int count = (int)Math.Min(64, offset); anchor = new byte[count]; stream.Position = offset - count; stream.Read(anchor, 0, count);
        }
        public List<string> Poll()
        {
            var lines = new List<string>();
            using (var stream = Open())
            {
                if (File.GetCreationTimeUtc(path) != creation || stream.Length < offset) throw new IOException("The log was replaced or shortened. Reconnect and start a fresh instance.");
                var check = new byte[anchor.Length]; stream.Position = offset - anchor.Length; stream.Read(check, 0, check.Length);
                if (!anchor.SequenceEqual(check)) throw new IOException("Previously read log content changed. Reconnect and start a fresh instance.");
                // At most 262144 bytes are consumed per call; any further data is left for later
                // polls.
                stream.Position = offset; var buffer = new byte[262144]; int read = stream.Read(buffer, 0, buffer.Length); offset += read;
                // The decoder keeps a character cut off at the end of the buffer for the next poll.
                var text = new char[decoder.GetCharCount(buffer, 0, read)]; int length = decoder.GetChars(buffer, 0, read, text, 0);
                for (int i = 0; i < length; i++)
                {
                    var c = text[i];
                    // Lines end at '\n' with a trailing '\r' removed. A line that reaches 16384
                    // characters without a newline is discarded up to its end. Text after the last
                    // newline waits in pending.
                    if (c == '\n') { if (!skipPartial) lines.Add(pending.ToString().TrimEnd('\r')); pending.Clear(); skipPartial = false; }
                    else if (!skipPartial) { if (pending.Length >= 16384) { pending.Clear(); skipPartial = true; } else pending.Append(c); }
                }
                SaveAnchor(stream);
            }
            return lines;
        }
    }
}

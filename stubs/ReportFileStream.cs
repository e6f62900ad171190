// Stand-in for NationalInstruments.TestStand.Shared.TSDotNetLib.ReportFileStream, a helper library
// that the test executive engine ships and that can't be had here: a read-write file stream that
// can insert, replace and delete text in the middle of the file. Only the members the library calls.
using System;
using System.IO;
using System.Text;

namespace NationalInstruments.TestStand.Shared.TSDotNetLib
{
    public class ReportFileStream : FileStream
    {
        public ReportFileStream(string path, FileMode mode, Encoding encoding)
            : base(path, mode, FileAccess.ReadWrite)
        {
            StringEncoding = encoding;
        }

        public Encoding StringEncoding { get; }

        /// <summary>
        /// Flushes the stream after each edit.
        /// </summary>
        public bool AutoFlush { get; set; }

        /// <summary>
        /// Inserts the text at the offset, moving later bytes up; returns the bytes inserted.
        /// </summary>
        public long Insert(long offset, string text)
        {
            return Replace(offset, 0, text);
        }

        /// <summary>
        /// Puts the text in place of length bytes at the offset; returns the new text's byte count.
        /// </summary>
        public long Replace(long offset, long length, string text)
        {
            byte[] bytes = StringEncoding.GetBytes(text ?? String.Empty);
            byte[] tail = new byte[Length - offset - length];
            Seek(offset + length, SeekOrigin.Begin);
            ReadExactly(tail);
            Seek(offset, SeekOrigin.Begin);
            Write(bytes);
            Write(tail);
            SetLength(offset + bytes.Length + tail.Length);
            if (AutoFlush)
            {
                Flush();
            }
            return bytes.Length;
        }

        /// <summary>
        /// Removes length bytes at the offset, moving later bytes down.
        /// </summary>
        public void Delete(long offset, long length)
        {
            Replace(offset, length, null);
        }
    }
}

using System.IO;
using System.Threading;

namespace TimeShifting.Media
{
    /// <summary>
    /// Reads a file that is still being written: at its end a read waits for more, and the
    /// stream ends when the file is gone or the stream is disposed
    /// </summary>
    public class LiveFileStream : FileStream
    {
        private bool disposed;

        /// <summary>
        /// Constructor. The writer may go on writing and deleting the file.
        /// </summary>
        /// <param name="filePath">File to follow</param>
        public LiveFileStream(string filePath)
            : base(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
        {}

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (!disposed)
            {
                int read = base.Read(buffer, offset, count);
                if (read > 0 || !File.Exists(Name)) return read;
                Thread.Sleep(20);
            }
            return 0;
        }

        protected override void Dispose(bool disposing)
        {
            disposed = true;
            base.Dispose(disposing);
        }
    }
}

using System;
using System.IO;

namespace NormeVio.Common
{
    /// <summary>
    /// A forward-only response stream that knows which byte of the file it is at: Position starts
    /// at the first byte of the downloaded range, so FileHelper.SetPositionOnStream can skip ahead.
    /// </summary>
    public class NetworkStreamWrapper : Stream
    {
        private readonly Stream _stream;
        private long _position;

        public NetworkStreamWrapper(Stream stream, long position)
        {
            _stream = stream;
            _position = position;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { return _position; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = _stream.Read(buffer, offset, count);
            _position += read;
            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _stream.Dispose();
            base.Dispose(disposing);
        }
    }
}

using System.IO;
using FenvoTra.IO.Listener;

namespace FenvoTra.IO
{
    /// <summary>
    /// Passes every call to the inner stream, which it leaves open, and adds the bytes written
    /// (Mode.Write) or read (Mode.Read) to the listener's Transferred.
    /// </summary>
    public class ProgressStream : ParentStream
    {
        private readonly IProgressListener _listener;
        private readonly Mode _mode;

        public ProgressStream(Stream stream, IProgressListener listener, Mode mode) : base(stream, true)
        {
            _listener = listener;
            _mode = mode;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = base.Read(buffer, offset, count);
            if (_mode == Mode.Read) _listener.Transferred += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
            if (_mode == Mode.Write) _listener.Transferred += count;
        }
    }
}

/*
 * Wraps an inner stream and passes seeking, length, position, reading and writing straight through
 * to it, so it adds no buffering or transformation of its own. The flag set in the constructor, or
 * later through LeaveInnerStreamOpen or its inverse DisposeChild, decides at disposal whether the
 * inner stream is closed. An optional callback passed to the constructor runs once during
 * disposal.
 */
using System;
using System.IO;
using FenvoTra.Common;

namespace FenvoTra.IO {
    public class ParentStream : TransformationStream {
        private Stream _stream;
        private bool _leaveInnerStreamOpen;
        private Action _disposeAction;

        /// <summary>
        /// Disposal is handed to Execute.All as three steps in order: close the inner stream (only
        /// on an explicit dispose and only if it is not left open), run and clear the callback,
        /// then drop the reference and dispose the base.
        /// </summary>
        protected override void Dispose(bool disposing) {
            Execute.All(
                () => {
                    if (disposing && _stream != null && !_leaveInnerStreamOpen) _stream.Close();
                },
                () => {
                    if (_disposeAction != null) _disposeAction.Invoke();
                    // Cleared so a second dispose does not run it again.
                    _disposeAction = null;
                },
                () => {
                    // When the inner stream is left open the reference is kept, so BaseStream
                    // still returns it after disposal.
                    if (!_leaveInnerStreamOpen) _stream = null;
                    base.Dispose(disposing);
                }
            );
        }

        public ParentStream(Stream stream, bool leaveInnerStreamOpen, Action disposeAction = null) {
            Guard.IsTrue<ArgumentNullException>(stream != null);
            _stream = stream;
            _leaveInnerStreamOpen = leaveInnerStreamOpen;
            _disposeAction = disposeAction;
        }

        /// <summary>
        /// Reports true whatever the inner stream supports; an unsupported read or write shows up
        /// only when the forwarded call reaches the inner stream.
        /// </summary>
        public override bool CanRead {
            get { return true; }
        }

        public override bool CanWrite {
            get { return true; }
        }

        /// <summary>
        /// Inverse view of LeaveInnerStreamOpen. Setting either one before disposal decides whether
        /// Dispose closes the inner stream.
        /// </summary>
        public bool DisposeChild {
            get { return !LeaveInnerStreamOpen; }
            set { LeaveInnerStreamOpen = !value; }
        }

        public bool LeaveInnerStreamOpen {
            get {
                return _leaveInnerStreamOpen;
            }
            set {
                _leaveInnerStreamOpen = value;
            }
        }

        public override bool CanSeek {
            get { return _stream.CanSeek; }
        }

        public override long Length {
            get { return _stream.Length; }
        }

        public override long Position {
            get {
                return _stream.Position;
            }
            set {
                _stream.Position = value;
            }
        }

        public Stream BaseStream {
            get { return _stream; }
        }

        public override long Seek(long offset, SeekOrigin origin) {
            return _stream.Seek(offset, origin);
        }

        public override void SetLength(long value) {
            _stream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count) {
            return _stream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count) {
            _stream.Write(buffer, offset, count);
        }
    }
}

using System.IO;

namespace FenvoTra.IO
{
    /// <summary>
    /// Base of the streams that wrap another; Flush does nothing and never throws.
    /// </summary>
    public abstract class TransformationStream : Stream
    {
        public override void Flush()
        {
        }
    }
}

/*
 * Enumerates the two access directions, Read and Write.
 */
using FenvoTra.Common;
using FenvoTra.IO.Tools;
using FenvoTra.IO.Listener;

namespace FenvoTra.IO
{
    public enum Mode
    {
        Read, Write
    }
}

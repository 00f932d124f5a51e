/*
 * Holds a total size and a settable running amount transferred against it.
 */
namespace FenvoTra.IO.Listener {
    public interface IProgressListener {
        long Size { get; set; }

        long Transferred { get; set; }
    }
}

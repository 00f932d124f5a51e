/*
 * Four result values; Error comes first, so it is the default zero value.
 */
namespace FenvoTra.Registry
{
    public enum EEditRegistryResult
    {
        Error,
        NotFound,
        FoundAndNotUpdated,
        FoundAndUpdated
    }
}

using System;
using System.Collections.Generic;
using DiscUtils.Registry;

namespace FenvoTra.Registry
{
    /// <summary>
    /// Shared helpers for walking registry keys.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// Useful for exception-safe iteration
        /// </summary>
        /// <param name="subKey">IEnumerator object must not be null!</param>
        /// <returns>Logical value of .MoveNext() method if there is no exception</returns>
        internal static bool MoveNextOverride(IEnumerator<RegistryKey> subKey)
        {
            if (subKey == null) throw new ArgumentNullException("subKey", "Subkey enumerator must not be null");
            try
            { return subKey.MoveNext(); }
            catch (Exception) { return false; }
        }
    }
}

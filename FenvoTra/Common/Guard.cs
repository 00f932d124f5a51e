using System;

namespace FenvoTra.Common
{
    /// <summary>
    /// Throws when a condition that must hold is false.
    /// </summary>
    public static class Guard
    {
        public static void IsTrue(bool condition)
        {
            IsTrue<InvalidOperationException>(condition);
        }

        public static void IsTrue<TException>(bool condition) where TException : Exception, new()
        {
            if (!condition) throw new TException();
        }
    }
}

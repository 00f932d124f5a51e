namespace FenvoTra.Registry
{
    /// <summary>
    /// Structure for holding Registry Key to edit with KeyValueName (path) and KeyValueToSet (value to set) for reg editing
    /// </summary>
    public class RegistryKeyValue
    {
        /// <summary>
        /// Path of the key below the hive root, with no HKEY prefix.
        /// </summary>
        public string RegKeyName { get; private set; }
        public string KeyValueName { get; private set; }
        public int KeyValueToSet { get; private set; }
        public RegistryKeyValue(string regKeyName, string keyValueName, int keyValueToSet)
        {
            RegKeyName = regKeyName;
            KeyValueName = keyValueName;
            KeyValueToSet = keyValueToSet;
        }
    }
}

/*
 * Turns metadata registry entries into RegistryKeyValue items. It strips a leading root and hive
 * name from each key path and gives every item the value 0.
 */
using System;
using System.Collections.Generic;

namespace FenvoTra.Registry
{
    public static class RegKeyNamesConverter
    {
        private static bool isConversionNeeded(string splittedRegKeyName)
        {
            return splittedRegKeyName.Contains("HKEY");
        }

        /// <param name="regKeyNames">Input is not empty and not null</param>
        public static List<RegistryKeyValue> Execute(IEnumerable<P2VRegistryEntries> regKeyNames)
        {
            List<RegistryKeyValue> newRegKeys = new List<RegistryKeyValue>();
            String[] stringSeparators = new String[] { "\\" };
            foreach (P2VRegistryEntries regKey in regKeyNames)
            {
                string newRegKey = string.Empty;
                string newKeyValue = regKey.Value;
                int newKeyValueToSet = 0;
                string[] splittedRegKeyName = regKey.Key.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);

                // The check is case-sensitive and looks only at the first part. For example,
                // "HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Services\disk" becomes
                // "ControlSet001\Services\disk". With two parts the second is kept; with one part
                // the key stays as is. A key with no non-empty part throws, because index 0 does
                // not exist.
                if (isConversionNeeded(splittedRegKeyName[0]))
                {
                    for (int i = 0; i < splittedRegKeyName.Length; i++)
                    {
                        if (i > 1 && i < splittedRegKeyName.Length - 1) newRegKey = newRegKey + splittedRegKeyName[i] + "\\";
                        else if (i == splittedRegKeyName.Length - 1) newRegKey += splittedRegKeyName[i];
                    }
                }
                else newRegKey = regKey.Key;
                newRegKeys.Add(new RegistryKeyValue(newRegKey, newKeyValue, newKeyValueToSet));
            }
            // An empty input list ends in ArgumentNullException.
            if (newRegKeys.Count == 0) throw new ArgumentNullException();
            return newRegKeys;
        }
    }
}

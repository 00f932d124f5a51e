using System;
using System.Collections.Generic;
using System.IO;

namespace FenvoTra.Registry.DefaultBoot
{
    public static class RegistryControlSetExtend
    {
        /// <summary>
        /// Extends the control set of given RegKeyNames if necessary
        /// </summary>
        /// <param name="regContent">stream of SYSTEM hive raw content</param>
        /// <param name="regKeys">List of registry keys to modify with this class</param>
        public static List<RegistryKeyValue> GetExtendedKeysList(Stream regContent, List<RegistryKeyValue> regKeys)
        {
            if (regContent == null)
                throw new ArgumentNullException("regContent", "RegContent must not be null");
            if (regKeys == null)
                throw new ArgumentNullException("regKeys", "RegKeys must not be null");
            if (regKeys.Count < 1)
                throw new ArgumentException("RegKeys must not be empty", "regKeys");
            Finder defBootControlSetFinder = new Finder();
            return GetExtendedKeysList(
                defBootControlSetFinder.FindDefaultRegistryNamespaces(regContent),
                regKeys);
        }

        /// <summary>
        /// Duplicates entries whose first level contains controlset001 for every given prefix (if it does not exist)
        /// with 'Start' : '0' value
        /// </summary>
        /// <param name="prefixesList">Prefixes e.g. of ControlSet001</param>
        /// <param name="regKeys">Input is not null and not empty</param>
        public static List<RegistryKeyValue> GetExtendedKeysList(List<string> prefixesList, List<RegistryKeyValue> regKeys)
        {
            if (prefixesList == null)
                throw new ArgumentNullException("prefixesList", "Prefixes list must not be null");
            if (prefixesList.Count < 1)
                throw new ArgumentException("Prefixes list must not be empty", "prefixesList");
            if (regKeys == null)
                throw new ArgumentNullException("regKeys", "RegKeys must not be null or empty");
            if (regKeys.Count < 1)
                throw new ArgumentException("RegKeys must not be empty", "regKeys");

            List<string> newRegKeys = new List<string>();
            if (prefixesList.Count > 1)
            {

                foreach (RegistryKeyValue regKey in regKeys)
                {
                    string regKeyName = regKey.RegKeyName;
                    // A name with no separator is all first level.
                    if (regKeyName.Split('\\')[0].ToLower().Contains("controlset001"))
                    {
                        foreach (var prefix in prefixesList) newRegKeys.Add(ChangePrefix(regKeyName, prefix));
                    }
                }

                foreach (string newRegKeyName in newRegKeys)
                {
                    bool restrict = false;
                    foreach (RegistryKeyValue regKeyValue in regKeys) if (regKeyValue.RegKeyName.ToLower() == newRegKeyName.ToLower()) restrict = true;
                    // The added copies always set Start to 0, whatever value name the source entry
                    // used, and are skipped if the same path is already present, ignoring case.
                    if (!restrict) regKeys.Add(new RegistryKeyValue(newRegKeyName, "Start", 0));
                }
            }
            return regKeys;
        }

        private static string ChangePrefix(string regKeyName, string regKeyNamePrefix)
        {
            if (string.IsNullOrEmpty(regKeyName))
                throw new ArgumentNullException("regKeyName", "regKeyName must not be null or empty");
            if (string.IsNullOrEmpty(regKeyNamePrefix))
                throw new ArgumentNullException("regKeyNamePrefix", "regKeyNamePrefix must not be null or empty");
            // Keeps everything from the first separator on, so "ControlSet001\Services\x" with
            // prefix "ControlSet002" becomes "ControlSet002\Services\x"; a name with no separator
            // becomes the prefix alone.
            regKeyName = regKeyName.Substring(regKeyName.Split('\\')[0].Length);
            return regKeyNamePrefix + regKeyName;
        }
    }
}

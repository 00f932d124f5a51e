/*
 * Sets integer registry values inside a hive read from a stream. EditRegistryKeys opens the hive
 * once. For each requested key, editRegistryKey walks the path level by level with a subkey
 * enumerator, descending until the last level, where it writes KeyValueToSet if the current value
 * differs. Each key yields one EEditRegistryResult keyed by its name, and a failure on one key is
 * recorded without stopping the others.
 */
using DiscUtils.Registry;
using System;
using System.Collections.Generic;
using System.IO;

namespace FenvoTra.Registry
{
    public class RegEditor
    {
        public Stream RegistryContent { get; private set; }
        public IEnumerable<RegistryKeyValue> NewKeyValues { get; private set; }
        public RegEditor(Stream registryContent, IEnumerable<RegistryKeyValue> newKeyValues)
        {
            RegistryContent = registryContent ?? throw new ArgumentException("Registry content is null", "registryContent");
            NewKeyValues = newKeyValues ?? throw new ArgumentNullException("newKeyValues", "Key-value enumerator is null");
        }

        /// <summary>
        /// When true, a value already equal to KeyValueToSet is written again and reported as
        /// FoundAndUpdated.
        /// </summary>
        private bool forceEdit;

        private EEditRegistryResult editRegistryKey(RegistryKeyValue regKey, RegistryHive hive)
        {
            IEnumerator<RegistryKey> subKey = hive.Root.SubKeys.GetEnumerator(), subSubKey = null;
            string fullPath = string.Empty;
            bool updated = false, found = false;
            EEditRegistryResult retVal = EEditRegistryResult.Error;

            foreach (string levelName in regLevels(regKey.RegKeyName))
            {
                while (Utils.MoveNextOverride(subKey))
                {
                    // A subkey matches, ignoring case, on either the bare level name or the path
                    // walked so far plus that level, so both forms of subkey name are found.
                    bool correctSubKeyReached = string.Equals(levelName, subKey.Current.Name, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(fullPath + "\\" + levelName, subKey.Current.Name, StringComparison.OrdinalIgnoreCase);
                    if (!correctSubKeyReached) continue;
                    // A matching key that has children and is not the full requested path is
                    // entered. The last level is recognised only when the subkey's name equals the
                    // whole RegKeyName.
                    if (subKey.Current.SubKeyCount > 0 && !lastLevel(subKey.Current.Name, regKey.RegKeyName))
                    {
                        subSubKey = subKey.Current.SubKeys.GetEnumerator();
                        break;
                    }
                    else if (subKey.Current.ValueCount > 0 && subKey.Current.GetValue(regKey.KeyValueName) != null && lastLevel(subKey.Current.Name, regKey.RegKeyName))
                    {
                        found = true;
                        // The cast requires an integer value; any other type throws
                        // InvalidCastException, which EditRegistryKeys records for this key.
                        if ((int)subKey.Current.GetValue(regKey.KeyValueName) != regKey.KeyValueToSet || forceEdit)
                        {
                            subKey.Current.SetValue(regKey.KeyValueName, regKey.KeyValueToSet);
                            updated = true;
                        }
                        break;
                    }
                    else continue;
                }

                if (!string.IsNullOrEmpty(fullPath)) fullPath += @"\";
                fullPath += levelName;
                // Without a descent the enumerator is left exhausted. Once a level is missing,
                // every later level also ends NotFound, and a key that lacks the named value ends
                // the same way.
                if (subSubKey != null)
                {
                    subKey = subSubKey;
                    subSubKey = null;
                }
                else if (!found) retVal = EEditRegistryResult.NotFound;
                else if (!updated & found) retVal = EEditRegistryResult.FoundAndNotUpdated;
                else if (updated & found) retVal = EEditRegistryResult.FoundAndUpdated;
                else throw new Exception("Current subkey: " + subKey.Current.Name + Environment.NewLine +
                                         "full path     : " + fullPath + Environment.NewLine +
                                         "found         : " + found.ToString() + Environment.NewLine +
                                         "levelKeyName  : " + updated.ToString());
            }
            return retVal;
        }

        private string[] regLevels(string regKey)
        {
            // Empty parts are dropped, so "\Services\\disk\" gives "Services" and "disk".
            return regKey.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private bool lastLevel(string subKeyName, string regKeyName)
        {
            return string.Equals(subKeyName, regKeyName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Edits every regKey in KeyValue pair
        /// </summary>
        public Dictionary<string, EEditRegistryResult> EditRegistryKeys(out Exception[] exceptions)
        {
            List<Exception> regErrors = new List<Exception>();
            EEditRegistryResult edited;
            Dictionary<string, EEditRegistryResult> retVal = new Dictionary<string, EEditRegistryResult>();
            // One hive serves all keys, so a later entry sees the edits made by earlier ones.
            using (RegistryHive hive = new RegistryHive(RegistryContent))
            {
                foreach (RegistryKeyValue regKey in NewKeyValues)
                {
                    try
                    {
                        edited = editRegistryKey(regKey, hive);
                        // A repeated key name, with another value under the same key, keeps the
                        // later result.
                        retVal[regKey.RegKeyName] = edited;
                    }
                    catch (Exception e)
                    {
                        // A failed key is left out of the result dictionary, and its exception
                        // wraps the cause with the key name.
                        regErrors.Add(new Exception("Registry edit problem for key: " + regKey.RegKeyName, e));
                    }
                }
            }
            // exceptions is null, not empty, when every key succeeded.
            if (regErrors.Count == 0) exceptions = null;
            else exceptions = regErrors.ToArray();
            return retVal;
        }
    }
}

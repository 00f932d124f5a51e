using DiscUtils.Registry;
using System;
using System.Collections.Generic;
using System.IO;

namespace FenvoTra.Registry.DefaultBoot
{
    internal class Finder
    {
        /// <summary>
        /// Collects the names of all control sets in the root of the given hive
        /// </summary>
        /// <param name="registryContent">Content of the HKLM hive registry file</param>
        /// <returns>Controlset names in HKLM/SYSTEM/ or empty</returns>
        internal List<string> FindDefaultRegistryNamespaces(Stream registryContent)
        {
            if (registryContent == null) throw new ArgumentNullException("registryContent", "Registry content is null");
            // Disposes the hive but not the stream passed in.
            using (RegistryHive hive = new RegistryHive(registryContent))
            {
                IEnumerator<RegistryKey> subKey = hive.Root.SubKeys.GetEnumerator();
                List<string> defaultBootNames = new List<string>();
                while (Utils.MoveNextOverride(subKey))
                {
                    if (subKey.Current.Name == null) continue;
                    string subKeyName = subKey.Current.Name;
                    bool isControlSetName = subKeyName.ToLower().Contains("controlset");
                    if (isControlSetName)
                    {
                        defaultBootNames.Add(subKeyName);
                    }
                }
                return defaultBootNames;
            }
        }
    }
}

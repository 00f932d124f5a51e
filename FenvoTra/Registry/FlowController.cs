/*
 * Edits integer registry values in a SYSTEM hive, driven by a metadata file. The path overloads
 * fill in defaults and open files, then pass streams to the stream overload. That overload
 * converts the metadata's registry entries into RegistryKeyValue items and reaches the hive in one
 * of three ways: as a plain host file, on a known NTFS partition in a raw image, or by scanning
 * every NTFS volume in the image. Each way ends in editRegistryStream, which copies the keys to
 * every control set in the hive and runs RegEditor. Per-key errors are gathered and raised as one
 * exception only after every key has been tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Streams;
using FenvoTra.IO.Tools;
using FenvoTra.Registry.DefaultBoot;
using FenvoTra.Utils;

namespace FenvoTra.Registry
{
    /// <summary>
    /// Use flowcontroller if you want simple API for registries editing
    /// </summary>
    public class FlowController
    {
        private static Dictionary<string, EEditRegistryResult> editRegistryStream(Stream regContent, List<RegistryKeyValue> regKeys, out Exception[] exceptions)
        {
            List<RegistryKeyValue> newRegKeys = new List<RegistryKeyValue>();
            // Copies the list because GetExtendedKeysList adds entries to the list it is given, so
            // the caller's list stays unchanged.
            foreach (RegistryKeyValue s in regKeys) newRegKeys.Add(s);
            // Finder reads the hive here for its control set names, and RegEditor opens the same
            // stream again below. With ControlSet001 and ControlSet002 found, each key under
            // ControlSet001 gains a ControlSet002 twin that sets Start to 0, unless the list
            // already names that path. With only one control set the list is unchanged, and a hive
            // whose root has no key containing "controlset" throws ArgumentException.
            newRegKeys = RegistryControlSetExtend.GetExtendedKeysList(regContent, newRegKeys);
            return new RegEditor(regContent, newRegKeys).EditRegistryKeys(out exceptions);
        }
        private static Dictionary<string, EEditRegistryResult> editRegistryKeysForDisk(Stream rawDiskStream,
                                                                                       string registryPath,
                                                                                       List<RegistryKeyValue> regKeys,
                                                                                       out Exception[] exceptions)
        {
            // Registers the DiscUtils assemblies so FileSystemManager.DetectFileSystems can
            // recognise NTFS on each partition.
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(FileSystemManager).Assembly);
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(NtfsFileSystem).Assembly);
            exceptions = null;
            VolumeManager volMgr = new VolumeManager(rawDiskStream);
            LogicalVolumeInfo[] logicalVolumes = volMgr.GetLogicalVolumes();
            // With no volume list the method returns null and leaves exceptions null, and the
            // caller passes that null on.
            if (logicalVolumes == null) return null;

            Dictionary<string, EEditRegistryResult> allEdits = new Dictionary<string, EEditRegistryResult>();
            List<Exception> allExceptions = new List<Exception>();
            foreach (LogicalVolumeInfo partition in logicalVolumes)
            {
                if (partition == null) continue;
                using (SparseStream partitionStream = partition.Open())
                {
                    foreach (DiscUtils.FileSystemInfo fsystem in FileSystemManager.DetectFileSystems(partitionStream))
                    {
                        // The name is compared ignoring case, and every other file system on the
                        // partition is skipped.
                        if (!"ntfs".Equals(fsystem.Name, StringComparison.InvariantCultureIgnoreCase)) continue;
                        using (NtfsFileSystem ntfsFs = new NtfsFileSystem(partitionStream))
                        {
                            Stream regFile = null;
                            try
                            {
                                regFile = FileManager.OpenFileFromNtfs(ntfsFs, registryPath, FileMode.Open, FileAccess.ReadWrite);
                                Dictionary<string, EEditRegistryResult> edits = editRegistryStream(regFile, regKeys, out Exception[] volumeExceptions);
                                if (volumeExceptions != null) allExceptions.AddRange(volumeExceptions);
                                if (edits != null)
                                {
                                    // A second volume that holds the same key path replaces the
                                    // result of the first.
                                    foreach (KeyValuePair<string, EEditRegistryResult> e in edits) allEdits[e.Key] = e.Value;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Only a missing hive is ignored, so volumes without the file are
                                // passed over. Any other failure stops the whole scan, and copies
                                // already edited on earlier volumes stay edited.
                                if (!(ex is FileNotFoundException)) throw;
                            }
                            finally { if (regFile != null) regFile.Dispose(); }
                        }
                    }
                }
            }
            // Unlike the null return above, a scan that finds no hive yields an empty dictionary
            // and an empty array.
            exceptions = allExceptions.ToArray();
            return allEdits;
        }

        public static Dictionary<string, EEditRegistryResult> EditRegistryKeysFromMetadata(
            Stream metadataContent,
            Stream imageContent,
            string registryPath)
        {
            if (metadataContent == null) throw new ArgumentNullException("metadataContent", "Metadata content is null");
            if (string.IsNullOrEmpty(registryPath)) throw new ArgumentException("Registry path is null or empty", "registryPath");

            MetadataExplorer metaInfo = new MetadataExplorer(metadataContent);
            List<RegistryKeyValue> newRegKeys = RegKeyNamesConverter.Execute(metaInfo.RegistryKeys);
            // Value.One is 1, so this rejects an empty list.
            if (newRegKeys == null || newRegKeys.Count < Value.One) throw new Exception("No registry keys after conversion");

            Exception[] exceptions;
            Dictionary<string, EEditRegistryResult> editResults;
            // A null image means registryPath names a file on the host, which is how the directory
            // overload builds it.
            if (imageContent == null)
            {
                if (!File.Exists(registryPath)) throw new FileNotFoundException("Registry path not found: " + registryPath);
                using (FileStream regFs = File.Open(registryPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    editResults = editRegistryStream(regFs, newRegKeys, out exceptions);
                }
            }
            else
            {
                using (Stream rawDisk = FileManager.GetRawStream(imageContent))
                {
                    // A negative offset or a length below 1 means the metadata names no system
                    // partition, so every NTFS volume in the image is searched. Otherwise the hive
                    // is opened only on the partition at that offset and length.
                    if (metaInfo.SystemPartitionOffset < 0 || metaInfo.SystemPartitionLength < 1) editResults = editRegistryKeysForDisk(rawDisk, registryPath, newRegKeys, out exceptions);
                    else
                    {
                        using (NtfsFileSystem ntfsFs = FileManager.OpenNtfsFileSystem(rawDisk, metaInfo.SystemPartitionOffset, metaInfo.SystemPartitionLength))
                        {
                            using (Stream regFile = FileManager.OpenFileFromNtfs(ntfsFs, registryPath, FileMode.Open, FileAccess.ReadWrite))
                            {
                                editResults = editRegistryStream(regFile, newRegKeys, out exceptions);
                            }
                        }
                    }
                }
            }
            // RegEditor reports success as null and the disk scan as an empty array, so both cases
            // are checked. Each message goes on its own line and the first exception becomes the
            // inner one. Every key has been tried by now, so the edits that succeeded stay in the
            // hive.
            if (exceptions != null && exceptions.Length > Value.Zero)
            {
                StringBuilder errors = new StringBuilder();
                Exception innerEx = null;
                for (int i = Value.Zero; i < exceptions.Length; i++)
                {
                    if (i == Value.Zero) innerEx = exceptions[i];
                    errors.Append(exceptions[i].Message + Environment.NewLine);
                }
                throw new Exception("Error while editing registry entries: " + errors.ToString(), innerEx);
            }
            return editResults;
        }

        /// <summary>
        /// Edits registry hives based on json info
        /// </summary>
        /// <param name="metadataPath">Path of analyze.json file</param>
        /// <param name="imagePath">Path of the raw disk image: single file or directory with raw segments</param>
        /// <param name="registryPath">Path to the registry hive</param>
        public static Dictionary<string, EEditRegistryResult> EditRegistryKeysFromMetadata(string metadataPath, string imagePath, string registryPath)
        {
            if (string.IsNullOrEmpty(metadataPath)) throw new ArgumentException("Metadata path is null or empty", "metadataPath");
            if (string.IsNullOrEmpty(imagePath)) throw new ArgumentException("Image path is null or empty", "imagePath");
            if (!File.Exists(metadataPath)) throw new FileNotFoundException("Metadata path does not exist: " + metadataPath);

            using (FileStream metadataFs = File.Open(metadataPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A directory is taken as the image's file tree on the host. A file is opened as
                // the raw image that holds the hive.
                if (Directory.Exists(imagePath))
                {
                    // The hive path's backslashes become the platform separator, and leading
                    // separators are stripped so the join does not produce a doubled separator.
                    if (!imagePath.EndsWith(Path.DirectorySeparatorChar.ToString())) imagePath += Path.DirectorySeparatorChar.ToString();
                    registryPath = registryPath.Replace('\\', Path.DirectorySeparatorChar);
                    while (registryPath.StartsWith(Path.DirectorySeparatorChar.ToString())) registryPath = registryPath.Substring(Value.One);
                    // For example, where the separator is '/', imagePath "/mnt/img" and
                    // registryPath "\Windows\System32\config\SYSTEM" give
                    // "/mnt/img/Windows/System32/config/SYSTEM".
                    registryPath = imagePath + registryPath;
                    return EditRegistryKeysFromMetadata(metadataFs, null, registryPath);
                }
                else if (File.Exists(imagePath))
                {
                    // The image is opened ReadWrite because the hive is edited in place inside it.
                    using (FileStream imageFs = File.Open(imagePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    {
                        return EditRegistryKeysFromMetadata(metadataFs, imageFs, registryPath);
                    }
                }
                else throw new FileNotFoundException("Image path does not exist: " + imagePath);
            }
        }

        public static Dictionary<string, EEditRegistryResult> EditRegistryKeysFromMetadata(string metadataPath, string imagePath)
        {
            // The SYSTEM hive's path from the volume root: it is looked up inside NTFS, or joined
            // to the image folder in the directory case.
            string defaultWinSysDir = "\\Windows\\System32\\config\\SYSTEM";
            return EditRegistryKeysFromMetadata(metadataPath, imagePath, defaultWinSysDir);
        }

        public static Dictionary<string, EEditRegistryResult> EditRegistryKeysFromMetadata(string metadataPath)
        {
            string imagePath = FileManager.GetPathWithExtension(metadataPath, ".raw");
            // The image is expected to be a file next to the metadata with a .raw extension. If
            // the derived path equals the metadata path, the metadata file would be opened as its
            // own image, so it is refused.
            if (imagePath.Equals(metadataPath)) throw new Exception("Generated raw path is the same as metadata path: " + imagePath);
            return EditRegistryKeysFromMetadata(metadataPath, imagePath);
        }
    }
}

/*
 * Implements the "edit-registry" command, which applies registry edits from a metadata file to a
 * disk image and returns a text report of each key's outcome.
 */
using System;
using System.Collections.Generic;
using DorreTor.ParserTool;
using FenvoTra.IO.Tools;
using FenvoTra.Registry;

namespace DorreTor.Commands
{
    public class EditRegistry : ACommand<Object>
    {
        #region ACommand<Object>

        public override string Name
        {
            get { return "edit-registry"; }
        }

        public override string Description
        {
            get { return "Edits registry entries"; }
        }

        protected override void InitializeParser(Parser parser)
        {
            parser
                .AddParameter(new Parameter("metadataPath")
                {
                    LongName = "metadata-path",
                    Description = "Path to metadata file.",
                    ValueDescription = "PATH"
                })
                .AddParameter(new Parameter("imagePath")
                {
                    LongName = "image-path",
                    Description = "Path to image file. Default is *.raw",
                    ValueDescription = "PATH",
                    Required = false
                })
                .AddParameter(new Parameter("regPath")
                {
                    LongName = "registry-path",
                    Description = @"Path to registry file. Default is: \Windows\System32\config\SYSTEM",
                    ValueDescription = "PATH",
                    Required = false
                });
        }

        /// <summary>
        /// Returns null when parsing produced no result. Otherwise it returns one line per edited
        /// key, made of the key, a space and its EEditRegistryResult. An empty result dictionary
        /// gives an empty string.
        /// </summary>
        protected override Object ExecuteCommand(Result result)
        {
            if (result == null)
            {
                return null;
            }

            var metadataPath = (string)result.GetValue("metadataPath");
            var imagePath = (string)result.GetValueNoThrow("imagePath");
            var registryPath = (string)result.GetValueNoThrow("regPath");

            // Only null triggers the fallback: an omitted image path is derived from the metadata
            // path with ".raw" as the extension. An explicitly empty value is passed on as it is.
            if (imagePath == null)
            {
                imagePath = FileManager.GetPathWithExtension(metadataPath, ".raw");
            }

            Dictionary<string, EEditRegistryResult> resultsDict;
            String resultString = String.Empty;

            // A null or empty registry path uses the overload without a hive path. Any other value
            // names the hive file inside the image.
            if (String.IsNullOrEmpty(registryPath))
            {   /* use default */
                resultsDict = FlowController.EditRegistryKeysFromMetadata(metadataPath, imagePath);
            }
            else
            {
                resultsDict = FlowController.EditRegistryKeysFromMetadata(metadataPath, imagePath, registryPath);
            }

            foreach (var item in resultsDict)
            {
                resultString += item.Key + " " + item.Value + Environment.NewLine;
            }

            return resultString;
        }

        #endregion ACommand<Object>
    }
}

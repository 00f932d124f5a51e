/*
 * Implements the "create-vmdk" command, which passes the image path, optional VMDK path and
 * optional adapter type to Converter.CreateVmdkDescription.
 */
using DorreTor.ParserTool;
using FenvoTra.Raw.Tools;

namespace DorreTor.Commands
{
    public class CreateVmdkDescription : ACommand<object>
    {
        /// <summary>
        /// Command name. 
        /// </summary>
        public override string Name
        {
            get { return "create-vmdk"; }
        }

        /// <summary>
        /// Command description.
        /// </summary>
        public override string Description
        {
            get { return "Creates VMDK description for image"; }
        }

        /// <summary>
        /// Parameters for the command
        /// </summary>
        protected override void InitializeParser(Parser parser)
        {
            // Only image-path is required; vmdk-path and adapter-type may be omitted.
            parser
                .AddParameter(new Parameter("imagePath")
                {
                    LongName = "image-path",
                    Description = "Path to image.",
                    ValueDescription = "PATH"
                })
                .AddParameter(new Parameter("vmdkPath")
                {
                    LongName = "vmdk-path",
                    Description = "Path to VMDK description. If no path then the same file name is used with .vmdk",
                    ValueDescription = "PATH",
                    Required = false
                })
                .AddParameter(new Parameter("adapterType")
                {
                    LongName = "adapter-type",
                    Description = "Type of disk adapter. If no adapter then 'ide' is used",
                    ValueDescription = "ADAPTER",
                    Required = false
                });
        }

        /// <summary>
        /// Returns null without converting when parsing produced no result. GetValue is used for
        /// the required image path, while GetValueNoThrow returns null for omitted options. Those
        /// nulls are passed unchanged to the converter, which handles the fallbacks named in the
        /// parameter descriptions.
        /// </summary>
        protected override object ExecuteCommand(Result result)
        {
            if (result == null)
            {
                return null;
            }

            var imageFilePath = (string)result.GetValue("imagePath");
            var vmdkPath = (string)result.GetValueNoThrow("vmdkPath");
            var adapterType = (string)result.GetValueNoThrow("adapterType");

            Converter.CreateVmdkDescription(imageFilePath, vmdkPath, adapterType);

            return null;
        }
    }
}

/*
 * Checks what the program prints for help, for unknown commands and per-command usage, and how its
 * parameter parser reports malformed arguments. Most tests go through Helpers.Run. One test drives
 * the static DefaultParser directly with an empty argument list.
 */
using DorreTor.Default;
using Xunit;

namespace Tests
{
    public class HelpTests
    {
        /// <summary>
        /// Each command has to appear with its description. \s+ allows any column padding between
        /// the two.
        /// </summary>
        private static void assertCommandList(string output)
        {
            Assert.Contains("Available commands:", output);
            Assert.Matches(@"help\s+Prints this help", output);
            Assert.Matches(@"edit-registry\s+Edits registry entries", output);
            Assert.Matches(@"convert\s+Converts disk image", output);
            Assert.Matches(@"create-vmdk\s+Creates VMDK description for image", output);
            Assert.Matches(@"create-iscsi-server\s+Creates iSCSI server", output);
        }

        [Fact]
        public void HelpAndNoArgumentsListTheCommands()
        {
            assertCommandList(Helpers.Run("help"));
            // Running with no arguments must print the same list as help.
            assertCommandList(Helpers.Run());
        }

        [Fact]
        public void UnknownCommandListsTheCommandsThenFails()
        {
            string output = Helpers.Run("frobnicate");

            assertCommandList(output);
            // Carriage returns are removed so the check holds with either line ending. The error
            // must be the final line, after the list.
            Assert.EndsWith("ERROR: Bad command: frobnicate\n", output.Replace("\r", ""));
        }

        [Fact]
        public void CommandHelpPrintsUsageAndRunsNothing()
        {
            // The image path does not exist, so the absence of ERROR shows that --help stops the
            // command before it runs.
            string output = Helpers.Run("create-vmdk", "--help", "--image-path=missing.raw");

            Assert.Contains("Usage:", output);
            Assert.Contains("--image-path <PATH>", output);
            Assert.DoesNotContain("ERROR", output);
        }

        [Fact]
        public void ShowParamsPrintsTheParsedParametersBeforeRunning()
        {
            string output = Helpers.Run("create-vmdk", "--image-path=missing.raw", "--show-params");

            Assert.Contains("Param: imagePath", output);
            // The parsed value, printed in brackets, must appear before the error that running the
            // command produces.
            Assert.True(output.IndexOf("[missing.raw]") < output.IndexOf("ERROR: Image path does not exist"));
        }

        [Fact]
        public void NoArgumentsGiveAnEmptyResultWhenNoParameterIsRequired()
        {
            // DefaultParser is static and Main also uses it, so the test sets it up itself before
            // parsing nothing.
            DefaultParser.Initialize();
            DefaultParser.AddNonRequiredParameters();

            Assert.Empty(DefaultParameters.Set(DefaultParser.Parser, new string[0]).Dictionary);
        }

        [Fact]
        public void ParserRejectsMalformedParameters()
        {
            // In order: a missing required value, an unknown name, a value given to a switch, and
            // a value parameter given without a value.
            Assert.Contains("ERROR: No required parameters: inPath", Helpers.Run("convert", "--out-format=vhd"));
            Assert.Contains("ERROR: Bad parameter: nothing", Helpers.Run("convert", "--nothing=1"));
            Assert.Contains("ERROR: Switch parameter required: inPlace", Helpers.Run("convert", "--in-path=a.raw", "--in-place=yes"));
            Assert.Contains("ERROR: Value parameter required: inPath", Helpers.Run("convert", "--in-path"));
        }
    }
}

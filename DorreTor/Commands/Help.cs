using System;
using DorreTor.ParserTool;

namespace DorreTor.Commands
{
    /// <summary>
    /// Implements the "help" command; it takes no parameters, prints the help text from
    /// Program.PrintHelp and returns null.
    /// </summary>
    public class Help : ACommand<Object>
    {
        public override string Name
        {
            get { return "help"; }
        }

        public override string Description
        {
            get { return "Prints this help"; }
        }

        protected override void InitializeParser(Parser parser)
        {
        }

        protected override Object ExecuteCommand(Result result)
        {
            Program.PrintHelp();

            return null;
        }
    }
}

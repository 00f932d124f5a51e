/*
 * Parses a command's arguments with one shared static parser and hands the parsed result to the
 * subclass. Execute clears that parser, lets the subclass register its parameters, appends the
 * help and show-params switches, parses, and may echo the parsed values before calling
 * ExecuteCommand. Parse returns null after printing usage for --help, and that null reaches
 * ExecuteCommand.
 */
using System;
using System.Collections.Generic;
using DorreTor.Default;
using DorreTor.ParserTool;
using FenvoTra.Utils;
using Parser = DorreTor.ParserTool.Parser;
using Result = DorreTor.ParserTool.Result;

namespace DorreTor.Commands
{
  public abstract class ACommand<T>
  {
    /// <summary>
    /// Every command holds the same DefaultParser instance, so parameters registered by an earlier
    /// Execute call stay until Initialize clears them.
    /// </summary>
    private readonly Parser _parser = DefaultParser.Parser;

    public abstract string Name { get; }
    public abstract string Description { get; }

    protected abstract void InitializeParser(Parser parser);

    protected abstract T ExecuteCommand(Result result);

    public T Execute(string[] args)
    {
      if (args == null) throw new ArgumentNullException("args", "Arguments are null");

      // The order matters: clearing first drops earlier registrations, and the common switches
      // come last in usage output.
      DefaultParser.Initialize();
      InitializeParser(_parser);
      DefaultParser.AddNonRequiredParameters();

      var result = DefaultParameters.Set(_parser, args);
      var showParams = false;
      foreach (var arg in args) if (arg.StartsWith("--show-params")) { showParams = true; break; }

      if (showParams && result != null)
      {
        foreach (var pair in result.Dictionary)
        {
          Console.Write("Param: " + pair.Key);
          // Switches are stored with an empty list, so only the name is printed for them.
          if (pair.Value == null || pair.Value.Count < Value.One) { Console.WriteLine(); continue; }

          var count = pair.Value.Count;
          Console.Write("Values: ");
          for (int i = Value.Zero; i < count; i++)
          {
            var obj = pair.Value[i];
            if (obj != null) Console.Write(i == Value.Zero ? "[" + obj + "]" : " ," + "[" + obj + "]");
          }
          Console.WriteLine();
        }
      }

      return ExecuteCommand(result);
    }
  }
}

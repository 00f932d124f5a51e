using DorreTor.ParserTool;

namespace DorreTor.Default
{
  /// <summary>
  /// Class, which store Parser object instance and allows to add default parameters to it.
  /// </summary>
  public class DefaultParser
  {
    /// <summary>
    /// Parser object instance.
    /// </summary>
    public static readonly Parser Parser = new Parser();

    /// <summary>
    /// Clears and return Parser object instance.
    /// </summary>
    /// <returns>Parser object instance.</returns>
    public static Parser Initialize()
    {
      Parser.Clear();
      return Parser;
    }

    /// <summary>
    /// Adds default parameters, help and show-params flags (they are not required).
    /// </summary>
    public static void AddNonRequiredParameters()
    {
      // Both are switches, so they are never required and take no "=" value.
      Parser.AddParameter(new Parameter("help") { LongName = "help", Description = "Prints help", Switchable = true })
        .AddParameter(new Parameter("showParams") { LongName = "show-params", Description = "Shows used params with values", Switchable = true });
    }
  }
}

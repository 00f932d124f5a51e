using DorreTor.ParserTool;

namespace DorreTor.Default
{
  /// <summary>
  /// Class, which can be used to initialize Result object.
  /// </summary>
  public class DefaultParameters
  {
    /// <summary>
    /// Sets data, which will be stored in Parser object instance and in Result object instance.
    /// Uses Parser's Parse method.
    /// </summary>
    /// <param name="parser">Parser object instance.</param>
    /// <param name="args">String array.</param>
    /// <returns>Result object.</returns>
    public static Result Set(Parser parser, string[] args)
    {
      return parser.Parse(args);
    }
  }
}

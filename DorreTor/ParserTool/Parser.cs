using FenvoTra.Utils;
using System;
using System.Collections.Generic;
using System.Text;

namespace DorreTor.ParserTool
{
  /// <summary>
  /// Simple parser class. You can add parameters using AddParameter method,
  /// then call Parse function with args parameter. When any problem was going to occur, exception will be thrown.
  /// </summary>
  public class Parser
  {
    private List<Parameter> _parameters;
    private int _requiredCount;
    private List<int> _requiredIndexes;
    private List<int> _requiredIndexesCopy;
    private Result _result;

    /// <summary>
    /// Parse crosses found entries out of _requiredIndexes, so a fresh copy is taken before each
    /// run to let Parse be called again.
    /// </summary>
    private void _RestoreRequiredIndexes()
    {
      if (_requiredIndexesCopy == null) return;

      int count = _requiredIndexesCopy.Count;

      if (_requiredIndexes != null)
      {
        _requiredIndexes.Clear();
        _requiredIndexes = null;
      }

      _requiredIndexes = new List<int>(count);
      for (int i = Value.Zero; i < count; i++) _requiredIndexes.Add(_requiredIndexesCopy[i]);
    }

    /// <summary>
    /// Matches by LongName, not by Name; a parameter with a null LongName throws here.
    /// </summary>
    private int _IndexOf(string name)
    {
      int count = _parameters.Count;

      for (int i = Value.Zero; i < count; i++)
        if (_parameters[i].LongName.Equals(name))
          return i;

      return Value.Invalid;
    }

    #region Properties

    /// <summary>
    /// Parser's parsing result.
    /// </summary>
    public Result Result { get { return _result; } }

    /// <summary>
    /// List of added parameters.
    /// </summary>
    public List<Parameter> Parameters { get { return _parameters; } }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Clears whole data stored in parser.
    /// </summary>
    public void Clear()
    {
      if (_parameters != null)
      {
        _parameters.Clear();
        _parameters = null;
      }

      _requiredCount = Value.Zero;

      if (_requiredIndexes != null)
      {
        _requiredIndexes.Clear();
        _requiredIndexes = null;
      }

      if (_requiredIndexesCopy != null)
      {
        _requiredIndexesCopy.Clear();
        _requiredIndexesCopy = null;
      }

      if (_result != null)
      {
        _result.Clear();
        _result = null;
      }
    }

    /// <summary>
    /// Adds parameter to parser's list. Which parameters are required?
    /// Id parameter has Required flag set (by default Required flag is set),
    /// then parameter is required (to do that Switchable flag must not be set).
    /// When parameter is required, then even if next parameters use it, this parameter will be reminded
    /// as required parameter.
    /// List of required parameters are being reset, when Parse method is called, so it can be called again and again,
    /// when any problem occured.
    /// </summary>
    /// <param name="param">Parameter to add.</param>
    /// <returns>Self object.</returns>
    public Parser AddParameter(Parameter param)
    {
      if (param == null) throw new ArgumentNullException("param", "Parameter is null");

      if (_parameters == null) _parameters = new List<Parameter>();
      _parameters.Add(param);

      if (param.Required)
      {
        _requiredCount++;
        if (_requiredIndexes == null) _requiredIndexes = new List<int>();
        if (_requiredIndexesCopy == null) _requiredIndexesCopy = new List<int>();
        // The index stored is the parameter's position in _parameters, which later required-check
        // lookups depend on.
        int index = _parameters.Count - Value.One;
        _requiredIndexes.Add(index);
        _requiredIndexesCopy.Add(index);
      }

      return this;
    }

    /// <summary>
    /// Returns Parameter stored in parser.
    /// </summary>
    /// <param name="name">Parameter's name.</param>
    /// <returns>Parameter object.</returns>
    public Parameter GetParameter(string name)
    {
      int index = _IndexOf(name);
      if (index == Value.Invalid) return null;
      return _parameters[index];
    }

    /// <summary>
    /// Prints how to use parser data to Standard Output. Console class is used.
    /// </summary>
    public void PrintUsage()
    {
      if (_parameters == null) return;

      int max = Value.Zero;
      int len;
      foreach (var param in _parameters)
      {
        len = param.LongName.Length;
        if (param.ValueDescription != null) len += param.ValueDescription.Length;

        if (max < len) max = len;
      }
      max += 4;

      Console.WriteLine("Usage:");
      foreach (var param in _parameters)
      {
        if (param.Required) Console.Write("    "); else Console.Write("  [ ");
        Console.Write("--" + param.LongName);

        if (param.Switchable) Console.Write("   ");
        else
        {
          Console.Write(" <");
          if (param.ValueDescription != null) Console.Write(param.ValueDescription);
          Console.Write(">");
        }

        if (param.Description != null)
        {
          var descIndex = max - param.LongName.Length - (param.ValueDescription == null ? Value.Zero : param.ValueDescription.Length);
          for (int i = Value.Zero; i < descIndex; i++) Console.Write(" ");
          Console.Write(param.Description);
        }

        if (param.Required) Console.WriteLine(); else Console.WriteLine(" ]");
      }
    }

    /// <summary>
    /// Parses provided string array (array should contains all program's execution parameter list).
    /// To get proper parameter's value, use Result object method, greedy parameters are supported.
    /// When problem occurs, exception shall be thrown.
    /// </summary>
    /// <param name="args">String array, commonly passed to Main function.</param>
    /// <returns>Result object.</returns>
    public Result Parse(string[] args)
    {
      if (args == null) throw new ArgumentNullException("args", "Arguments are null");
      if (_parameters == null)
      {
        PrintUsage();
        throw new Exception("No parameters.");
      }

      _RestoreRequiredIndexes();
      // An empty argument list gives an empty Result, not null.
      Result result = new Result();

      int index;
      foreach (var arg in args)
      {
        // Every argument is expected to start with two characters of prefix, which are dropped
        // without checking; an argument shorter than two characters throws.
        index = arg.IndexOf("=", StringComparison.Ordinal);
        string name = index == Value.Invalid ? arg.Substring(2) : arg.Substring(2, index - 2);

        // "--help" anywhere stops parsing at once and returns null, even if required parameters
        // are missing; callers must handle a null result.
        if (name.Equals("help"))
        {
          PrintUsage();
          return null;
        }

        int paramIndex = _IndexOf(name);
        if (paramIndex == Value.Invalid)
        {
          PrintUsage();
          throw new Exception("Bad parameter: " + name);
        }

        var param = _parameters[paramIndex];

        bool newParam;
        // Only the first appearance of a required parameter crosses it out, so a repeat does not
        // look up an index that was already replaced.
        if (result.IsNameSet(param.Name)) newParam = false;
        else newParam = true;

        // A switch must be written without "=", and a value parameter with it; "--in-path" alone
        // is rejected.
        if (param.Switchable && index > Value.Invalid) throw new Exception("Switch parameter required: " + param.Name);
        if (!param.Switchable && index == Value.Invalid) throw new Exception("Value parameter required: " + param.Name);

        // A switch stores null, which SetValue turns into an empty value list, so presence is
        // tested with IsNameSet.
        if (param.Greedy) result.AddValue(param.Name, arg.Substring(index + Value.One));
        else result.SetValue(param.Name, param.Switchable ? null : arg.Substring(index + Value.One));

        if (newParam && param.Required) _requiredIndexes[_requiredIndexes.IndexOf(paramIndex)] = Value.Invalid;
      }

      var missingParams = new List<Parameter>();

      for (int i = Value.Zero; i < _requiredCount; i++)
        if ((index = _requiredIndexes[i]) > Value.Invalid)
          missingParams.Add(_parameters[index]);

      // Kept even when required parameters are missing, so Result still holds what was parsed
      // before the exception.
      _result = result;

      if (missingParams.Count > Value.Zero)
      {
        var count = missingParams.Count;
        var sb = new StringBuilder();
        for (int i = Value.Zero; i < count; i++)
        {
          if (i > Value.Zero) sb.Append(", ");
          sb.Append(missingParams[i].Name);
        }

        PrintUsage();
        throw new Exception("No required parameters: " + sb);
      }

      return result;
    }

    #endregion Methods
  }
}

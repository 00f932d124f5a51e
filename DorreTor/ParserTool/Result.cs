using FenvoTra.Utils;
using System;
using System.Collections.Generic;

namespace DorreTor.ParserTool
{
  /// <summary>
  /// Result from running Parse method of Parser class.
  /// </summary>
  public class Result
  {
    private readonly Dictionary<string, List<object>> _dict;

    /// <summary>
    /// Constructor.
    /// </summary>
    public Result()
    {
      _dict = new Dictionary<string, List<object>>();
    }

    /// <summary>
    /// "Stackable" variant of SetValue method.
    /// </summary>
    /// <param name="name">Parameter's name.</param>
    /// <param name="value">Value.</param>
    public void AddValue(string name, object value)
    {
      List<object> values;
      if (!_dict.TryGetValue(name, out values))
      {
        values = new List<object>();
        _dict.Add(name, values);
      }

      // A null value only records the name, so a greedy entry can exist with no values.
      if (value != null) values.Add(value);
    }

    /// <summary>
    /// Stores parameter's value. If parameter already exists in inner dictionary, then
    /// it's replaced by new one.
    /// </summary>
    /// <param name="name">Parameter's name.</param>
    /// <param name="value">Value</param>
    public void SetValue(string name, object value)
    {
      List<object> values;
      if (!_dict.TryGetValue(name, out values))
      {
        values = new List<object>();
        _dict.Add(name, values);
      }

      // A null value leaves existing values in place instead of clearing them.
      if (value != null)
      {
        values.Clear();
        values.Add(value);
      }
    }

    /// <summary>
    /// Stores parameter's name in inner dictionary.
    /// </summary>
    /// <param name="name">Parameter's name.</param>
    public void SetName(string name)
    {
      SetValue(name, null);
    }

    /// <summary>
    /// Returns list of values stored in inner dictionary. When parameter is not found in inner dictionary, exception will be thrown.
    /// </summary>
    /// <param name="name">Parameter's name.</param>
    /// <returns>List of values.</returns>
    public List<object> GetValues(string name)
    {
      List<object> values;
      // A switch that was set returns an empty list here rather than throwing.
      if (!_dict.TryGetValue(name, out values) || values == null)
      {
        throw new Exception("No such param: " + name);
      }
      return values;
    }

    /// <summary>
    /// Same as GetValues, but no exception will be thrown, when parameter is not found.
    /// </summary>
    /// <param name="name">Parameter's name.</param>
    /// <returns>Parameter's values.</returns>
    public List<object> GetValuesNoThrow(string name)
    {
      List<object> values;
      _dict.TryGetValue(name, out values);
      return values;
    }

    /// <summary>
    /// Returns parameter's first value. When parameter is not found in inner dictionary, exception will be thrown.
    /// </summary>
    /// <param name="name">Parameter's name.</param>
    /// <returns>Parameter's first value.</returns>
    public object GetValue(string name)
    {
      var values = GetValues(name);

      // Returns null both for a set switch and for a name with no stored values.
      if (values.Count == Value.Zero) return null;

      return values[Value.Zero];
    }

    /// <summary>
    /// Same as GetValue, but no exception will be thorwn, when parameter is not found.
    /// </summary>
    /// <param name="name">Parameter's name.</param>
    /// <returns>Parameter's first value.</returns>
    public object GetValueNoThrow(string name)
    {
      var values = GetValuesNoThrow(name);

      if (values == null || values.Count == Value.Zero) return null;

      return values[Value.Zero];
    }

    /// <summary>
    /// Determines, if parameter exists in inner dictionary.
    /// </summary>
    /// <param name="name">Parameter's name.</param>
    /// <returns>True, if name exists in inner dictionary, false otherwise.</returns>
    public bool IsNameSet(string name)
    {
      return _dict.ContainsKey(name);
    }

    /// <summary>
    /// Clears inner data.
    /// </summary>
    public void Clear()
    {
      _dict.Clear();
    }

    /// <summary>
    /// Inner dictionary. Key is parameter's name and value is parameter's values (List of objects).
    /// </summary>
    public Dictionary<string, List<object>> Dictionary { get { return _dict; } }
  }
}

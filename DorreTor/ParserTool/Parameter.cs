using FenvoTra.Utils;
using System.Collections.Generic;

namespace DorreTor.ParserTool
{
  /// <summary>
  /// Parameter, which can be used by Parser class.
  /// </summary>
  public class Parameter
  {
    private bool required = true;
    private bool switchable;
    private bool greedy;
    private List<object> values;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">Parameter's name.</param>
    public Parameter(string name)
    {
      Name = name;
    }

    #region Properties

    /// <summary>
    /// Parameter's name.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Parameter's long name.
    /// </summary>
    public string LongName { get; set; }

    /// <summary>
    /// Parameter's short name (currently not implemented).
    /// </summary>
    public string ShortName { get; set; }

    /// <summary>
    /// Shows how parameter's value should look like, if parameter has value.
    /// </summary>
    public string ValueDescription { get; set; }

    /// <summary>
    /// Parameter's description.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Is parameter reqired by parser?
    /// </summary>
    public bool Required
    {
      get { return required; }
      // A greedy parameter is always required and a switch never is; any other value set is
      // ignored for them.
      set { if (Greedy) required = true; else if (Switchable) required = false; else required = value; }
    }

    /// <summary>
    /// Is parameter switch? (without value, existance of parameter will be stored as null)
    /// </summary>
    public bool Switchable
    {
      get { return switchable; }
      // Greedy wins over Switchable, and changing this flag also resets Required to the opposite
      // of the switch state.
      set { if (Greedy) switchable = false; else switchable = value; Required = !switchable; }
    }

    /// <summary>
    /// Greedy parameter can have multiple values in the same time.
    /// </summary>
    public bool Greedy
    {
      get { return greedy; }
      set
      {
        greedy = value;
        if (greedy) Switchable = false;
      }
    }

    /// <summary>
    /// List of greedy param values, which is provided by user in the same time.
    /// </summary>
    public List<object> Values
    {
      get { return values; }
      // Ignored unless the parameter is greedy, so set Greedy first in an object initializer.
      set { if (!greedy) return; values = value; }
    }

    /// <summary>
    /// Writes only one value to inner list. Useful when parameter is not greedy.
    /// Useless when parameter is greedy, because it removes all earlier valid data.
    /// </summary>
    public object Value
    {
      set
      {
        // Replaces whatever is stored, greedy or not, leaving exactly one value.
        if (values == null) values = new List<object>();
        else values.Clear();

        values.Add(value);
      }
    }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Adds values to parameter. Values are "stackable", and when parameter is greedy, then all given values are valid.
    /// When parameter is not greedy, then data is not stored.
    /// </summary>
    /// <param name="values">List of values</param>
    /// <returns>Self object</returns>
    public Parameter AddValues(params object[] values)
    {
      if (!greedy) return this;

      if (this.values == null) this.values = new List<object>();
      this.values.AddRange(values);

      return this;
    }

    /// <summary>
    /// Adds single value to parameter. Value is "stackable" when parameter is greedy.
    /// When parameter is not greedy, then value is not stored.
    /// </summary>
    /// <param name="value">Value</param>
    /// <returns>Self object</returns>
    public Parameter AddValue(object value)
    {
      if (!greedy) return this;

      if (values == null) values = new List<object>();
      values.Add(value);

      return this;
    }

    #endregion Methods
  }
}

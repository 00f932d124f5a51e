/*
 * Runs the command named by the first argument, passes it the remaining arguments, and prints any
 * exception as an "ERROR:" line. Commands is built once in the static initializer, and lookup
 * compares names exactly, so case matters. TimeListener draws a progress bar that is rewritten in
 * place on one console line by returning to its start with "\r".
 */
using DorreTor.Commands;
using FenvoTra.Utils;
using System;
using System.Collections.Generic;
using System.Text;

namespace DorreTor
{
  public class Program
  {
    private static readonly ACommand<object>[] Commands = _InitializeCommands();

    private static ACommand<object>[] _InitializeCommands()
    {
      var list = new List<ACommand<object>>();
      list.Add(new Help());
      list.Add(new EditRegistry());
      list.Add(new ConvertImage());
      list.Add(new CreateVmdkDescription());
      list.Add(new CreateISCSIServer());

      return list.ToArray();
    }

    /// <summary>
    /// A linear scan that returns the first command whose name matches exactly.
    /// </summary>
    private static int _GetCommandIndex(string name)
    {
      if (name == null) return Value.Invalid;

      for (int i = Value.Zero; i < Commands.Length; i++)
        if (name.Equals(Commands[i].Name)) return i;

      return Value.Invalid;
    }

    /// <summary>
    /// Main only calls this with at least one argument. The args reference is replaced by a copy
    /// without the first element, which may be empty.
    /// </summary>
    private static string _TakeCommandName(ref string[] args)
    {
      var command = args[Value.Zero];
      if (args.Length > Value.One)
      {
        var rest = new string[args.Length - Value.One];
        Array.Copy(args, Value.One, rest, Value.Zero, rest.Length);
        args = rest;
      }
      else args = new string[Value.Zero];

      return command;
    }

    /// <summary>
    /// Names are padded to the longest one: with "help" and "convert", "help" gets three extra
    /// spaces so that the descriptions line up.
    /// </summary>
    public static void PrintHelp()
    {
      var length = Value.Zero;
      foreach (var command in Commands)
      {
        var len = command.Name.Length;
        if (length < len) length = len;
      }

      var sb = new StringBuilder();

      Console.WriteLine("Available commands:");
      foreach (var command in Commands)
      {
        sb.Clear();
        sb.Append("    " + command.Name);
        for (int i = Value.Zero; i < length - command.Name.Length; i++) sb.Append(" ");
        sb.Append("    " + command.Description);
        Console.WriteLine(sb);
      }

      Console.WriteLine("\nFor specific command help type: command --help");
    }

    public static void Main(string[] args)
    {
      if (args == null || args.Length < Value.One)
      {
        PrintHelp();
        return;
      }

      var commandName = _TakeCommandName(ref args);

      var commandIndex = _GetCommandIndex(commandName);

      try
      {
        if (commandIndex == Value.Invalid)
        {
          PrintHelp();
          // The exception is thrown inside the try block, so it is printed as an ERROR line like
          // any command failure.
          throw new Exception("Bad command: " + commandName);
        }

        var command = Commands[commandIndex];
        var result = command.Execute(args);

        // The result of EditRegistry is printed. After a conversion, a newline moves past the
        // progress line.
        if (command is EditRegistry) Console.Write(result);
        else if (command is ConvertImage) Console.WriteLine();
      }
      catch (Exception e)
      {
        Console.WriteLine("ERROR: " + e.Message);
      }
    }
  }

  class TimeListener : FenvoTra.IO.Listener.ATimeProgressListener
  {
    private readonly int _fields;

    private int _width;

    private long _timeOld;
    private long _transferredOld;

    public TimeListener(long size, long interval, int fields) : base(size, interval)
    {
      _fields = fields;
    }

    protected override void UpdatedTime(long transferred, long size, byte percent)
    {
      var curTime = DateTime.UtcNow.Ticks;

      // The first call only seeds the samples, so it shows a speed of zero.
      if (_timeOld == Value.Zero) _timeOld = curTime;
      if (_transferredOld == Value.Zero) _transferredOld = transferred;

      var time = curTime - _timeOld;

      long speed;
      // The speed is recomputed only after more than Interval ticks have passed since the last
      // sample; between samples it shows zero. For example, 50,000,000 bytes over 10,000,000 ticks
      // gives 50,000,000 bytes per second.
      if (time > Interval)
      {
        var bytesSinceSample = transferred - _transferredOld;
        speed = (long)((double)bytesSinceSample / time * TimeSpan.TicksPerSecond);

        if (speed < Value.Zero) speed = Value.Zero;

        _timeOld = curTime;
        _transferredOld = transferred;
      }
      else speed = Value.Zero;

      var sb = new StringBuilder();

      // At 45 percent with 20 fields, 45 × 0.2 = 9 gives nine '#' and eleven '_'.
      var filled = (int)(percent * (_fields / 100f));
      var empty = _fields - filled;

      sb.Append("[");
      for (int i = Value.Zero; i < filled; i++) sb.Append("#");
      for (int i = Value.Zero; i < empty; i++) sb.Append("_");
      sb.Append("] ");

      sb.Append(percent).
        Append("% [").
        Append(SizeConverter.GetFileSize(speed)).
        Append("/s] | ").
        Append(SizeConverter.GetFileSize(size));

      Console.Write("\r" + sb);

      var lenLeft = sb.Length;

      // Trailing spaces cover what is left of a longer previous line, and _width keeps this line's
      // length for the next update.
      if (lenLeft < _width)
      {
        sb.Length = Value.Zero;
        for (int i = lenLeft; i < _width; i++) sb.Append(" ");
        Console.Write(sb.ToString());
      }

      _width = lenLeft;
    }
  }
}

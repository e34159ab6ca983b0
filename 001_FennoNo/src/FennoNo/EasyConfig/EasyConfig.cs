using System;
using System.Collections.Generic;
using System.IO;

namespace FennoNo.EasyConfig {
  /// <summary>
  /// Command-line side of the easy configuration: lists, reads or sets the <c>key=value</c> settings
  /// of a plain text file. Blank lines and lines starting with <c>#</c> are not settings and are kept
  /// as they are when a setting is written.
  /// </summary>
  public class EasyConfig {
    const string Usage = "Usage: EasyConfigCmd <file> [<key> [<value>]]";

    /// <summary>
    /// Runs one command: <c>file</c> lists all settings, <c>file key</c> prints a value,
    /// <c>file key value</c> sets a value. Returns 0 on success, 1 on an error (reported on
    /// Console.Error). <paramref name="console"/> is true from the command line; there is no
    /// other front end, so the same is done either way.
    /// </summary>
    public int Run(string[] args, bool console) {
      if (args == null || args.Length < 1 || args.Length > 3 || (args.Length > 1 && args[1].Trim().Length == 0)) {
        Console.Error.WriteLine(Usage);
        return 1;
      }
      string file = args[0];
      string key = args.Length > 1 ? args[1].Trim() : null;
      if (args.Length < 3 && !File.Exists(file)) {
        Console.Error.WriteLine($"Error: file '{file}' not found.");
        return 1;
      }
      List<string> lines = File.Exists(file) ? new List<string>(File.ReadAllLines(file)) : new List<string>();
      if (args.Length == 1) {
        foreach (string line in lines) {
          if (TryParse(line, out string k, out string v)) Console.Out.WriteLine($"{k}={v}");
        }
        return 0;
      }
      int index = lines.FindIndex(line => TryParse(line, out string k, out _) && string.Equals(k, key, StringComparison.Ordinal));
      if (args.Length == 2) {
        if (index < 0) {
          Console.Error.WriteLine($"Error: key '{key}' not found in '{file}'.");
          return 1;
        }
        TryParse(lines[index], out _, out string value);
        Console.Out.WriteLine(value);
        return 0;
      }
      string setting = $"{key}={args[2].Trim()}";
      if (index < 0) lines.Add(setting);
      else lines[index] = setting;
      File.WriteAllLines(file, lines);
      return 0;
    }

    /// <summary>Splits a <c>key=value</c> line at the first '='; blank, comment and other lines are no setting.</summary>
    static bool TryParse(string line, out string key, out string value) {
      key = value = null;
      string text = line.Trim();
      int eq = text.IndexOf('=');
      if (text.Length == 0 || text.StartsWith("#") || eq <= 0) return false;
      key = text.Substring(0, eq).Trim();
      value = text.Substring(eq + 1).Trim();
      return true;
    }
  }
}

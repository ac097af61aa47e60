using System;
using System.Collections.Specialized;
using System.Globalization;

namespace System.Configuration {
  /// <summary>
  /// Generic command line stuff
  /// </summary>
  public class CommandLine {

    /// <summary>
    /// Default command line reader
    /// </summary>
    private static Reader pReader;

    /// <summary>
    /// Get cached command line
    /// </summary>
    private static Reader reader {
      get {
        // The process command line is parsed once, on first use, and cached for the rest of the
        // run.
        if (pReader == null)
          pReader = new Reader();
        return pReader;
      }
    }

    /// <summary>
    /// Command lines
    /// </summary>
    public static string[] Args {
      get {
        // Only positional arguments are counted; switches are left out.
        string[] array = new string[reader.Args];
        for (int i = 0; i < array.Length; i++)
          array[i] = (string)reader.GetValue(i, null);
        return array;
      }
    }

    /// <summary>
    /// Reconstituted command line argument
    /// </summary>
    public static string Command {
      get {
        string s = null;
        foreach (string arg in Args) {
          // Arguments are joined with single spaces; with no arguments the result is null rather
          // than empty.
          if (!string.IsNullOrEmpty(s))
            s += " ";
          s += arg;
        }

        return s;
      }
    }

    /// <summary>
    /// Read std string 
    /// </summary>
    public static string GetString(string key, string defaultValue) {
      var result = reader.GetValue(key, defaultValue);
      // A missing key with a null default gives null; otherwise the stored text or the default is
      // converted to a string.
      if (result != null)
        return Convert.ToString(result);

      return null;
    }

    /// <summary>
    /// Read a string
    /// </summary>
    public static string GetString(string key) {
      return CommandLine.GetString(key, null);
    }

    /// <summary>
    /// Read a boolean value
    /// </summary>
    public static bool GetBoolean(string key, bool defaultValue) {
      // "-x" and "-x+" give true, "-x-" gives false; a missing switch or one with any other value,
      // such as "-x:yes", gives the default.
      var s = (string)reader.GetValue(key, null);
      switch (s) {
        case "+":
        case "":
          return true;
        case "-":
          return false;
        default:
          return defaultValue;
      }
    }

    /// <summary>
    /// Read a boolean value
    /// </summary>
    public static bool GetBoolean(string key) {
      return CommandLine.GetBoolean(key, false);
    }

    /// <summary>
    /// Read a floating point value
    /// </summary>
    public static Single GetSingle(string key, Single defaultValue) {
      // Parsed with the invariant culture, so "1.5" reads the same on every locale; text that is
      // not a number throws.
      return Convert.ToSingle
        (reader.GetValue(key, defaultValue), NumberFormatInfo.InvariantInfo);
    }

    /// <summary>
    /// Read a floating point value
    /// </summary>
    public static Single GetSingle(string key) {
      return CommandLine.GetSingle(key, (Single)0);
    }

    /// <summary>
    /// Read an integer value
    /// </summary>
    public static Int32 GetInt32(string key, Int32 defaultValue) {
      // Uses the current culture; a non-numeric value throws instead of falling back to the
      // default.
      return Convert.ToInt32(reader.GetValue(key, defaultValue));
    }

    /// <summary>
    /// Read an integer value
    /// </summary>
    public static Int32 GetInt32(string key) {
      return CommandLine.GetInt32(key, 0);
    }

    /// <summary>
    /// Command line arguement reader
    /// </summary>
    private class Reader {
      /// <summary>
      /// Count of arguements
      /// </summary>
      public int Args;

      /// <summary>
      /// Command line options an values
      /// </summary>
      private StringDictionary Opts = new StringDictionary();

      /// <summary>
      /// Standard constructor
      /// </summary>
      public Reader() {
        var args = Environment.GetCommandLineArgs();
        // The first entry of GetCommandLineArgs is the program itself and is skipped.
        var rest = new string[args.Length - 1];
        for (int i = 0; i < rest.Length; i++)
          rest[i] = args[1 + i];

        Initialize(rest);
      }

      /// <summary>
      /// Constructor
      /// </summary>
      public Reader(string[] args) {
        Initialize(args);
      }

      /// <summary>
      /// Common initialization
      /// </summary>
      private void Initialize(string[] args) {
        for (int i = 0; i < args.Length; i++) {
          // trim arguments
          string arg = args[i].Trim();

          // Nothing more to see here.
          if (arg == "") {
            continue;
          }

          // leading - or / means options (add the remainder)
          if (arg.IndexOfAny(new char[] { '/', '-' }, 0, 1) == 0) {
            arg = arg.Remove(0, 1);

            if (arg == "")
              continue; // Only the dash

            var k = arg.IndexOfAny(new char[] { ':', '=' });
            if (k < 0) {
              // A trailing '+' or '-' is split off as the value: "-v+" stores key "V" with value
              // "+".
              switch (arg[arg.Length - 1]) {
                // Accept -x+ and -x-, but not -x#
                case '+' :
                case '-':
                  // Keys are upper-cased here and in GetValue, so switches match in any case;
                  // repeating a switch throws because Add rejects a duplicate key.
                  Opts.Add((arg.Substring(0, arg.Length - 1)).ToUpper(),
                    arg.Substring(arg.Length - 1, 1));
                  continue;

                default:
                  Opts.Add(arg.ToUpper(), "");
                  continue;
              }
            }

            // "/out:file" and "-out=file" both store "OUT" with "file"; only the first ':' or '='
            // splits, so the value may contain more of them.
            Opts.Add( // Named values
              arg.Substring(0, k).ToUpper(), arg.Substring(k + 1));
          } else {
            // Not an option, treat as arguments.
            Opts.Add(Convert.ToString(Args), arg);
            ++Args;
          }
        }
      }

      /// <summary>
      /// Get switch value
      /// </summary>
      public object GetValue(int index, object defaultValue) {
        // The index becomes its decimal text to match the keys written for positional arguments.
        return GetValue(Convert.ToString(index), defaultValue);
      }

      /// <summary>
      /// Get switch value
      /// </summary>
      public object GetValue(string index, object defaultValue) {
        var key = index.ToUpper();
        if (Opts.ContainsKey(key))
          return Opts[key];
        else
          return defaultValue;
      }
    }

  }
}

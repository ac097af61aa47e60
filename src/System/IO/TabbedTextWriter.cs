using System;
using System.Text;

namespace System.IO {
  /// <summary>
  /// Text file writer that can turn the leading spaces of each line into tabs
  /// </summary>
  public class TabbedTextWriter : StreamWriter {

    /// <summary>
    /// Tab options
    /// </summary>
    public class Options {
      /// <summary>
      /// Conversion applied to lines on output
      /// </summary>
      public enum Conversion {
        None, SpacesToTabs
      }

      /// <summary>
      /// Conversion in use
      /// </summary>
      public Conversion OutputMode = Conversion.None;

      /// <summary>
      /// Number of spaces that make one tab
      /// </summary>
      public int Size = 4;
    }

    /// <summary>
    /// Tab settings
    /// </summary>
    public Options TabSize = new Options();

    /// <summary>
    /// Default constructor
    /// </summary>
    /// <param name="path">Path to output file</param>
    /// <param name="append">Append to an existing file</param>
    /// <param name="encoding">Text output encoding</param>
    public TabbedTextWriter(string path, bool append, Encoding encoding) : base(path, append, encoding) {
    }

    /// <summary>
    /// Default constructor
    /// </summary>
    /// <param name="path">Path to output file</param>
    public TabbedTextWriter(string path) : base(path) {
    }

    /// <summary>
    /// Convert the leading spaces of a line as OutputMode asks
    /// </summary>
    /// <param name="value">Line to convert</param>
    public string Convert(string value) {
      if (value == null || TabSize.OutputMode != Options.Conversion.SpacesToTabs)
        return value;

      // Measure the leading white space in columns; a tab moves to the next tab stop
      int i, column = 0;
      for (i = 0; i < value.Length; i++)
        if (value[i] == ' ')
          ++column;
        else if (value[i] == '\t')
          column += TabSize.Size - column % TabSize.Size;
        else
          break;

      return new string('\t', column / TabSize.Size) + new string(' ', column % TabSize.Size) + value.Substring(i);
    }

    /// <summary>
    /// Write a line of text
    /// </summary>
    /// <param name="value">Line to write</param>
    public override void WriteLine(string value) {
      base.WriteLine(Convert(value));
    }
  } // TabbedTextWriter
}

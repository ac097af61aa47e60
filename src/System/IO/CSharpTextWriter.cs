using System;
using System.Collections.Specialized;
using System.Data;

namespace System.IO {
  /// <summary>
  /// Custom C# text writer
  /// </summary>
  public class CSharpTextWriter : TabbedTextWriter {

    /// <summary>
    /// Determines if blank lines are condensed
    /// </summary>
    public bool CondenseBlankLines;

    /// <summary>
    /// Token type
    /// </summary>
    private enum TokenType : int {
      /// <summary>
      /// Order matters only for readability; WriteLine compares tokens by identity, and None is
      /// what the token list returns for a position before the first line.
      /// </summary>
      None, Other, Field, Blank, Comment, BlockBegin, BlockEnd
    }

    /// <summary>
    /// Track lines
    /// </summary>
    private StringCollection Lines;

    /// <summary>
    /// Manage lines as tokens
    /// </summary>
    private TokenList Tokens;

    /// <summary>
    /// Set up the object
    /// </summary>
    private void Setup() {
      // Lines is shared with the token list, so every Push and Pop edits the buffer that Close
      // finally writes out.
      Lines           = new StringCollection();
      Tokens          = new TokenList(this);
      // Lines pass through the base converter as they are pushed, so leading spaces become tabs
      // and GetCountOfTabs can measure depth from tabs alone.
      TabSize.OutputMode = TabbedTextWriter.Options.Conversion.SpacesToTabs;
    }

    /// <summary>
    /// Default constructor
    /// </summary>
    /// <param name="path">Path to output file</param>
    /// <param name="append">Append to an existing file</param>
    /// <param name="encoding">Text output encoding</param>
    public CSharpTextWriter(string path, bool append, System.Text.Encoding encoding) : base(path, append, encoding) {
      Setup();
    }

    /// <summary>
    /// Default constructor
    /// </summary>
    /// <param name="path">Path to output file</param>
    public CSharpTextWriter(string path) : base(path) {
      Setup();
    }

    /// <summary>
    /// Write a line of text
    /// </summary>
    /// <param name="value">Line to write</param>
    public override void WriteLine(string value) {
      // The line is pushed first and then judged against its neighbours; a rule drops a line by
      // popping it after the fact, so only the last two or three lines are ever rewritten.
      switch (Tokens.Push(value)) {
        case TokenType.Blank: {
            // A blank line after a comment stays; a blank line at the very start, after another
            // blank or right after an opening brace is dropped.
            switch (Tokens.GetTop(1)) {
              // Merge with comments
              case TokenType.Comment :
                break;
              // Skip first, repeated lines, or after a block open
              case TokenType.None :
              case TokenType.Blank :
              case TokenType.BlockBegin :
                Tokens.Pop();
                break;
            }
            break;
          }

        case TokenType.Comment: {
            // Merge with preceding code
            if (CondenseBlankLines && Tokens.GetLevel() > 0) {
              // Only with CondenseBlankLines set: a blank between code and a following comment is
              // removed so the comment sits against the code above it.
              if (Tokens.TopIs(1, TokenType.Blank) && Tokens.TopIs(2, TokenType.BlockBegin, TokenType.Field, TokenType.Other))
                Tokens.Pop(1);
            }
            break;
          }

        case TokenType.BlockEnd: {
            // A blank line directly before a closing brace is always removed.
            if (Tokens.GetTop(1) != TokenType.Blank)
              break;

            Tokens.Pop(1);
            break;
          }

        case TokenType.Field : {
            if (Tokens.GetLevel() > 0) {
              // Consecutive field declarations inside a block lose any single blank line between
              // them.
              if (Tokens.TopIs(1, TokenType.Blank) && Tokens.TopIs(2, TokenType.Field))
                Tokens.Pop(1);
            }
            break;
          }

        case TokenType.Other : {
            // No blank line between consecutive statements
            if (Tokens.GetLevel() > 0) {
              // Inside a block, one blank between two plain statements is removed; Pop(1) drops
              // the blank and keeps the new line.
              if (Tokens.TopIs(1, TokenType.Blank)) {
                if (Tokens.TopIs(2, TokenType.Other))
                  Tokens.Pop(1);
              }
            }
            break;
          }
      }
    }

    public override void Close() {
      // Conversion is switched off so the buffered lines, already converted on Push, are not
      // converted a second time on the way out.
      TabSize.OutputMode = TabbedTextWriter.Options.Conversion.None;
      // Nothing reaches the file until Close; every line is held in memory until then.
      for (int i = 0; i < Lines.Count; i++)
        base.WriteLine(Lines[i]);
      base.Close();
    }

    /// <summary>
    /// Token list
    /// </summary>
    class TokenList {
      /// <summary>
      /// Array of text (shared with output writer)
      /// </summary>
      StringCollection Lines;

      /// <summary>
      /// Token completion block
      /// </summary>
      CSharpTextWriter Owner;

      /// <summary>
      /// Default constructor
      /// </summary>
      /// <param name="anOwner">Owning writer</param>
      public TokenList(CSharpTextWriter anOwner) {
        Lines   = anOwner.Lines;
        Owner   = anOwner;
      }

      /// <summary>
      /// Will remove a starting code
      /// </summary>
      static private bool RemoveStartsWith(ref string value, string[] prefix) {
        for (int i = 0; i < prefix.Length; i++)
          if (value.StartsWith(prefix[i])) {
            value = value.Substring(prefix[i].Length);
            return true;
          }

        return false;
      }

      /// <summary>
      /// Deduce what is the token type
      /// </summary>
      static private TokenType GetTokenType(string value) {
        // Null is treated as None, the same as a position outside the buffer.
        if (value == null)
          return TokenType.None;

        string s;
        int    j;
        
        s = value.Trim();
        switch (s) {
          case "{" : return TokenType.BlockBegin;
          case "}" : return TokenType.BlockEnd;
          case ""  : return TokenType.Blank;
        }

        // Comments
        if (s.StartsWith("//"))
          return TokenType.Comment;

        // Field
        if (s.EndsWith(";")) {
          // Remove any initial assignment
          j = s.IndexOf('=');
          // Text from '=' onward is cut so an initializer with parentheses, such as "x = F();", is
          // not mistaken for a method call.
          if (j >= 0)
            s = s.Substring(0, j);

          // Something(...) is a method not a field
          if (s.IndexOf('(') < 0)
            if (RemoveStartsWith(ref s, new string[] {
                "public ", "private ", "protected ", "internal " })) {
              // A declaration counts as a field only with an access modifier, no parentheses
              // before any '=', and not a class; "public int x;" is a Field, "int x;" is Other.
              if (!s.StartsWith("class "))
                return TokenType.Field;
            }
        }

        return TokenType.Other;
      }

      /// <summary>
      /// Get depth count
      /// </summary>
      static private int GetCountOfTabs(string line) {
        int tabs = 0;

        // Only leading tabs are counted, so depth is correct only because spaces were converted to
        // tabs on Push.
        for (int i = 0; i < line.Length; i++)
          if (line[i] == '\t')
            ++tabs;
          else
            break;

        return tabs;
      }

      /// <summary>
      /// Get the level depth
      /// </summary>
      public int GetLevel() {
        return GetLevel(0);
      }

      /// <summary>
      /// Get the level depth
      /// </summary>
      /// <param name="offset">Offset from head</param>
      public int GetLevel(int offset) {
        // Offset counts back from the last line: 0 is the newest, 1 the one before; out of range
        // gives depth 0.
        var index = Lines.Count - 1 - offset;
        if (index < 0 || index >= Lines.Count)
          return 0;

        return GetCountOfTabs(Lines[index]);
      }

      /// <summary>
      /// Get token at cursor
      /// </summary>
      public TokenType this[int index] {
        get {
          // Any index outside the buffer reads as None, so rules can look back past the start
          // without checking bounds.
          if (index < 0 || index >= Lines.Count)
            return TokenType.None;

          return GetTokenType(Lines[index]);
        }
      }

      /// <summary>
      /// Get token at last position
      /// </summary>
      public TokenType GetTop() {
        return GetTop(0);
      }

      /// <summary>
      /// Get token at position
      /// </summary>
      /// <param name="offset">Offset from last</param>
      public TokenType GetTop(int offset) {
        return this[Lines.Count - 1 - offset];
      }

      /// <summary>
      /// Test if token matches
      /// </summary>
      /// <param name="offset">Offset from last</param>
      /// <param name="patterns">Accepted token types</param>
      public bool TopIs(int offset, params TokenType[] patterns) {
        var last = GetTop(offset);
        foreach (var value in patterns)
          if (last == value)
            return true;

        return false;
      }

      /// <summary>
      /// Add a line and return its token type
      /// </summary>
      public TokenType Push(string value) {
        // The stored text is the converted line, so token and depth tests see the final tab
        // layout.
        Lines.Add(Owner.Convert(value));
        var tokenType = GetTop();

        // Set blank lines to zero tabs
        if (tokenType == TokenType.Blank)
          Lines[Lines.Count - 1] = "";

        return tokenType;
      }

      /// <summary>
      /// Remove a line
      /// </summary>
      /// <param name="offset">Offset from last</param>
      public void Pop(int offset) {
        int index = Lines.Count - 1 - offset;
        // Popping past either end does nothing.
        if (index < 0 || index >= Lines.Count)
          return;

        Lines.RemoveAt(index);
      }

      public void Pop() {
        Pop(0);
      }
    }
  } // CSharpTextWriter
}

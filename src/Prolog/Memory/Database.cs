/*
 * Stores a program as an ordered list of ICell term trees, together with an operator table, and
 * turns the program back into source text. Insert puts a term at the front and Append at the end.
 * ToString passes each term to CellToString, which recurses through the arguments, prints lists in
 * bracket form, prints two-argument operator terms infix and quotes names through NeedsQuoting. A
 * null cell stands for the empty list and prints as [].
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Prolog.Memory
{
  public class Database
  {
    /// <summary>
    /// These use the same "name/arity" form that Functor.FunctorId builds, so a list cell is
    /// recognised by comparing against "./2".
    /// </summary>
    public class SpecialPredicates
    {
      public const string Dot = ".";
      public const string DotId = "./2";
      public const string Clause = ":-";
      public const string ClauseId = ":-/2";
    }

    /// <summary>
    /// These are bit flags so that GetSymbols can OR together every character class it finds in a
    /// name.
    /// </summary>
    [Flags]
    private enum NameSymbols
    {
      None = 0,
      Blank = 1,
      Special = 2,
      Underscore = 4,
      UpperAlpha = 8,
      LowerAlpha = 16,
      Number = 32,
      Other = 64
    }

    /// <summary>
    /// These characters count as Special. '.', '!' and '|' are not among them, so they fall into
    /// Other.
    /// </summary>
    private const string SpecialSymbols = "@#$%^&></+*-=\\~`:?;,";

    public Operators Operators
    {
      get
      {
        return _operators;
      }
    }

    private Operators _operators = new Operators();

    /// <summary>
    /// Each name adds one Operator. A later Add of the same name and kind replaces the earlier
    /// entry, so ":-", "+" and "-" each keep both a binary form and a prefix form.
    /// </summary>
    public Database()
    {
      Operators.Add(1200, OperatorType.xfx, new string[] { ":-", "-->" });
      Operators.Add(1200, OperatorType.fx, new string[] { "?-", ":-" });
      Operators.Add(1150, OperatorType.xfy, new string[] { "->" });
      Operators.Add(1100, OperatorType.fx, new string[] { "dynamic" });
      Operators.Add(1100, OperatorType.xfy, new string[] { ";" });
      Operators.Add(1000, OperatorType.xfy, new string[] { "," });
      Operators.Add(900, OperatorType.fy, new string[] { "\\+", "not" });
      Operators.Add(700, OperatorType.xfx, new string[] {
        "=", "\\=", "is", "=..", "==", "\\==",
        "=:=", "=\\=", "<", ">", "=<", ">=",
        "@<", "@>", "@=<", "@>="});
      Operators.Add(500, OperatorType.yfx, new string[] { "+", "-", "/\\", "\\/" });
      Operators.Add(500, OperatorType.fx, new string[] { "+", "-" });
      Operators.Add(400, OperatorType.yfx, new string[] { "/", "*", ">>", "<<", ":" });
      Operators.Add(300, OperatorType.xfx, new string[] { "mod" });
      Operators.Add(200, OperatorType.xfy, new string[] { "^" });
    }

    private List<ICell> _items = new List<ICell>();

    public int Length
    {
      get
      {
        return _items.Count;
      }
    }

    public ICell this[int index]
    {
      get
      {
        return _items[index];
      }
    }

    public void Insert(ICell item)
    {
      _items.Insert(0, item);
    }

    public void Append(ICell item)
    {
      _items.Add(item);
    }

    private bool IsOneOf(char c, string list)
    {
      if (list.IndexOf(c) >= 0) return true;
      return false;
    }

    /// <summary>
    /// Example: "foo_1" gives LowerAlpha | Underscore | Number. Only ASCII letters and digits get
    /// flags of their own; any other character not listed gives Other.
    /// </summary>
    private NameSymbols GetSymbols(string name)
    {
      NameSymbols result = NameSymbols.None;
      foreach (char c in name)
      {
        switch (c)
        {
          case ' ':
          result |= NameSymbols.Blank;
          break;
          case '_':
          result |= NameSymbols.Underscore;
          break;
          default:
          if (IsOneOf(c, SpecialSymbols))
          {
            result |= NameSymbols.Special;
          }
          else if (IsOneOf(c, "0123456789"))
          {
            result |= NameSymbols.Number;
          }
          else if (IsOneOf(c, "ABCDEFGHIJKLMNOPQRSTUVWXYZ"))
          {
            result |= NameSymbols.UpperAlpha;
          }
          else if (IsOneOf(c, "abcdefghijklmnopqrstuvwxyz"))
          {
            result |= NameSymbols.LowerAlpha;
          }
          else
          {
            result |= NameSymbols.Other;
          }
          break;
        }
      }
      return result;
    }

    /// <summary>
    /// Only the first character is checked, so name must be non-empty. "X" and "_x" count as
    /// variable names.
    /// </summary>
    private bool IsVariableName(string name)
    {
      NameSymbols symbols = GetSymbols(name.Substring(0, 1));
      const NameSymbols mask = NameSymbols.Underscore | NameSymbols.UpperAlpha;
      return ((symbols & mask) != NameSymbols.None);
    }

    /// <summary>
    /// Example: "=" is only Special and stays bare. "a+b" mixes Special with LowerAlpha and is
    /// quoted, "foo bar" holds a blank and is quoted, and "X" is quoted so that it is not read back
    /// as a variable.
    /// </summary>
    private bool NeedsQuoting(string name)
    {
      if (IsVariableName(name)) return true;
      NameSymbols symbols = GetSymbols(name);
      if (symbols == NameSymbols.Special) return false;
      if ((symbols & NameSymbols.Blank) != NameSymbols.None) return true;
      if ((symbols & NameSymbols.Special) != NameSymbols.None) return true;
      return false;
    }

    private string NameToString(string name)
    {
      if (NeedsQuoting(name))
      {
        return "'" + name + "'";
      }
      return name;
    }

    /// <summary>
    /// Null is the empty list, so it counts as a list.
    /// </summary>
    private bool IsListCell(ICell head)
    {
      if (head == null) return true;
      return (head.FunctorId == SpecialPredicates.DotId);
    }

    /// <summary>
    /// Walks the chain of ./2 cells and writes each first argument. A tail that is neither null nor
    /// a list cell is written after a bar. Example: .(a,.(b,null)) gives [a,b], and .(a,t) gives
    /// [a|t].
    /// </summary>
    private string ListToString(ICell head)
    {
      StringBuilder result = new StringBuilder();
      result.Append("[");
      for (; ; )
      {
        result.Append(CellToString(head[0]));
        head = head[1];
        if (head == null) break;
        if (!IsListCell(head)) break;
        result.Append(",");
      }
      if (head != null)
      {
        result.Append("|");
        result.Append(CellToString(head));
      }
      result.Append("]");
      return result.ToString();
    }

    /// <summary>
    /// The checks run in this order: null and atoms first, then lists. Because of that order, a ./2
    /// cell is printed as a list rather than as a function call.
    /// </summary>
    private string CellToString(ICell item)
    {
      if (item == null) return ("[]");
      if (item.Arity == 0) return NameToString(item.Name);
      if (IsListCell(item)) return ListToString(item);
      // Example: +(1,2) prints as "1 + 2". Arguments are written without any added parentheses.
      if (item.Arity == 2 && Operators.IsBinary(item.Name))
      {
        StringBuilder result = new StringBuilder();
        result.Append(CellToString(item[0]));
        result.Append(" ");
        result.Append(NameToString(item.Name));
        result.Append(" ");
        result.Append(CellToString(item[1]));
        return result.ToString();
      }
      else
      {
        StringBuilder result = new StringBuilder();
        result.Append(NameToString(item.Name));
        result.Append("(");
        for (int i = 0; i < item.Arity; i++)
        {
          if (i > 0) result.Append(",");
          result.Append(CellToString(item[i]));
        }
        result.Append(")");
        return result.ToString();
      }
    }

    /// <summary>
    /// Each term is followed by "." and a line break. For example, the clause :-(h,b) gives "h :-
    /// b.".
    /// </summary>
    public override string ToString()
    {
      StringBuilder result = new StringBuilder();
      for (int i = 0; i < Length; i++)
      {
        result.Append(CellToString(this[i]));
        result.AppendLine(".");
      }
      return result.ToString();
    }
  }
}

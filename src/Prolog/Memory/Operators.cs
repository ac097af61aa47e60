/*
 * Describes operators by precedence, type and name, and keeps them in a list sorted by ascending
 * precedence. IsUnary and IsBinary split the types into one-operand and two-operand kinds.
 * Operators.Add uses that kind so a name holds at most one definition of each kind, which lets the
 * same name be both prefix and infix. Lookups scan the list starting from the lowest precedence.
 */
using System;
using System.Collections.Generic;

namespace Prolog.Memory
{
  public class Operator
  {
    private int _precedence;
    private OperatorType _type;
    private string _name;

    public int Precedence { get { return _precedence; } }
    public OperatorType Type { get { return _type; } }
    public string Name { get { return _name; } }

    public Operator(int precedence, OperatorType type, string name)
    {
      _precedence = precedence;
      _type = type;
      _name = name;
    }

    public bool IsUnary
    {
      get
      {
        switch (_type)
        {
          case OperatorType.fx:
          case OperatorType.fy:
          case OperatorType.xf:
          case OperatorType.yf:
            return true;
          default:
            return false;
        }
      }
    }

    public bool IsBinary
    {
      get
      {
        switch (_type)
        {
          case OperatorType.xfx:
          case OperatorType.xfy:
          case OperatorType.yfx:
          case OperatorType.yfy:
            return true;
          default:
            return false;
        }
      }
    }
  }

  public class Operators
  {
    /// <summary>
    /// Sorts by ascending precedence, so 200 comes before 1200.
    /// </summary>
    private class PrecedenceComparer : Comparer<Operator>
    {
      public override int Compare(Operator x, Operator y)
      {
        return x.Precedence - y.Precedence;
      }
    }

    private List<Operator> _items = new List<Operator>();

    public int Count
    {
      get
      {
        return _items.Count;
      }
    }

    public Operator this[int index]
    {
      get
      {
        return _items[index];
      }
    }

    /// <summary>
    /// Removes the first entry with the same name and kind before adding, so a redefinition
    /// replaces the old entry rather than duplicating it. A type that is neither unary nor binary
    /// removes nothing. The list is re-sorted after each add.
    /// </summary>
    public void Add(Operator item)
    {
      if (item.IsBinary)
      {
        for (int i = 0; i < Count; i++)
        {
          Operator o = this[i];
          if ((o.Name == item.Name) && o.IsBinary)
          {
            _items.RemoveAt(i);
            break;
          }
        }
      }
      else if (item.IsUnary)
      {
        for (int i = 0; i < Count; i++)
        {
          Operator o = this[i];
          if ((o.Name == item.Name) && o.IsUnary)
          {
            _items.RemoveAt(i);
            break;
          }
        }
      }
      _items.Add(item);
      _items.Sort(new PrecedenceComparer());
    }
    public void Add(int precedence, OperatorType type, string name)
    {
      Add(new Operator(precedence, type, name));
    }
    public void Add(int precedence, OperatorType type, string[] names)
    {
      foreach (string name in names)
      {
        Add(new Operator(precedence, type, name));
      }
    }
    /// <summary>
    /// Returns the first binary match. result is null when none is found.
    /// </summary>
    public bool IsBinary(string name, out Operator result)
    {
      for (int i = 0; i < Count; i++)
      {
        result = this[i];
        if (result.Name == name && result.IsBinary) return true;
      }
      result = null;
      return false;
    }

    public bool IsBinary(string name)
    {
      Operator result;
      return IsBinary(name, out result);
    }

    /// <summary>
    /// Example: after the Database constructor has run, "-" is found here as fx 500 and by IsBinary
    /// as yfx 500.
    /// </summary>
    public bool IsUnary(string name, out Operator result)
    {
      for (int i = 0; i < Count; i++)
      {
        result = this[i];
        if (result.Name == name && result.IsUnary) return true;
      }
      result = null;
      return false;
    }
  }
}

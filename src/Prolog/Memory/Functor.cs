/*
 * Represents a term as a name plus an argument array whose length is its arity, where a null array
 * means arity 0. FunctorId joins the name and arity as "name/arity" and also splits that form back
 * into them.
 */
using System;

namespace Prolog.Memory
{
  public class Functor : ICell, ICloneable
  {
    private string _name;
    private ICell[] _arguments;

    public Functor(string functorId)
    {
      FunctorId = functorId;
    }

    public Functor(string name, int arity)
    {
      _name = name;
      if (arity > 0) Arity = arity;
    }

    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }

    public string FunctorId
    {
      get
      {
        return string.Format("{0}/{1}", Name, Arity);
      }
      set
      {
        // Splitting at the last slash lets a name that contains a slash survive: "//2" gives name
        // "/" and arity 2. The text after the slash must parse as an integer.
        int at = value.LastIndexOf('/');
        if (at < 0)
        {
          Name = value;
          Arity = 0;
        }
        else
        {
          Name = value.Substring(0, at);
          Arity = Int32.Parse(value.Substring(at + 1));
        }
      }
    }

    public int Arity
    {
      get
      {
        if (_arguments == null) return 0;
        else return _arguments.Length;
      }
      set
      {
        // Resizing keeps the existing arguments up to the new length, and new slots start as null.
        // Setting the arity to 0 drops all arguments.
        if (value != Arity)
        {
          if (value == 0)
          {
            _arguments = null;
            return;
          }
          if (_arguments == null)
          {
            _arguments = new ICell[value];
            return;
          }
          Array.Resize(ref _arguments, value);
        }
      }
    }

    public ICell this[int index]
    {
      get
      {
        return _arguments[index];
      }
      set
      {
        _arguments[index] = value;
      }
    }

    /// <summary>
    /// Makes a deep copy. Null arguments, which print as the empty list, stay null.
    /// </summary>
    public object Clone()
    {
      ICell result = new Functor(Name, Arity);
      for (int i = 0; i < Arity; i++)
      {
        ICell c = this[i];
        if (c != null)
        {
          result[i] = (ICell)c.Clone();
        }
      }
      return result;
    }
  }
}

/*
 * Holds an atom's ID and UUID and a reference to the collection that owns it. Factory lookup,
 * deletion and selection are passed on to that collection through its internal interface. The
 * owner is set only through IInternalAtom.SetOwner and is not serialized, so after deserialization
 * it must be set again before these calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Quest.Atomic
{
  /// <summary>
  /// An object that represents an atom and its data.
  /// </summary>
  [Serializable]
  public class Atom : IAtom, IInternalAtom
  {
		[NonSerialized]
		IAtomCollection _owner;

		public IAtomCollection Owner
		{
			get
			{
				return _owner;
			}
		}

    #region IInternalAtom Members

    void IInternalAtom.SetOwner(IInternalAtomCollection owner)
    {
      _owner = owner;
    }

    #endregion

    public Atom()
    {
    }

    #region IAtom Members

    public int ID { get; set; }
    public string UUID { get; set; }

    public IAtomFactoryInfo GetFactory()
    {
      return Owner.Factory;
    }

    public void Delete()
    {
			((IInternalAtomCollection)Owner).Delete(this);
    }

    public IList<IAtom> SelectCandidates(IAtomFieldInfo field)
    {
			return ((IInternalAtomCollection)Owner).InternalSelectCandidates(this, field);
    }

    #endregion

    /// <summary>
    /// Uses this atom itself as the filter.
    /// </summary>
    protected IList<IAtom> Select(AtomFactoryInfo aFactory)
    {
      return Select(aFactory, this);
    }

    protected IList<IAtom> Select(AtomFactoryInfo aFactory, AtomFieldInfo field)
    {
			return ((IInternalAtomCollection)Owner).InternalSelect(aFactory, this, field);
    }

    protected IList<IAtom> Select(AtomFactoryInfo aFactory, Atom filter)
    {
			return ((IInternalAtomCollection)Owner).InternalSelect(aFactory, filter);
    }

    /// <summary>
    /// Null or empty counts as null. The object overload tests the text that Convert.ToString
    /// produces, so an object whose text is empty also counts as null.
    /// </summary>
    public static bool IsNull(string value)
    {
      if (value == null || value == "") return true;
      return false;
    }
    public static bool IsNull(object value)
    {
      if (value == null) return true;
      return IsNull(System.Convert.ToString(value));
    }

    public static char NewLine = '\n';
  }
}

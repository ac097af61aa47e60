namespace Quest.Atomic
{
	/// <summary>
	/// The interface of an atom that can only be used by an IAtomCollection object.
	/// </summary>
	internal interface IInternalAtom
	{
		/// <summary>
		/// Internal, so only collections in this assembly can attach an atom to an owner.
		/// </summary>
		void SetOwner(IInternalAtomCollection owner);
	}

	/// <summary>
	/// The interface of an object that represents an atom and its data.
	/// </summary>
	public interface IAtom
	{
		int ID { get; set; }
		string UUID { get; set; }

		IAtomCollection Owner { get; }

		IAtomFactoryInfo GetFactory();

		System.Collections.Generic.IList<IAtom> SelectCandidates(IAtomFieldInfo field);

		void Delete();
	}

  public class AtomEqualityComparer : System.Collections.Generic.IEqualityComparer<IAtom>
  {
    #region IEqualityComparer<IAtom> Members

    public bool Equals(IAtom x, IAtom y)
    {
      // Identity, not value equality: two distinct atoms with the same ID are unequal.
      return (object)x == (object)y;
    }

    public int GetHashCode(IAtom obj)
    {
      // Hashing by ID keeps equal (identical) atoms in the same bucket, and a null atom hashes to
      // 0.
      if (obj == null) return 0;
      return obj.ID;
    }

    #endregion
  }
}

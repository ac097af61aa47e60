using System.Collections.Generic;

namespace Quest.Atomic
{
	/// <summary>
	/// The interface of a collection that can only be used by atoms and collections of this
	/// assembly.
	/// </summary>
	internal interface IInternalAtomCollection : IAtomCollection
	{
		void Delete(IAtom item);

		IList<IAtom> InternalSelect(IAtomFactoryInfo aFactory, IAtom filter);
		IList<IAtom> InternalSelect(IAtomFactoryInfo aFactory, IAtom filter, IAtomFieldInfo field);
		IList<IAtom> InternalSelectCandidates(IAtom filter, IAtomFieldInfo field);
	}

	/// <summary>
	/// The interface of a typed collection of atoms, indexed by ID.
	/// </summary>
	public interface IAtomCollection : IEnumerable<IAtom>
	{
		IAtomFactoryInfo Factory { get; }
		string Name { get; }

		IAtom New();
		IAtom this[int ID] { get; }

		IList<IAtom> Select(IAtom filter);
		IList<IAtom> Select(IAtom filter, IAtomFieldInfo field);
		IList<IAtom> SelectCandidates(IAtom filter);
	}
}

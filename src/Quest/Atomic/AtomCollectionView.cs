/*
 * Presents several queryable sources as one: each query goes to every source in the order given
 * and the results are concatenated, duplicates kept. With exactly one source, that source's result
 * is returned directly; with none, every query returns an empty list.
 */
using System.Collections.Generic;

namespace Quest.Atomic
{
	public class AtomCollectionView : IAtomQueryable
	{
		/// <summary>
		/// Protected so subclasses can change the sources after construction; each query reads the
		/// list afresh.
		/// </summary>
		protected List<IAtomQueryable> _sources;

		/// <summary>
		/// A null params array gives a view with no sources instead of failing.
		/// </summary>
		public AtomCollectionView(params IAtomQueryable[] sources)
		{
			if (sources == null)
			{
				_sources = new List<IAtomQueryable>();
			}
			else
			{
				_sources = new List<IAtomQueryable>(sources);
			}
		}


		public IList<IAtom> SelectCandidates(IAtom filter)
		{
			// Single-source shortcut: no copy or new list is made here.
			if (_sources.Count == 1)
			{
				return _sources[0].SelectCandidates(filter);
			}
			else
			{
				List<IAtom> res = new List<IAtom>();
				foreach (IAtomQueryable source in _sources)
				{
					res.AddRange(source.SelectCandidates(filter));
				}
				return res;
			}
		}

		public IList<IAtom> Select(IAtom filter, IAtomFieldInfo field)
		{
			if (_sources.Count == 1)
			{
				return _sources[0].Select(filter, field);
			}
			else
			{
				List<IAtom> res = new List<IAtom>();
				foreach (IAtomQueryable source in _sources)
				{
					res.AddRange(source.Select(filter, field));
				}
				return res;
			}
		}

		/// <summary>
		/// Each source resolves fieldName against its own fields, so one name can select different
		/// fields per source.
		/// </summary>
		public IList<IAtom> Select(IAtom filter, string fieldName)
		{
			if (_sources.Count == 1)
			{
				return _sources[0].Select(filter, fieldName);
			}
			else
			{
				List<IAtom> res = new List<IAtom>();
				foreach (IAtomQueryable source in _sources)
				{
					res.AddRange(source.Select(filter, fieldName));
				}
				return res;
			}
		}

		public IList<IAtom> Select(IAtom filter)
		{
			if (_sources.Count == 1)
			{
				return _sources[0].Select(filter);
			}
			else
			{
				List<IAtom> res = new List<IAtom>();
				foreach (IAtomQueryable source in _sources)
				{
					res.AddRange(source.Select(filter));
				}
				return res;
			}
		}

		public IList<IAtom> Select(IEnumerable<IAtom> filters, IAtomFieldInfo field)
		{
			if (_sources.Count == 1)
			{
				return _sources[0].Select(filters, field);
			}
			else
			{
				List<IAtom> res = new List<IAtom>();
				foreach (IAtomQueryable source in _sources)
				{
					res.AddRange(source.Select(filters, field));
				}
				return res;
			}
		}

		public IList<IAtom> Select(IEnumerable<IAtom> filters, string fieldName)
		{
			if (_sources.Count == 1)
			{
				return _sources[0].Select(filters, fieldName);
			}
			else
			{
				List<IAtom> res = new List<IAtom>();
				foreach (IAtomQueryable source in _sources)
				{
					res.AddRange(source.Select(filters, fieldName));
				}
				return res;
			}
		}

		public IList<IAtom> Select(IEnumerable<IAtom> filters)
		{
			if (_sources.Count == 1)
			{
				return _sources[0].Select(filters);
			}
			else
			{
				List<IAtom> res = new List<IAtom>();
				foreach (IAtomQueryable source in _sources)
				{
					res.AddRange(source.Select(filters));
				}
				return res;
			}
		}
	}
}

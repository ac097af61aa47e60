/*
 * Holds the database's ordered list of atom collections and resolves references from an atom's
 * field to a target atom, by integer ID or by UUID, then writes the found atom into that field.
 * Lookups through a field use caches stored on the field itself, so repeat lookups skip the scan.
 * Between BeginUpdate and EndUpdate, a reference that cannot be resolved yet is queued and retried
 * when the outermost EndUpdate runs, after all loading is done. Outside such a bracket, or on a
 * failed retry, the owner is made read-only and an exception is thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Quest.Atomic
{
	[Serializable]
	public class Binder : IEnumerable<IAtomCollection>
	{
		/// <summary>
		/// Lookups that scan this list return the first match in list order.
		/// </summary>
		private List<IAtomCollection> _items;
		private Database _owner;
		/// <summary>
		/// Nesting depth of BeginUpdate; while it is above zero, failed lookups are queued instead
		/// of thrown.
		/// </summary>
		private int updateLevel;
		
		public Binder(Database owner)
		{
			_owner = owner;
			_items = new List<IAtomCollection>();
		  // Clear when a new Binder is instantiated.
		  AtomFactoryInfo._CacheInvalidate();
		}

		#region Update Requests
		/// <summary>
		/// Pending references, shared by all nested brackets and discarded by the outermost
		/// EndUpdate.
		/// </summary>
		private ArrayList updateRequests;

		public void BeginUpdate()
		{
			// Only the outermost call creates the queue, so nested brackets add to the same list.
			if (updateLevel == 0)
				updateRequests = new ArrayList();
			updateLevel++;
		}

		
		private void ThrowBindingFailureError()
		{
			// Database.Save does nothing while ReadOnly is set, so files are not written over with
			// unresolved references.
			_owner.ReadOnly = true;
			throw new Exception("Unexpected data binding failure");
		}

		
		public void EndUpdate()
		{
			// Only the call that brings the depth back to zero replays the queue; Begin, Begin,
			// End, End replays once, at the last End.
			updateLevel--;
			if (updateLevel == 0)
				try
				{
					foreach (UpdateRequest request in updateRequests)
					{
						IAtom value;
						// A UUID wins when present; ID requests have a null UUID, and requests
						// without a collection resolve through the field's exactly compatible
						// collection.
						if (request.UUID != null)
						{
							if (request.Collection != null)
								value = BindDirect(request.Collection, request.UUID);
							else
								value = BindDirect(request.FieldInfo, request.UUID);
						}
						else
						{
							if (request.Collection != null)
								value = BindDirect(request.Collection, request.ID);
							else
								value = BindDirect(request.FieldInfo, request.ID);
						}

						// The first request that still finds nothing throws, and the finally block
						// then drops the requests not yet tried.
						if (value != null)
							request.FieldInfo.SetValue(request.Atom, value);
						else
							ThrowBindingFailureError();
					}
				}
				finally
				{
					// Runs on failure too, so the next outermost BeginUpdate starts with a fresh
					// queue.
					updateRequests.Clear();
					updateRequests = null;
				}
		}

		
		private void AddUpdateRequest(IAtom atom, IAtomFieldInfo field, int anID)
		{
			var request = new UpdateRequest();
			request.Atom = atom;
			request.FieldInfo = field;
			request.ID = anID;
			updateRequests.Add(request);
		}

		private void AddUpdateRequest(IAtom atom, IAtomFieldInfo field, 
		                              IAtomCollection collection, int anID)
		{
			var request = new UpdateRequest();
			request.Atom = atom;
			request.FieldInfo = field;
			request.Collection = collection;
			request.ID = anID;
			updateRequests.Add(request);
		}

		private void AddUpdateRequest(IAtom atom, IAtomFieldInfo field, 
		                              IAtomCollection collection, string anUUID)
		{
			var request = new UpdateRequest();
			request.Atom = atom;
			request.FieldInfo = field;
			request.Collection = collection;
			request.UUID = anUUID;
			updateRequests.Add(request);
		}


		/// <summary>
		/// One deferred reference: the atom and field to fill, plus the lookup key and an optional
		/// collection to search.
		/// </summary>
		internal class UpdateRequest
		{
			public IAtom Atom;
			public IAtomFieldInfo FieldInfo;
			public IAtomCollection Collection;
			public int ID;
			public string UUID;
		}
		#endregion Update Requests
		
		public IAtomCollection this[int index]
		{
			get { return _items[index]; }
		}

		public int Count { get { return _items.Count; } }
		
		public void Add(IAtomCollection item) { _items.Add(item); }
		

		/// <summary>
		/// Returns the collections whose factory accepts the field, or null when none do. The first
		/// result, even an empty one, is stored on the field, and later calls reuse it without
		/// rescanning.
		/// </summary>
		public IEnumerable<IAtomCollection> BindCompatible(IAtomFieldInfo field)
		{
			IList<IAtomCollection> ret;

			var cached = field._CachedBindCompatible;
			if (cached != null)
				ret = cached;
			else
			{
				ret = new List<IAtomCollection>();

				for (int i = 0; i < Count; i++)
				{
					IAtomCollection collection = this[i];
					if (collection.Factory.IsCompatibleWithField(field))
						ret.Add(collection);
				}
				
				field._CachedBindCompatible = ret;
			}

			return ret.Count != 0 ? ret : null;
		}

		/// <summary>
		/// Returns the first collection whose factory equals the given one, or null.
		/// </summary>
		public IAtomCollection BindDirect(IAtomFactoryInfo aFactory)
		{
			for (int i = 0; i < Count; i++)
			{
				IAtomCollection collection = this[i];
				if (collection.Factory.Equals(aFactory))
					return collection;
			}
			
			return null;
		}

		public IAtomCollection BindDirect(string collectionName)
		{
			for (int i = 0; i < Count; i++)
			{
				var collection = this[i];
				if (collection.Name == collectionName)
					return collection;
			}
			
			return null;
		}

		/// <summary>
		/// Uses the field's cached exactly compatible collection, or scans for the first one and
		/// caches it, then returns that collection's entry for the ID. Returns null when no
		/// collection fits.
		/// </summary>
		private IAtom BindDirect(IAtomFieldInfo field, int anID)
		{
			var collection = field._CachedExactlyCompatibleCollection;
			if (collection != null)
				return collection[anID];
			
			for (int i = 0; i < Count; i++)
			{
				collection = this[i];
				if (collection.Factory.IsExactlyCompatibleWithField(field))
				{
					field._CachedExactlyCompatibleCollection = collection;
					return collection[anID];
				}
			}

			return null;
		}
		

		/// <summary>
		/// Same collection choice and caching as the ID overload, then searches that collection by
		/// UUID.
		/// </summary>
		private IAtom BindDirect(IAtomFieldInfo field, string anUUID)
		{
			var collection = field._CachedExactlyCompatibleCollection;
			if (collection != null)
				return BindDirect(collection, anUUID);
			
			for (int i = 0; i < Count; i++)
			{
				collection = this[i];
				if (collection.Factory.IsExactlyCompatibleWithField(field))
				{
					field._CachedExactlyCompatibleCollection = collection;
					return BindDirect(collection, anUUID);
				}
			}

			return null;
		}
		
		
		public IAtom BindDirect(IAtomCollection collection, int anID)
		{
			return collection == null ? null : collection[anID];
		}

		/// <summary>
		/// Linear scan for the first atom with this UUID, skipping atoms whose ID is
		/// AtomCollection.NullID; a null collection gives null.
		/// </summary>
		public IAtom BindDirect(IAtomCollection collection, string anUUID)
		{
			if (collection == null)
				return null;

			foreach (IAtom atom in collection)
				if (atom.UUID == anUUID && atom.ID != AtomCollection.NullID)
					return atom;
			
			return null;
		}

		
		/// <summary>
		/// NullID means no reference, so the field is left as it is and null is returned. Inside an
		/// update bracket a miss is queued and returns null; outside one, a miss throws.
		/// </summary>
		public IAtom BindDirect(IAtom atom, IAtomFieldInfo field, int anID)
		{
			IAtom value = null;
			if (anID != AtomCollection.NullID)
			{
				if (updateLevel > 0)
				{
					value = BindDirect(field, anID);
					if (value == null)
						AddUpdateRequest(atom, field, anID);
					else
						field.SetValue(atom, value);
				}
				else
				{
					value = BindDirect(field, anID);
					if (value != null)
						field.SetValue(atom, value);
					else
						ThrowBindingFailureError();
				}
			}

			return value;
		}

		
		/// <summary>
		/// Follows the rules of the field-based overload but searches only the given collection; a
		/// null collection leaves the field untouched, as NullID does.
		/// </summary>
		public IAtom BindDirect(IAtom atom, IAtomFieldInfo field, 
		                        IAtomCollection collection, int anID)
		{
			IAtom value = null;
			if (collection != null && anID != AtomCollection.NullID)
			{
				if (updateLevel > 0)
				{
					value = BindDirect(collection, anID);
					if (value == null)
						AddUpdateRequest(atom, field, collection, anID);
					else
						field.SetValue(atom, value);
				}
				else
				{
					value = BindDirect(collection, anID);
					if (value != null)
						field.SetValue(atom, value);
					else
						ThrowBindingFailureError();
				}
			}

			return value;
		}

		
		/// <summary>
		/// UUID form: a null UUID or null collection leaves the field unset and returns null.
		/// </summary>
		public IAtom BindDirect(IAtom atom, IAtomFieldInfo field, 
		                      IAtomCollection collection, string anUUID)
		{
			IAtom value = null;
			if (collection != null && anUUID != null)
			{
				if (updateLevel > 0)
				{
					value = BindDirect(collection, anUUID);
					if (value == null)
						AddUpdateRequest(atom, field, collection, anUUID);
					else
						field.SetValue(atom, value);
				}
				else
				{
					value = BindDirect(collection, anUUID);
					if (value != null)
						field.SetValue(atom, value);
					else
						ThrowBindingFailureError();
				}
			}

			return value;
		}
		
		#region IEnumerable<IAtomCollection> Members

		public IEnumerator<IAtomCollection> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _items.GetEnumerator();
		}
		#endregion
	}
}

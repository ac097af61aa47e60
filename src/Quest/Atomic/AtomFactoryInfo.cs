using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable 0168
#pragma warning disable 1591

namespace Quest.Atomic
{
	#region public interface IAtomFactoryInfo
	/// <summary>
	/// For internal use (not part of app's public interface)
	/// Since it does reflextion, there's a subclass (cached) AtomFactoryInfo
	/// </summary>
	public interface IAtomFactoryInfo : IEquatable<AtomFactoryInfo>
	{
		IAtom New();

		#region Reflection

		System.Reflection.FieldInfo[] GetFields();
		System.Reflection.PropertyInfo[] GetProperties();

		#endregion

		IAtomFieldInfo[] GetFieldInfos();

		bool IsCompatibleWithField(IAtomFieldInfo field);
		bool IsExactlyCompatibleWithField(IAtomFieldInfo field);

		string Name { get; }

		void Loaded(IAtomCollection collection);

		bool _CachedGetFieldsTryGetValue(string cacheKey, out IAtomFieldInfo[] fields);
		void _CachedGetFieldsAdd(string cacheKey, IAtomFieldInfo[] fields);
	}
	#endregion

	#region public class AtomFactoryInfo : IAtomFactoryInfo
	public class AtomFactoryInfo : IAtomFactoryInfo
	{
		#region internal dealings with cache
		public bool _CachedGetFieldsTryGetValue(string cacheKey, out IAtomFieldInfo[] fields)
		{
			return _CachedGetFields.TryGetValue(cacheKey, out fields);
		}

		public void _CachedGetFieldsAdd(string cacheKey, IAtomFieldInfo[] fields)
		{
			_CachedGetFields.Add(cacheKey, fields);
		}

		/// <summary>
		/// Per-instance field caches are cleared before the static cache so instances still held by
		/// collections do not keep stale field lists.
		/// </summary>
		internal static void _CacheInvalidate()
		{
			// First all _CachedGetFields for each instance
			foreach (AtomFactoryInfo info in _cache.Values)
			{
				info._CachedGetFields.Clear();
			}

			// Now the cache itself
			_cache.Clear();
		}
		#endregion

		#region public static AtomFactoryInfo CreateFrom(System.Type atomType, System.Type atomInterface = null)

		/// <summary>
		/// Gets a cached instance of AtomFactoryInfo for the requested type.
		/// </summary>
		/// <param name="atomType"></param>
		/// <param name="atomInterface">Optional interface atomType should match. If null, any interface is allowed</param>
		/// <returns></returns>
		public static AtomFactoryInfo CreateFrom(System.Type atomType, System.Type atomInterface = null)
		{
			AtomFactoryInfo info;

			if (_cache.TryGetValue(atomType, out info))
			{
				if ((atomInterface != null) && info._atomInterface != atomInterface)
				{
					throw new Exception("Assertion failed");
				}
			}
			else
			{
				info = new AtomFactoryInfo(atomType, atomInterface);
				_cache.Add(atomType, info);
			}

			return info;
		}

		// Where we keep all cached instances
		private static Dictionary<System.Type, AtomFactoryInfo> _cache = new Dictionary<Type, AtomFactoryInfo>();
		#endregion

		private Dictionary<string, IAtomFieldInfo[]> _CachedGetFields = new Dictionary<string, IAtomFieldInfo[]>();

		private System.Type _atomType;
		private System.Type _atomInterface;

		#region private AtomFactoryInfo(System.Type atomType)
		private AtomFactoryInfo(
			System.Type atomType, System.Type atomInterface)
		{
			_atomType = atomType;
			_atomInterface = atomInterface;
		}
		#endregion

		#region public bool Equals(AtomFactoryInfo other)

		/// <summary>
		/// ** MUST BE KEPT UPDATED ACCORDING TO CHANGES IN INTERFACE IAtomFactoryInfo **
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Equals(AtomFactoryInfo other)
		{
			return (this == other);
		}
		#endregion

		/// <summary>
		/// Any field whose type the atom type can be assigned to is compatible, including base
		/// classes and any implemented interface.
		/// </summary>
		public bool IsCompatibleWithField(IAtomFieldInfo field)
		{
			return (field.FieldType.IsAssignableFrom(_atomType));
		}

		/// <summary>
		/// Exact compatibility accepts only the recorded interface or the concrete type itself,
		/// never a base type.
		/// </summary>
		public bool IsExactlyCompatibleWithField(IAtomFieldInfo field)
		{
			// If an atomInterface is present in AtomFactoryInfo, then a compatible candidate
			// is any  that implements this interface (note that it can be more than one collection).
			// Otherwise, AtomFactoryInfo will be for a class, not an interface, and only an exact matches
			// on AtomType will be allowed
			if ((_atomInterface != null) && field.FieldType.Equals(_atomInterface))
			{
				return true;
			}
			if (field.FieldType.Equals(_atomType))
			{
				return true;
			}
			return false;
		}

		#region IAtom New()
		public IAtom New()
		{
			// The atom type must have a public parameterless constructor, or info is null and
			// Invoke throws.
			ConstructorInfo info = _atomType.GetConstructor(Type.EmptyTypes);
			return (IAtom)info.Invoke(null);
		}
		#endregion

		#region public System.Reflection.FieldInfo[] GetFields()
		public System.Reflection.FieldInfo[] GetFields()
		{
			return _atomType.GetFields();
		}
		#endregion

		#region public System.Reflection.PropertyInfo[] GetProperties()
		public System.Reflection.PropertyInfo[] GetProperties()
		{
			return _atomType.GetProperties();
		}
		#endregion

		#region public IAtomFieldInfo[] GetFieldInfos()
		public IAtomFieldInfo[] GetFieldInfos()
		{
			return null;
		}
		#endregion



		#region public string Name
		public string Name
		{
			get { return _atomType.Name; }
		}
		#endregion

		#region public void Loaded(IAtomCollection collection)
		/// <summary>
		/// Executed when a group of records ends (for example when data is load form a file)
		/// </summary>
		/// <param name="collection"></param>
		public void Loaded(IAtomCollection collection)
		{
		}
		#endregion
	}
	#endregion

	#region public interface IAtomFieldInfo
	public interface IAtomFieldInfo
	{
		string Name { get; }
		int Index { get; }

		Type FieldType { get; }

		IAtomFactoryInfo FieldTypeFactory { get; }

		object GetValue(IAtom fieldOwner);
		void SetValue(IAtom fieldOwner, object value);

		bool? _CachedIsLinkable { get; set; }
		IList<IAtomCollection> _CachedBindCompatible { get; set; }
		IAtomCollection _CachedExactlyCompatibleCollection { get; set; }
	}
	#endregion

	#region public class AtomFieldInfo: IAtomFieldInfo
	public class AtomFieldInfo : IAtomFieldInfo
	{
		private System.Reflection.FieldInfo _fieldInfo = null;
		private System.Reflection.PropertyInfo _propertyInfo = null;
		private int _index;

		#region public bool? _CachedIsLinkable = null

		// Cached information for AtomInfo.IsLinkable()
		// * Written by AtomInfo.IsLinkable()
		// * Read-only afterwards
		public bool? _CachedIsLinkable
		{
			get;
			set;
		}
		#endregion


		#region public IList<IAtomCollection> _CachedBindCompatible = null
		public IList<IAtomCollection> _CachedBindCompatible
		{
			get;
			set;
		}
		#endregion


		#region public IAtomCollection _CachedExactlyCompatibleCollection = null
		public IAtomCollection _CachedExactlyCompatibleCollection
		{
			get;
			set;
		}
		#endregion

		public AtomFieldInfo(int index, System.Reflection.FieldInfo fieldInfo)
		{
			_index = index;
			_fieldInfo = fieldInfo;
		}

		public AtomFieldInfo(int index, System.Reflection.PropertyInfo propertyInfo)
		{
			_index = index;
			_propertyInfo = propertyInfo;
		}

		public string Name
		{
			get
			{
				if (_fieldInfo != null)
				{
					return _fieldInfo.Name;
				}
				if (_propertyInfo != null)
				{
					return _propertyInfo.Name;
				}

				throw new Exception("Not implemented");
			}
		}

		public int Index
		{
			get { return _index; }
		}

		public Type FieldType
		{
			get
			{
				if (_fieldInfo != null)
				{
					return _fieldInfo.FieldType;
				}
				if (_propertyInfo != null)
				{
					return _propertyInfo.PropertyType;
				}

				throw new Exception("Not implemented");
			}
		}

		#region public AtomFactoryInfo FieldTypeFactory
		/// <summary>
		/// Non-linkable fields have no factory and return null.
		/// </summary>
		public IAtomFactoryInfo FieldTypeFactory
		{
			get
			{
				if (AtomInfo.IsLinkable(this))
				{
					return AtomFactoryInfo.CreateFrom(this.FieldType, null);
				}
				else
				{
					return null;
				}
			}
		}
		#endregion

		public object GetValue(IAtom fieldOwner)
		{
			if (_fieldInfo != null)
			{
				return _fieldInfo.GetValue(fieldOwner);
			}
			if (_propertyInfo != null)
			{
				return _propertyInfo.GetValue(fieldOwner, null);
			}

			throw new Exception("Not implemented");
		}

		public void SetValue(IAtom fieldOwner, object value)
		{
			if (_fieldInfo != null)
			{
				_fieldInfo.SetValue(fieldOwner, value);
				return;
			}
			if (_propertyInfo != null)
			{
				_propertyInfo.SetValue(fieldOwner, value, null);
				return;
			}

			throw new Exception("Not implemented");
		}
	}
	#endregion

	#region public class AtomLinkInfo
	public class AtomLinkInfo
	{
		private static AtomLinkInfo Empty = new AtomLinkInfo();

		public string CollectionName;
		public int AtomID;
		public string AtomUUID;

		#region public AtomLinkInfo()
		public AtomLinkInfo()
		{
			this.AtomID = AtomCollection.NullID;
			this.AtomUUID = AtomCollection.NullUUID;
		}
		#endregion

		#region bool IsEmpty
		public bool IsEmpty
		{
			get
			{
				// Empty means no collection name, ID 0 (NullID) and no UUID.
				return (this.CollectionName == null) && (this.AtomID == AtomCollection.NullID) && (this.AtomUUID == AtomCollection.NullUUID);
			}
		}
		#endregion

		#region public static AtomLinkInfo Deserialize(object linkCode)
		/// <summary>
		/// Extracts from a serialized link info the collection name and the 
		/// </summary>
		/// <param name="linkCode"></param>
		/// <returns></returns>
		public static AtomLinkInfo Deserialize(object linkCode)
		{
			// Null gives the shared Empty instance, which callers must not modify; non-string
			// values are read as a bare ID.
			if (linkCode == null)
			{
				return Empty;
			}

			if (linkCode is string)
			{
				return Deserialize((string)linkCode);
			}

			return new AtomLinkInfo()
			{
				AtomID = Convert.ToInt32(linkCode)
			};
		}
		#endregion

		#region private static int UUIDLengthN, UUIDLengthD, UUIDLengthB
		private static int UUIDLengthN = Guid.Empty.ToString("N").Length;
		private static int UUIDLengthD = Guid.Empty.ToString("D").Length;
		private static int UUIDLengthB = Guid.Empty.ToString("B").Length;
		#endregion

		#region public static AtomLinkInfo Deserialize(string linkCode)
		/// <summary>
		/// Extracts from a serialized link info the collection name and the 
		/// </summary>
		/// <param name="linkCode"></param>
		/// <returns></returns>
		public static AtomLinkInfo Deserialize(string linkCode)
		{
			if (linkCode == null)
			{
				return Empty;
			}

			AtomLinkInfo info = new AtomLinkInfo();

			// Without a slash, digits give an ID and anything else is taken as a collection name.
			// With a slash, the part before is the collection and the part after is a UUID if its
			// length matches the N, D or B Guid formats, else an ID.
			int slashIdx = linkCode.IndexOf('/');
			if (slashIdx < 0)
			{
				int id;
				if (int.TryParse(linkCode, out id))
				{
					info.AtomID = id;
				}
				else
				{
					info.CollectionName = linkCode;
				}
				return info;
			}

			info.CollectionName = linkCode.Substring(0, slashIdx);
			string rest = linkCode.Substring(slashIdx + 1);
			if (rest.Length == UUIDLengthN || rest.Length == UUIDLengthD || rest.Length == UUIDLengthB)
			{
				// UUIDs are stored without dashes or braces in lower case, matching the "N" form
				// AtomPersistentUri generates.
				info.AtomUUID = rest.Replace("-", "").Replace("{", "").Replace("}", "").ToLower();
			}
			else
			{
				// A non-numeric tail that is not UUID-length throws FormatException.
				info.AtomID = Convert.ToInt32(rest);
			}
			return info;
		}
		#endregion

		#region public static string Serialize(Binder binder, IAtomFieldInfo field, IAtom value)
		/// <summary>
		/// Converts a field and its value to a value suitable to put on a data table
		/// </summary>
		/// <param name="field">The field holding the value that will be replaced by the returned value</param>
		/// <param name="value">Linkable object</param>
		/// <returns></returns>
		public static string Serialize(Binder binder, IAtomFieldInfo field, IAtom value)
		{
			if (value == null)
			{
				return null;
			}

			// Serialized linking has to be accurate. If more than one collection can accept |field| as valid
			// link, the name of the collection has to be stored in the link so we know exactly what object was referenced.
			if ((binder == null) || (binder.BindCompatible(field).Count() > 1))
			{
				return value.GetFactory().Name + "/" + value.ID.ToString();
			}
			else
			{
				return value.ID.ToString();
			}
		}
		#endregion

		/// <summary>
		/// Serializes the object into a transient or persisten URI depending on UUID property.
		/// <see cref="Atom.UUID"/>
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string AtomUri(IAtom value)
		{
			if (value == null)
			{
				return null;
			}

			if (value.ID == AtomCollection.NullID)
			{
				throw new ArgumentOutOfRangeException();
			}

			return value.GetFactory().Name + "/" + value.ID.ToString();
		}

		public static string AtomPersistentUri(IAtom value)
		{
			if (value == null)
			{
				return null;
			}

			if (value.ID == AtomCollection.NullID)
			{
				throw new ArgumentOutOfRangeException();
			}

			// A UUID is created on first use and stored on the atom, so later calls return the
			// same URI.
			if (String.IsNullOrEmpty(value.UUID))
			{
				value.UUID = System.Guid.NewGuid().ToString("N").ToLower();
			}
			return value.GetFactory().Name + "/" + value.UUID;
		}
	}
	#endregion
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Quest.Atomic {
	/// <summary>
	/// Convenience grouping of MemberInfos of a factory class.
	/// </summary>
	[Serializable, System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
	public class AtomInfo
	{
		public class FieldName {
			/// <summary>
			/// Known reserved internal field names.
			/// </summary>
			public const string ID = "ID";
			public const string UUID = "UUID";
		}
		[Flags]
		public enum FieldFlags {
			/// <summary>
			/// Can return internal field names.
			/// </summary>
			Internal =1 ,
			/// <summary>
			/// Can return editable field names.
			/// </summary>
			Editable =2 ,
			/// <summary>
			/// Cab return linkable field names.
			/// </summary>
			Linkable =4 ,
			/// <summary>
			/// Return anything.
			/// </summary>
			All = (Internal|Editable|Linkable)
		}

		/// <summary>
		/// Determines whether the field is IAtom or is derived from Atom.
		/// </summary>
		/// <param name="info">Field to test for, non-null.</param>
		/// <returns>true if field is automatically linkable; otherwise false, and it depends on system configuration.</returns>
		public static bool IsLinkable(IAtomFieldInfo info){
			// The result is kept on the field info, so the type checks run only once per field.
			if (info._CachedIsLinkable != null) {
				return info._CachedIsLinkable.Value;
			}

			// Fields typed as an Atom subclass or anything assignable to IAtom are links. All
			// other fields count as editable values.
			if (info.FieldType.IsSubclassOf(typeof(Atom))) {
				info._CachedIsLinkable = true;
				return true;
			}
			if (typeof(IAtom).IsAssignableFrom(info.FieldType)) {
				info._CachedIsLinkable = true;
				return true;
			}

			info._CachedIsLinkable = false;
			return false;
		}

		private static bool IsAcceptable(IAtomFieldInfo info, FieldFlags flags, string[] names){
			if(names!=null){
				var found = false;
				foreach(var name in names){
					// Names are compared case-insensitively, matching the lowercased cache key.
					if(0== String.Compare(info.Name,name,true)){
						found= true;
						break;
					}
				}
				if(!found){
					return false;
				}
			}
			// ID and UUID are returned only when Internal is requested, whatever their type.
			switch(info.Name){
				case FieldName.ID:
				case FieldName.UUID:
					if((flags & FieldFlags.Internal)==FieldFlags.Internal){
						return true;
					} else {
						return false;
					}
			}
			if (IsLinkable(info)) {
				if((flags & FieldFlags.Linkable)==FieldFlags.Linkable){
					return true;
				} else {
					return false;
				}
			} else {
				if((flags & FieldFlags.Editable)==FieldFlags.Editable){
					return true;
				} else {
					return false;
				}
			}
		}

		private static string GetCacheKey(FieldFlags flags, string[] names){
			if(names==null){
				return ((int)flags).ToString();
			}else{
				// Example: Editable with names {"Name"} gives the key "2;name". Without names the
				// key is just "2".
				return ((int)flags).ToString()+";"+String.Join(";",names).ToLowerInvariant();
			}
		}
		public static IAtomFieldInfo[] GetFields(IAtomFactoryInfo factory, FieldFlags flags, string[] names){
			string cacheKey = GetCacheKey(flags,names);
			IAtomFieldInfo[] result = null;
			if(factory._CachedGetFieldsTryGetValue(cacheKey,out result)){
				return result;
			}
			var accepted= new List<IAtomFieldInfo>();
			if(flags!=FieldFlags.All || names!=null){
				// Every filtered query is built from the cached full list (All, no names), so
				// fields keep the same indexes.
				foreach(var info in GetFields(factory,FieldFlags.All,null)){
					if(IsAcceptable(info,flags,names)){
						accepted.Add(info);
					}
				}
				// When using select parameters apply the ordering specified.
				if(names!=null && names.Length>1){
					var unordered = new List<IAtomFieldInfo>(accepted);
					accepted.Clear();
					for(var i=0;i<names.Length;i++){
						var info = unordered.Where(f => 0 == String.Compare(f.Name, names[i], true)).FirstOrDefault();
						if(info!=null){
							accepted.Add(info);
						}
					}
				}
			}else{
				var index = 0;
				var metadata = factory.GetFieldInfos();
				if(metadata!=null){
					//
					// By convention, factory classes are allowed to define (override) how
					// they are to be treated when performing certain operations, such as
					// linking. Useful for fields that return derived types, without having
					// those fields to perform such work.
					// NOTE: No one uses this yet.
					// NOTE: .NET specific mechanism.
					//
					foreach(var info in metadata){
						if(IsAcceptable(info,flags,names)){
							accepted.Add(info);
						}
						// The index grows for every member, skipped or not, so it stays unique
						// across metadata, fields and properties.
						index++;
					}
				}
				//
				// Public fields are editable, linkable or internal.
				// If they are non-static.
				//
				var fields = factory.GetFields();
				if(fields!=null){
					foreach(var field in fields){
						// Static fields, constants, readonly fields and [NonSerialized] fields are skipped.
						if(field.IsPublic && !field.IsStatic && !field.IsLiteral && !field.IsInitOnly && !field.IsNotSerialized){
							var info = new AtomFieldInfo(index,field);
							if(IsAcceptable(info,flags,names)){
								accepted.Add(info);
							}
						}
						index++;
					}
				}
				//
				// Public properties are active fields, therefore they are editable or linkable.
				// If they are non-static.
				//
				var properties = factory.GetProperties();
				if(properties!=null){
					foreach(var property in properties){
						// Only non-static properties that can be both read and written count as fields.
						if(property.CanRead && property.CanWrite && !property.GetGetMethod(true).IsStatic){
							var info = new AtomFieldInfo(index,property);
							if(IsAcceptable(info,flags,names)){
								accepted.Add(info);
							}
						}
						index++;
					}
				}
			}
			result = accepted.ToArray();
			factory._CachedGetFieldsAdd(cacheKey,result);
			return result;
		}

		public static IAtomFieldInfo[] GetFields(IAtomFactoryInfo factory, FieldFlags flags){
			return GetFields(factory,flags,null);
		}

		public static IAtomFieldInfo[] GetFields(IAtom atom, FieldFlags flags){
			return GetFields(atom.GetFactory(),flags,null);
		}

		public static IAtomFieldInfo GetField(IAtomFactoryInfo factory, string name, FieldFlags flags){
			var result = GetFields(factory,flags,new string[]{name});
			// Returns the first match, or null if there is none.
			return result.Length > 0 ? result[0] : null;
		}
	}
}

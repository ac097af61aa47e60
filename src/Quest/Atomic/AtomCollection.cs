/*
 * Keeps atoms of one factory type in a list where each atom's ID is its 1-based position, and
 * moves them to and from DataTables and CSV files. New creates atoms through the factory and pads
 * any gap up to a requested ID. Delete clears every link to the item, here and through the binder
 * in the other collections, then shifts later atoms down and renumbers them. The Select methods
 * find atoms whose link fields reference a given atom. GetDataTable and Save write fields out;
 * Load and LoadDataTable clear the list, rebuild atoms row by row, resolve links through the
 * binder and end with the factory's Loaded hook.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

#pragma warning disable 0168
#pragma warning disable 1591

namespace Quest.Atomic
{
	#region public class AtomCollection : IAtomCollection

	[Serializable]
	public class AtomCollection : IInternalAtomCollection, IAtomCollection, IAtomQueryable, IEnumerable<IAtom>
	{
		/// <summary>
		/// ID 0 marks an atom with no place in a collection; real IDs start at 1 and equal list
		/// index plus one, which the indexer, New and Delete all depend on.
		/// </summary>
		public const int NullID = 0;
		/// <summary>
		/// LoadDataTable compares AtomLinkInfo.AtomUUID against this to tell that a link carries no
		/// UUID.
		/// </summary>
		public const string NullUUID = null;

		private IAtomFactoryInfo _factory;
		/// <summary>
		/// When set, the constructors register this collection in it, Delete walks its collections,
		/// and link resolution while loading and the InternalSelect methods go through it.
		/// </summary>
		private Binder _binder;

		/// <summary>
		/// Index i holds the atom whose ID is i + 1.
		/// </summary>
		private IList<IAtom> _list = new List<IAtom>();
		/// <summary>
		/// Load passes this to the CSV reader; Save does not use it.
		/// </summary>
		private int _codePage = System.Data.Csv.DefaultCodePage;

		#region public AtomCollection(System.Type aFactory)
		public AtomCollection(
			Type aFactory)
		{
			// No binder is kept here, so Delete reaches no other collection and the InternalSelect
			// methods cannot be used.
			_factory = AtomFactoryInfo.CreateFrom(aFactory, GuessDefaultFactoryInterface(aFactory));
		}
		#endregion

		/// <summary>
		/// Binder-aware constructor that tries to guess the matching interface type by going through
		/// all of the factory's interfaces until a match is found
		/// </summary>
		/// <param name="aFactory">Type of factory</param>
		/// <param name="aBinder">Binder (usually a BinderVariable)</param>
		#region public AtomCollection(System.Type aFactory, Binder aBinder)
		public AtomCollection(
			Type aFactory, Binder aBinder)
		{
			_factory = AtomFactoryInfo.CreateFrom(aFactory, GuessDefaultFactoryInterface(aFactory));
			_binder = aBinder;

			if (_binder != null)
			{
				// Registering lets Delete on any other collection in the binder reach this one and
				// clear its links.
				_binder.Add(this);
			}
		}
		#endregion

		#region public AtomCollection(System.Type aFactory, System.Type aFactoryInterface, Binder aBinder)
		public AtomCollection(
			Type aFactory, Type aFactoryInterface,
			Binder aBinder)
		{
			_factory = AtomFactoryInfo.CreateFrom(aFactory, aFactoryInterface);
			_binder = aBinder;

			if (_binder != null)
			{
				_binder.Add(this);
			}
		}
		#endregion


		#region public AtomCollection(IAtomFactoryInfo factoryInfo, Binder aBinder)
		public AtomCollection(
			IAtomFactoryInfo factoryInfo,
			Binder aBinder)
		{
			_factory = factoryInfo;
			_binder = aBinder;

			if (_binder != null)
			{
				_binder.Add(this);
			}
		}
		#endregion


		#region protected Binder Binder
		protected Binder Binder
		{
			get { return _binder; }
		}
		#endregion

		#region private static Type GuessDefaultFactoryInterface(Type aFactory)
		// Look for first factory's interface of the form IFactoryName
		private static Type GuessDefaultFactoryInterface(Type aFactory)
		{
			foreach (Type iface in aFactory.GetInterfaces())
			{
				// Matches by simple name only, e.g. a factory type Person matches an interface
				// named IPerson; with no match, null goes on to AtomFactoryInfo.CreateFrom.
				if (iface.Name == "I" + aFactory.Name)
				{
					return iface;
				}
			}
			return null;
		}
		#endregion

		#region public int CodePage
		public int CodePage
		{
			get { return _codePage; }
			set { _codePage = value; }
		}
		#endregion

		#region public IAtomFactoryInfo Factory
		public IAtomFactoryInfo Factory
		{
			get { return _factory; }
		}
		#endregion

		#region public IAtom New(int ID)
		/// <summary>
		/// Returns the atom already at ID if there is one; otherwise makes one through the factory,
		/// owned by this collection. ID 0 appends at Count + 1. A larger ID first pads the list,
		/// e.g. with Count 2, New(5) adds atoms 3 and 4, then appends the new atom as 5. Calling
		/// New twice with one ID yields the same object.
		/// </summary>
		public IAtom New(int ID)
		{
			IAtom o = this[ID];
			if (o != null)
			{
				return o;
			}

			o = _factory.New();
			((IInternalAtom)o).SetOwner(this);


			int idx;
			if (ID == NullID)
			{
				// New ID required. Add an element that will be modified in last step below
				idx = Count + 1;
			}
			else
			{
				idx = ID;
			}

			// Each pass appends one factory-made atom whose ID is its new position, so Count grows
			// until idx equals Count + 1.
			while (idx > Count + 1)
			{
				// Gap between last known element and new element index. Fill with null
				IAtom n = _factory.New();
				n.ID = Count + 1;
				((IInternalAtom)n).SetOwner(this);
				_list.Add(n);
			}

			// At this point idx goes from 1.. to Count + 2
			// Assign the ID to o
			o.ID = idx;
			if (idx == Count + 1)
			{
				// Append new element
				_list.Add(o);
			}
			else
			{
				// Replace existing element
				_list[idx - 1] = o;
			}

			return o;
		}
		#endregion

		#region public IAtom this[int ID]
		public IAtom this[int ID]
		{
			get
			{
				// ID 0 and IDs above Count give null; any other ID maps straight to list index ID
				// - 1.
				return (ID == NullID ? null : (ID > Count ? null : _list[ID - 1]));
			}
		}
		#endregion

		#region public IAtom New()
		public IAtom New()
		{
			return New(NullID);
		}
		#endregion

		#region void IInternalAtomCollection.Delete(IAtom item)
		/// <summary>
		/// Link fields pointing at item are found with Select and set to null. Only the owner then
		/// removes it: later atoms move down one slot and each non-zero ID drops by one, e.g.
		/// deleting 2 from 1,2,3,4 leaves 1,2,3. The item ends with ID 0 and no owner, so a second
		/// call returns at once.
		/// </summary>
		void IInternalAtomCollection.Delete(IAtom item)
		{
			if (item.ID == NullID)
			{
				//Already deleted
				return;
			}


			// Unlink from this or any other collection
			IList<IAtom> select = Select(item);

			if (select.Count > 0)
			{
				// Fields come from this collection's factory, so this unlinks only atoms held
				// here; the other collections unlink their own when the binder loop calls them.
				IAtomFieldInfo[] linkableFields = AtomInfo.GetFields(_factory, AtomInfo.FieldFlags.Linkable);

				foreach (IAtom owner in select)
				{
					foreach (IAtomFieldInfo field in linkableFields)
					{
						if ((Atom)field.GetValue(owner) == item)
						{
							field.SetValue(owner, null);
						}
					}
				}
			}


			// Delete
			if (item.Owner == this)
			{
				// Every other binder collection gets the same call so their links to the item are
				// cleared too; with item.Owner not equal to them they only unlink and do not
				// remove anything. A collection without a binder has no others to reach.
				if (_binder != null)
				foreach (IInternalAtomCollection collection in _binder)
				{
					// Avoid to call this function recursively against the same collection
					if (collection != this)
					{
						// NOTE: Delete() comes from IInternalAtomCollection but it doesn't change the collection contents
						collection.Delete(item);
					}
				}

				// Starts at index item.ID, the slot after the item. The item keeps its ID until
				// after this loop; the other collections' Delete calls above return early for ID
				// 0, so they must run first.
				for (int i = item.ID - 1 + 1; i < Count; i++)
				{
					IAtom update = _list[i];
					if (update.ID != NullID)
					{
						// ID of the deleted item should be 0
						update.ID = update.ID - 1;
					}
					// The successor takes the item's slot; the last slot ends up holding a copy
					// until RemoveAt drops it.
					_list[i - 1] = update;
				}

				// Drop last
				_list.RemoveAt(Count - 1);

				// An element not linked anywhere has ID zero
				item.ID = NullID;
				((IInternalAtom)item).SetOwner(null);
			}
		}
		#endregion

		#region public string Name
		public string Name
		{
			get { return _factory.Name; }
		}
		#endregion

		#region static private Regex SeparatorRegex
		/// <summary>
		/// Built on first use by SeparateWords and reused by later calls.
		/// </summary>
		static private System.Text.RegularExpressions.Regex SeparatorRegex;
		#endregion

		#region public static string SeparateWords(string value, string separator)
		/// <summary>
		/// Separate words in a string, e.g. produce "Health Insurance" from "HealthInsurance"
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="separator">The separator.</param>
		/// <returns></returns>
		public static string SeparateWords(string value, string separator)
		{
			if (SeparatorRegex == null)
			{
				// Each match is a position, never the start, where the separator goes: a digit
				// that begins a run of digits, or a capital letter, where a capital after another
				// capital counts only if a lower-case letter follows. So "HTMLGuide" gives "HTML
				// Guide" and "Item2Count" gives "Item 2 Count".
				string regex = @"
					(?<!^) # Not start
					(
						# Digit, not preceded by another digit
						(?<!\d)\d 
						|
						# Upper-case letter, followed by lower-case letter if
						# preceded by another upper-case letter, e.g. 'G' in HTMLGuide
						(?(?<=[A-Z])[A-Z](?=[a-z])|[A-Z])
					)";

				SeparatorRegex = new System.Text.RegularExpressions.Regex(regex, System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);
			}

			// $1 puts the matched character back after the separator, so no character is lost.
			return SeparatorRegex.Replace(value, separator + "$1");
		}
		#endregion

		#region private static System.Data.Entity.Design.PluralizationServices.PluralizationService _pluralizer;
		/// <summary>
		/// English pluralization service, built on first use; the extra mapping makes "human"
		/// become "humans".
		/// </summary>
		private static System.Data.Entity.Design.PluralizationServices.PluralizationService _pluralizer;
		private static System.Data.Entity.Design.PluralizationServices.PluralizationService Pluralizer
		{
			get
			{
				if (_pluralizer == null)
				{
					_pluralizer = System.Data.Entity.Design.PluralizationServices.PluralizationService.CreateService(System.Globalization.CultureInfo.GetCultureInfo("en"));
					((System.Data.Entity.Design.PluralizationServices.ICustomPluralizationMapping)_pluralizer).AddWord("human", "humans");
				}
				return _pluralizer;
			}
		}
		#endregion

		#region private static bool IsCapitalized(string word)
		private static bool IsCapitalized(string word)
		{
			// False for null or empty text; otherwise only the first character is tested.
			return !string.IsNullOrEmpty(word) && Char.IsUpper(word, 0);
		}
		#endregion

		#region public static string CollectionName(string elementName)

		/// <summary>
		/// Pluralizes the last all-letter word and rejoins the words without spaces, e.g. "Item2"
		/// splits into "Item" and "2", so "Item" is pluralized and the result is "Items2". The word
		/// is lower-cased before pluralizing and only its first letter is raised again, so an
		/// all-capital word keeps just its first letter capital. A name with no all-letter word
		/// comes back unchanged.
		/// </summary>
		public static string CollectionName(string elementName)
		{
			string[] words = SeparateWords(elementName, " ").Split(new char[] { ' ' });

			System.Text.RegularExpressions.Regex extractLastWord = new System.Text.RegularExpressions.Regex("^[a-zA-Z]+$");

			// Look for the last |word| in the elementName that is an oridinary word.
			// It should be pluralized to form the collection name
			for (int i = words.Length - 1; i >= 0; i--)
			{
				string word = words[i];
				if (extractLastWord.IsMatch(word))
				{
					bool pluralizeUpper = IsCapitalized(word);
					word = word.ToLower();
					word = Pluralizer.Pluralize(word);
					if (pluralizeUpper && word.Length > 0)
					{
						StringBuilder p = new StringBuilder(word.Length);
						p.Append(Char.ToUpperInvariant(word[0]));
						p.Append(word.Substring(1));
						word = p.ToString();
					}
					words[i] = word;
					break;
				}
			}

			// The result, that will be the name of the collection
			return string.Join("", words);
		}


		public string DisplayName
		{
			// Computed on every read, e.g. a factory named ItemCategory gives "ItemCategories".
			get { return CollectionName(Name); }
		}
		#endregion

		#region private IAtomFieldInfo[] GetFields(System.Data.DataColumnCollection columns)
		/// <summary>
		/// Null columns yield every field; otherwise only fields whose names match a column,
		/// ignoring case, in column order when more than one column is given.
		/// </summary>
		private IAtomFieldInfo[] GetFields(System.Data.DataColumnCollection columns)
		{
			string[] fieldNames = null;
			if (columns != null)
			{
				fieldNames = new string[columns.Count];
				for (int i = 0; i < columns.Count; i++)
				{
					fieldNames[i] = columns[i].ColumnName;
				}
			}
			return AtomInfo.GetFields( _factory, AtomInfo.FieldFlags.All, fieldNames);
		}

		private IAtomFieldInfo[] GetFields()
		{
			return GetFields(null);
		}
		#endregion

		#region IList<IAtom> IInternalAtomCollection.InternalSelect(IAtomFactoryInfo aFactory, IAtom filter)
		IList<IAtom> IInternalAtomCollection.InternalSelect(
			IAtomFactoryInfo aFactory, IAtom filter)
		{
			// Runs the filter in whichever collection the binder returns for aFactory.
			return _binder.BindDirect(aFactory).Select(filter);
		}
		#endregion

		#region IList<IAtom> IInternalAtomCollection.InternalSelect(IAtomFactoryInfo aFactory, IAtom filter, IAtomFieldInfo field)
		IList<IAtom> IInternalAtomCollection.InternalSelect(
			IAtomFactoryInfo aFactory, IAtom filter, IAtomFieldInfo field)
		{
			return _binder.BindDirect(aFactory).Select(filter, field);
		}
		#endregion

		#region IList<IAtom> IInternalAtomCollection.InternalSelectCandidates(IAtom filter, IAtomFieldInfo field)
		IList<IAtom> IInternalAtomCollection.InternalSelectCandidates(
			IAtom filter, IAtomFieldInfo field)
		{
			List<IAtom> result = new List<IAtom>();

			// Concatenates candidates from each collection the binder reports as compatible with
			// field; duplicates across collections are kept.
			foreach (var collection in _binder.BindCompatible(field))
			{
				result.AddRange(collection.SelectCandidates(filter));
			}

			return result;
		}
		#endregion

		#region public IList<IAtom> Select(IAtom filter)
		/// <summary>
		/// Lists each atom with any link field referencing filter, compared by reference; an atom
		/// appears once even if several fields match, and a factory without link fields gives an
		/// empty list.
		/// </summary>
		public IList<IAtom> Select(IAtom filter)
		{
			List<IAtom> list = new List<IAtom>();
			IAtomFieldInfo[] linkableFields = AtomInfo.GetFields(_factory, AtomInfo.FieldFlags.Linkable);
			if (linkableFields.Length > 0)
			{
				foreach (IAtom atom in this)
				{
					foreach (IAtomFieldInfo field in linkableFields)
					{
						if ((IAtom)field.GetValue(atom) == filter)
						{
							list.Add(atom);
							break;
						}
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Results are concatenated, so an atom linking to two of the filters appears twice.
		/// </summary>
		public IList<IAtom> Select(IEnumerable<IAtom> filters)
		{
			List<IAtom> list = new List<IAtom>();
			foreach (IAtom filter in filters)
			{
				list.AddRange(this.Select(filter));
			}
			return list;
		}
		#endregion

		#region public IList<IAtom> SelectCandidates(IAtom filter)
		/// <summary>
		/// Every atom except filter itself, compared by reference.
		/// </summary>
		public IList<IAtom> SelectCandidates(IAtom filter)
		{
			List<IAtom> list = new List<IAtom>();
			foreach (IAtom atom in this)
			{
				if (atom != filter)
				{
					list.Add(atom);
				}
			}

			return list;
		}
		#endregion

		#region public IList<IAtom> Select(IAtom filter, IAtomFieldInfo field)
		/// <summary>
		/// Checks only the given field, which need not be a link field.
		/// </summary>
		public IList<IAtom> Select(IAtom filter, IAtomFieldInfo field)
		{
			List<IAtom> list = new List<IAtom>();
			foreach (IAtom atom in this)
			{
				if ((IAtom)field.GetValue(atom) == filter)
				{
					list.Add(atom);
				}
			}

			return list;
		}

		public IList<IAtom> Select(IEnumerable<IAtom> filters, IAtomFieldInfo field)
		{
			List<IAtom> list = new List<IAtom>();
			foreach (IAtom filter in filters)
			{
				list.AddRange(this.Select(filter, field));
			}
			return list;
		}
		#endregion

		#region public IList<IAtom> Select(IAtom filter, string fieldName)
		/// <summary>
		/// The name is looked up among link fields ignoring case; a name that matches none gives a
		/// null field.
		/// </summary>
		public IList<IAtom> Select(IAtom filter, string fieldName)
		{
			return Select( filter, AtomInfo.GetField(Factory, fieldName, AtomInfo.FieldFlags.Linkable));
		}

		public IList<IAtom> Select(IEnumerable<IAtom> filters, string fieldName)
		{
			return Select(filters, AtomInfo.GetField(Factory, fieldName, AtomInfo.FieldFlags.Linkable));
		}
		#endregion

		#region private static object AtomFieldValueToDataTable(Binder binder, IAtomFieldInfo field, object value)
		/// <summary>
		/// Converts a value of a field of an atom into a valid value for a data table cell.
		/// Basically string are converted from "\r\n" (new line) to "\n" and Linkable fields to URI 
		/// </summary>
		/// <param name="field"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		static private object AtomFieldValueToDataTable(Binder binder, IAtomFieldInfo field, object value, string newLineSeparator)
		{
			// Null stays null so the cell remains empty. For strings, "\r\n" becomes "\n", stray
			// "\r" is dropped, then each "\n" becomes newLineSeparator, e.g. "a\r\nb\rc" with "|"
			// gives "a|bc".
			if (value == null)
			{
				return null;
			}

			// Links become text from AtomLinkInfo.Serialize, which is why GetDataTable types link
			// columns as string.
			if (AtomInfo.IsLinkable(field))
			{
				// Link
				return AtomLinkInfo.Serialize(binder, field, (IAtom)value);
			}

			// Regular field
			if (value.GetType() == typeof(string))
			{
				// CSV sutff
				return ((string)value).Replace("\r\n", "\n").Replace("\r", "").Replace("\n", newLineSeparator);
			}

			// Leave it
			return value;
		}
		#endregion

		#region static private object DataTableToAtomFieldValue(object value)
		/// <summary>
		/// Convert a value read from a table into a valid Atom field value
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		static private object DataTableToAtomFieldValue(object value)
		{
			if (value == null)
			{
				return null;
			}

			// Undoes the export: each "\n" becomes Atom.NewLine and "\r" is removed. LoadDataTable
			// calls this after Convert.ChangeType, so it sees the value already in the field's
			// type.
			if (value.GetType() == typeof(string))
			{
				// CSV sutff
				return ((string)value).Replace('\n', Atom.NewLine).Replace("\r", "");
			}

			// Leave it
			return value;
		}
		#endregion

		#region public void Save(Binder binder)
		public void Save(Binder binder)
		{
			Save(binder, "");
		}
		#endregion

		/// <summary>
		/// No width tracking; Atom.NewLine separates lines.
		/// </summary>
		public System.Data.DataTable GetDataTable(Binder binder)
		{
			return GetDataTable(binder, false, Atom.NewLine);
		}

		public System.Data.DataTable GetDataTable(Binder binder, bool dbExact, char newLineSeparator)
		{
			return GetDataTable(binder, dbExact, newLineSeparator.ToString());
		}

		/// <summary>
		/// One column per factory field, internal ones included, and one row per atom in list
		/// order. Link columns are strings; others take the field's own type. Null field values
		/// leave the cell empty. With dbExact, string columns start at MaxLength 1 and grow to the
		/// longest converted value.
		/// </summary>
		public System.Data.DataTable GetDataTable(Binder binder, bool dbExact, string newLineSeparator)
		{
			IAtomFieldInfo[] fields = GetFields();

			System.Data.DataTable t = new System.Data.DataTable();

			// Columns
			for (int i = 0; i < fields.Length; i++)
			{
				IAtomFieldInfo fld = fields[i];
				System.Data.DataColumn c = new System.Data.DataColumn();
				c.ColumnName = fld.Name;
				if (AtomInfo.IsLinkable(fld))
				{
					c.DataType = typeof(string);
				}
				else
				{
					c.DataType = fld.FieldType;
				}

				if (dbExact && c.DataType == typeof(string))
				{
					c.MaxLength = 1;	// GetDataTable() will recompute for each atom, so we can reuse for other atoms
				}
				t.Columns.Add(c);
			}

			// Each element is cast to Atom, so the list must hold Atom-derived objects.
			foreach (Atom atom in this)
			{
				System.Data.DataRow row = t.NewRow();
				for (int i = 0; i < fields.Length; i++)
				{
					IAtomFieldInfo fld = fields[i];
					object value = fld.GetValue(atom);

					if (value != null)
					{
						if (dbExact)
						{
							// Special case, for database export. Keep column widths updated to longest value needed
							System.Data.DataColumn c = t.Columns[i];
							if (c.DataType == typeof(string))
							{
								string str = (string)AtomFieldValueToDataTable(binder, fld, value, newLineSeparator);
								int len = str.Length;
								// MaxLength is raised before the cell is filled, since a
								// DataColumn rejects a string longer than its MaxLength.
								if (len > c.MaxLength)
								{
									c.MaxLength = len;
								}
								row[fld.Name] = str;
								// Skips the default assignment below, which would convert the
								// value again.
								continue;
							}
						}

						// Default handling
						row[fld.Name] = AtomFieldValueToDataTable(binder, fld, value, newLineSeparator);
					}
				}
				t.Rows.Add(row);
			}

			// Leaves every row unchanged, so the table reports no pending edits.
			t.AcceptChanges();
			return t;
		}

		#region public void Save(Binder binder, string prefix)
		/// <summary>
		/// The table is disposed even when writing throws.
		/// </summary>
		public void Save(Binder binder, string prefix)
		{
			System.Data.DataTable t = GetDataTable(binder);

			try
			{
				System.Data.Csv.SaveTable(t, FileName(prefix));
			}
			finally
			{
				t.Dispose();
			}
		}
		#endregion

		#region private string FileName(string prefix)
		/// <summary>
		/// For a collection named Item: "" gives "Item.csv", "data" gives "data.Item.csv", "data."
		/// gives "data.Item.csv", and a prefix ending in the directory separator puts "Item.csv" in
		/// that folder.
		/// </summary>
		private string FileName(string prefix)
		{
			string filename = prefix;
			if ((filename != "") && !filename.EndsWith("."))
			{
				if (!filename.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
				{
					filename += ".";
				}
			}

			return filename + Name + ".csv";
		}
		#endregion

		#region public void Load()
		public void Load()
		{
			Load("");
		}
		#endregion

		#region public virtual void Loaded()
		/// <summary>
		/// LoadDataTable calls this from a finally block, so it runs after failed and empty loads
		/// too.
		/// </summary>
		public virtual void Loaded()
		{
			_factory.Loaded(this);
		}
		#endregion

		/// <summary>
		/// Rows with a non-empty ID cell go to that position through New, padding gaps; rows
		/// without one are appended. Two rows with one ID share an atom, so the later row
		/// overwrites it. Columns match fields by name; empty cells leave fields as the factory
		/// made them. A null table leaves the collection empty.
		/// </summary>
		public void LoadDataTable(System.Data.DataTable table)
		{
			Clear();

			try
			{
				if (table == null)
				{
					return;
				}

				IAtomFieldInfo[] fields = GetFields(table.Columns);

				System.Data.DataColumn idFld = null;
				int idIndex = table.Columns.IndexOf("ID");
				if (idIndex >= 0)
				{
					idFld = table.Columns[idIndex];
				}

				// Now the fields
				foreach (System.Data.DataRow row in table.Rows)
				{
					int ID = NullID;

					// If |idFld| is null the internal value ID is incremented
					if ((idFld != null) && (!row.IsNull(idFld)))
					{
						object valueID = row[idFld];
						// Going through ToString lets both a text cell "7" and an integer 7 give
						// 7.
						ID = Convert.ToInt32(valueID.ToString());
					}

					IAtom atom = this.New(ID);

					for (int ci = 0; ci < fields.Length; ci++)
					{
						IAtomFieldInfo info = fields[ci];

						int valueIdx = table.Columns.IndexOf(info.Name);
						if (!row.IsNull(valueIdx))
						{
							object value = row[valueIdx];

							// Links resolve only with a binder; without one their cells are
							// ignored and the fields stay unset.
							if (Atomic.AtomInfo.IsLinkable(info))
							{
								// Linkable

								// In case we cannot assign the field, please continue searching

								if (_binder != null)
								{
									AtomLinkInfo linkInfo = AtomLinkInfo.Deserialize(value);
									// A numeric ID wins over a UUID; without a collection name the
									// binder gets only the atom, field and ID.
									if (linkInfo.AtomID != NullID)
									{
										if (linkInfo.CollectionName == null)
										{
											_binder.BindDirect(atom, info, linkInfo.AtomID);
										}
										else
										{
											_binder.BindDirect(atom, info, _binder.BindDirect(linkInfo.CollectionName), linkInfo.AtomID);
										}
									}
									else if (linkInfo.AtomUUID != AtomCollection.NullUUID)
									{
										// A UUID link must name its collection; otherwise
										// NotSupportedException ends the load, though Loaded still
										// runs.
										if (linkInfo.CollectionName == null)
										{
											throw new NotSupportedException();
										}

										_binder.BindDirect(atom, info, _binder.BindDirect(linkInfo.CollectionName), linkInfo.AtomUUID);
									}
								}
							}
							else
							{
								// Not linkable

								// SetValue can throw InvalidCastException
								info.SetValue(atom, DataTableToAtomFieldValue(Convert.ChangeType(value, info.FieldType)));
							}
						}
					}
				}
			}
			finally
			{
				Loaded();
			}
		}

		#region public void Load(string prefix)
		public void Load(string prefix)
		{
			// Clearing first leaves the collection empty if reading the file throws.
			Clear();

			// A null table is handled: LoadDataTable returns early and the dispose below is
			// skipped.
			System.Data.DataTable t = System.Data.Csv.LoadTable(FileName(prefix), CodePage);
			try
			{
				LoadDataTable(t);
			}
			finally
			{
				if (t != null)
				{
					t.Dispose();
				}
			}
		}
		#endregion

		#region internal void Clear()
		/// <summary>
		/// Only empties the list; removed atoms keep their ID and owner, and no links are cleared.
		/// </summary>
		internal void Clear()
		{
			_list.Clear();
		}
		#endregion

		#region public int Count
		public int Count
		{
			get { return _list.Count; }
		}
		#endregion

		#region IEnumerator<IAtom> GetEnumerator
		/// <summary>
		/// Enumerates the live list, so New or Delete inside a foreach makes the next step throw
		/// InvalidOperationException.
		/// </summary>
		public IEnumerator<IAtom> GetEnumerator()
		{
			return _list.GetEnumerator();
		}
		#endregion

		#region IEnumerator System.Collections.IEnumerable.GetEnumerator()
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}
		#endregion
	}
	#endregion
}

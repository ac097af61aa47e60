/*
 * Keeps a database as a storage file whose working folder, Home, holds one file per collection
 * plus properties and schema files. Setting DataFileName opens the storage, and assigning Home
 * loads every collection through the Binder and raises ContentsChanged. Save writes the
 * collections back and records the folder's newest file time. Modified compares that recorded time
 * with the files now in Home. DataFileName must be set before Home or Modified is used.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Schema;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;

namespace Quest.Atomic
{
	public class Database : IDisposable
	{
		/// <summary>
		/// While true, Save writes nothing, and storage that is still writable is closed read-only;
		/// Binder sets it after a binding failure.
		/// </summary>
		public bool ReadOnly;
		
		#region Properties
		protected Binder Binder;
		
		public Binder Collections { get { return Binder; } }
		
		/// <summary>Instantiates an IAtom by IAtomCollection.New if the collection exists, otherwise returns null</summary>
		public IAtom New(IAtomFactoryInfo aFactory)
		{
			IAtomCollection collection = Binder.BindDirect(aFactory);
			return collection != null ? collection.New() : null;
		}

		protected string _home;
		

		private int _codePage = Csv.DefaultCodePage;

		
		public Database() { Binder = new Binder(this); }
		
		
		public static string PropertyValueUndefined = null;

		protected static string SchemaFileName   = "schema.xml";
		protected static string PropertiesFileName = "properties.ini";
		
		public SettingsIOBase Properties
		{
			get
			{
				if (_properties == null)
					_properties = new PropertyIniFile(GetFileName(PropertiesFileName));
				return _properties;
			}
		}
		
		protected IniFile _properties;


		
		/// <summary>Contents are decoded on loading and encoded on storing.</summary>
		//
		public int CodePage
		{
			get { return _codePage; }
			set
			{
				_codePage = value;
				// Each collection currently in the binder gets the new code page for decoding and
				// encoding.
				foreach (AtomCollection collection in this.Binder)
					collection.CodePage = _codePage;
			}
		}


		/// <summary>
		/// Set by the first DataFileName assignment, even a null one; Home throws until then.
		/// </summary>
		private bool _initialized;

		private void EnsureInitialized()
		{
			if (!_initialized)
				throw new Exception("DataFileName was not set");
		}

		private string _dataFileName;
		
		/// <summary>Can be null to perform a Clear</summary>
		public string DataFileName
		{
			get {return _dataFileName;}
			set
			{
				_initialized = true;
				
				// A still-writable storage takes on this database's ReadOnly flag before closing,
				// so a read-only database does not write back.
				if (_storage != null)
				{
					// The write flag is only used to to make sure the file is open in read or read/write mode when we try to write it.
					if (!_storage.ReadOnly)
						_storage.ReadOnly = ReadOnly;
					_storage.Dispose();
					_storage = null;
				}
				
				// After Dispose only the closing above happens; Home becomes null, which skips
				// loading.
				if (disposed)
				{
					_storage = null;
					Home = null;
					return;
				}
				
				// An empty name becomes null, which OpenStorage turns into a NullFile storage.
				_dataFileName = string.IsNullOrEmpty(value) ? null : value;

				// We now open the storage every time those members are set.
				_storage = OpenStorage(_dataFileName, FileMode.OpenOrCreate);
				
				// Assigning Home loads every collection from the storage folder and raises
				// ContentsChanged.
				Home = _storage.Folder + Path.DirectorySeparatorChar;
			}
		}
		
		private ICompressedFile _storage;

		private ICompressedFile OpenStorage(string fileName, FileMode mode)
		{
			return string.IsNullOrEmpty(fileName)
				 ? new NullFile()
				 : new ZipFile(fileName, mode, FileAccess.ReadWrite);
		}

		
		public T Clone<T>() where T : Database, new()
		{
			var res = new T();
			
			if (Modified)
				Save();
			
			// The new instance opens the same data file and loads it once.
			res.DataFileName = DataFileName;

			// The copy's folder is emptied and refilled with this instance's files, which include
			// anything just saved.
			foreach (var fileName in Directory.GetFiles(res.Home))
				File.Delete(fileName);

			foreach (var fileName in Directory.GetFiles(Home))
				File.Copy(fileName, res.GetFileName(Path.GetFileName(fileName)));
			
			// Going through the Home setter reloads the copy from the copied files.
			res.Home = res.Home;
			res.ReadOnly = true;
			
			return res;
		}
		
		public void SetOutputDataFileName(string newDataFileName)
		{
			// Disposing the properties file writes its pending changes into Home before the files
			// are copied.
			if (_properties != null)
			{
				_properties.Dispose();
				_properties = null;
			}
			
			var newStorage = OpenStorage(newDataFileName, FileMode.Create);
			
			// Copy the contents of the temporary folder to the new storage.
			var files = Directory.GetFiles(Home);
			foreach (var file in files)
				File.Copy(file, Path.Combine(newStorage.Folder, Path.GetFileName(file)));
			
			// Close the old storage.
			if (_storage != null)
			{
				_storage.ReadOnly = true; // Cannot write anything to an output file.
				_storage.Dispose();
				_storage = null;
			}
			
			// Refresh storage.
			_storage = newStorage;
			
			_dataFileName = newDataFileName;
			// The field is set directly rather than through Home, so nothing is reloaded or
			// signalled.
			_home = _storage.Folder + Path.DirectorySeparatorChar;			
		}

		protected string Home
		{
			get
			{
				EnsureInitialized();
				return _home;
			}
			set
			{
				_home = value;
				if (_home != null)
				{
					Load();
					HomeContentsChanged();
				}
			}
		}
		
		public bool Modified
		{
			protected get
			{
				// Example: with no files in Home curr is null, so any recorded time reads as
				// modified; equal times read as unmodified.
				var curr = GetHomeAgeUtc();
				var last = LastWriteTimeUtc;
				
				return (curr.HasValue != last.HasValue) || 
				       (     curr.HasValue && 
				        	 curr.GetValueOrDefault() != last.GetValueOrDefault()
				         );
			}
			set
			{
				// Only true has an effect: stamping the current time makes the getter report a
				// change until the next load or save records the folder time again.
				if (value)
				{
					EnsureInitialized();					
					LastWriteTimeUtc = DateTime.Now.ToUniversalTime();
				}
			}
		}

		public DateTime? LastWriteTimeUtc { get; protected set; }

		private DateTime? GetHomeAgeUtc()
		{
			// Null comes back when Home holds no files, because MinValue is then left unchanged.
			var res = DateTime.MinValue;
			foreach (var fileName in Directory.GetFiles(Home))
			{
				var curr = (new FileInfo(fileName)).LastWriteTimeUtc;
				if (curr > res)
					res = curr;
			}
			
			return res == DateTime.MinValue ? (DateTime?) null : res;
		}
		#endregion Properties

		private void HomeContentsChanged()
		{
			{
				LastWriteTimeUtc = GetHomeAgeUtc();

				if (ContentsChanged != null)
					ContentsChanged(this, new EventArgs());
			}
		}



		public EventHandler<EventArgs> ContentsChanged;
		
		
		public string GetFileName(string fileName)
		{ 
			// With a null home this yields the bare file name.
			return _home + fileName;
		}

		protected virtual void Load()
		{
			if (_home != null)
			{
				// References to records in collections not yet loaded are queued and resolved at
				// EndUpdate, once every collection is loaded.
				Binder.BeginUpdate();
				try
				{
					// All collections are emptied first, so that no reference binds to a record
					// left from an earlier load of a collection that comes later.
					foreach (AtomCollection collection in Binder)
						collection.Clear();
					foreach (AtomCollection collection in Binder)
						collection.Load(_home);
				}
				finally
				{
					Binder.EndUpdate();
				}
			}
		}
		
		
		public virtual void Save()
		{
			if (_home != null && !ReadOnly)
			{
				foreach (AtomCollection collection in Binder)
					collection.Save(Binder, _home);
			
				// The properties file is flushed into Home before the folder time is taken.
				if (_properties != null)
				{
					_properties.Dispose();
					_properties = null;
				}
				
				{
					string schemaFileName = GetFileName(SchemaFileName);
					// In this class GetSchema reads this same file, so a missing file is only
					// written when an override supplies the text.
					if (!File.Exists(schemaFileName))
					{
						var schema = GetSchema();
						if (schema != null)
							using (var output = new StreamWriter(schemaFileName, false, Encoding.Unicode))
								output.Write(schema);
					}
					
					// Records the new folder time, so Modified reads false, and notifies
					// listeners.
					HomeContentsChanged();
				}
			}
		}

		public virtual string GetSchema()
		{
			var fileName = GetFileName(SchemaFileName);
			
			if (File.Exists(fileName))
				using (TextReader reader = System.Text.FileStream.CreateReader(fileName))
					return reader.ReadToEnd();
			
			return null;
		}
		
		#region IDisposable Members

		private bool disposed = false;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		private void Dispose(bool disposing)
		{
			// Only an explicit Dispose saves, flushes the properties file and drops event
			// handlers; the finalizer skips these.
			if (disposing && !disposed)
			{
				Save();
				if (_properties != null)
				{
					_properties.Dispose();
					_properties = null;
				}
				
				ContentsChanged = null;
			}
			
			disposed = true;
			
			// Runs on both paths after disposed is set, so the setter only closes storage and
			// clears Home, without loading.
			this.DataFileName = null;
		}

		~Database()
		{
			Dispose(false);
		}
		#endregion
	}
}

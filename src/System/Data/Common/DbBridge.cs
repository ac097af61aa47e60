/*
 * Opens a database connection chosen by the extension of a data source file and pairs it with an
 * Adapter that supplies dialect details: string size limits, column type names, field quoting and
 * a primary key clause. The public CreateTable first sizes the source table's string columns. The
 * protected CreateTable then drops any existing table, issues CREATE TABLE and returns a prepared
 * positional INSERT. The public method fills that INSERT's parameters row by row, either from the
 * DataTable rows or from an IDataReader, and reports progress. The connection belongs to the
 * instance and is released by Dispose.
 */
namespace System.Data.Common
{
	public class DbBridge : IDisposable
	{
		public struct AdapterSettings
		{
			public string NewLine;
		}
		
		protected DbProviderFactory provider;
		protected DbConnection db;
		
		protected Adapter adapter;

		/// <summary>
		/// Every constructor path that returns has set adapter, so this reads the dialect's line
		/// separator, "\r\n" or "\n", as a copy.
		/// </summary>
		public AdapterSettings Configuration
		{
			get {
				AdapterSettings settings;
				settings.NewLine = adapter.newLine;
				return settings;
			}
		}
		
		private void TestConnection(DbProviderFactory aFactory, string connectionString)
		{
			var aDb = aFactory.CreateConnection();
			try {
				aDb.ConnectionString = connectionString;
				aDb.Open();                                       // Make the constructor fail if the connection string is wrong
			} catch {
				aDb.Dispose();
				throw;
			}
			// The fields are assigned only after Open succeeds, so a failed attempt leaves
			// provider and db unset and its connection disposed before the exception leaves the
			// constructor.
			provider = aFactory;
			db = aDb;
		}
		
		public DbBridge(string dataSourceFile)
		{
			// The extension is compared in lower case, so ".MDB" and ".mdb" take the same branch.
			switch (System.IO.Path.GetExtension(dataSourceFile).ToLower()) {
				case ".mdb": {
					var conn = System.Data.OleDb.OleDbFactory.Instance.CreateConnectionStringBuilder();
					conn["Provider"] = "Microsoft.Jet.OLEDB.4.0";
					conn["Data Source"] = dataSourceFile;
					
					TestConnection(System.Data.OleDb.OleDbFactory.Instance, conn.ConnectionString);
					
					adapter = new JetAdapter();
					break;
				}
				case ".xls": {
					var conn = new System.Data.Odbc.OdbcConnectionStringBuilder();
					conn.Driver = "Microsoft Excel Driver (*.xls)";
					conn["DBQ"] = dataSourceFile;
					conn["ReadOnly"] = 0;
					
					TestConnection(System.Data.Odbc.OdbcFactory.Instance, conn.ConnectionString);
					
					adapter = new ExcelAdapter();
					break;
				}
				case ".xlsx": {
					var conn = System.Data.OleDb.OleDbFactory.Instance.CreateConnectionStringBuilder();
					conn["Provider"] = "Microsoft.ACE.OLEDB.12.0";
					conn["Extended Properties"] = "Excel 12.0 Xml;HDR=YES";
					conn["Data Source"] = dataSourceFile;
					
					TestConnection(System.Data.OleDb.OleDbFactory.Instance, conn.ConnectionString);
					
					adapter = new NewExcelAdapter();
					break;
				}
				case ".udl": {
					var conn = new DbConnectionStringBuilder();
					var udl = new System.Configuration.IniFile(dataSourceFile);
					try {
						// The value read is prefixed with "Provider=" and parsed as the whole
						// connection string, so any further settings it carries become connection
						// string keys.
						conn.ConnectionString = "Provider=" + udl.ReadString("oledb\\Provider", null);
					} finally {
						udl.Dispose();
					}
					
					TestConnection(System.Data.OleDb.OleDbFactory.Instance, conn.ConnectionString);
					
					// Detect provider type
					var providerName = ((System.Data.OleDb.OleDbConnection)db).Provider;
					// The cast holds because db came from the OLE DB factory. Prefixes are matched
					// ignoring case, so a provider such as microsoft.jet.oledb.4.0 picks
					// JetAdapter, and anything unmatched gets GenericAdapter.
					if (providerName.StartsWith("Microsoft.Jet", true, System.Globalization.CultureInfo.InvariantCulture)) {
						// MS jet (MS-Access)
						adapter = new JetAdapter();
					} else if (providerName.StartsWith("SQLOLEDB", true, System.Globalization.CultureInfo.InvariantCulture)) {
						// MS SQL (MS-OLE DB Provider for SQL)
						adapter = new MicrosoftSqlAdapter();
					} else {
						// may be some others...
						adapter = new GenericAdapter();
					}
					break;
				}
				case ".dsn": {
					var conn = new System.Data.Odbc.OdbcConnectionStringBuilder();
					var dsn = new System.Configuration.IniFile(dataSourceFile);
					try {
						var section = dsn.ReadSection("ODBC");
						// Every key of the ODBC section is copied into the builder unchanged,
						// including the Driver entry checked below.
						foreach (var key in section.AllKeys) {
							conn[key] = section[key];
						}
					} finally {
						dsn.Dispose();
					}
					
					TestConnection(System.Data.Odbc.OdbcFactory.Instance, conn.ConnectionString);
					
					// Detect driver type
					var driverName = conn.Driver;
					if (driverName.StartsWith("Microsoft Excel Driver", true, System.Globalization.CultureInfo.InvariantCulture)) {
						// MS excel driver
						adapter = new ExcelAdapter();
					} else {
						// may be some others...
						adapter = new GenericAdapter();
					}
					break;
				}
				// Any other extension, including none, fails here before a connection is opened.
				default:
					throw new DataException("Unsupported data source file");
			}
		}

		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the explicit Dispose path closes the connection; the finalizer passes false and
		/// leaves db alone. Setting db to null makes a second Dispose a no-op.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing) {             // release managed resources
				if (db != null) { db.Dispose(); }
				db = null;
			}
		}
		
		~DbBridge()
		{
			Dispose(false);
		}

		
		protected object Execute(string sqlCommand)
		{
			DbCommand cmd = db.CreateCommand();
			try {
				cmd.CommandText = sqlCommand;
				// Only text starting with "select " followed by a space, in any case, is run as a
				// scalar query. A failure there becomes null, which CreateTable uses as a test
				// that a table exists. Other commands run as non-queries, let exceptions through
				// and always return null.
				if (sqlCommand.StartsWith("select ", true, System.Globalization.CultureInfo.InvariantCulture)) {
					try {
						return cmd.ExecuteScalar();
					} catch {
						return null;
					}
				} else {
					cmd.ExecuteNonQuery();
					return null;
				}
			} finally {
				cmd.Dispose();
			}
		}

		public System.Data.DataTable LoadTable(string tableName)
		{
			DbCommand cmd = db.CreateCommand();
			try {
				// The table name is inserted as given, without field quoting.
				cmd.CommandText = string.Format("select * from {0}", tableName);
				
				DbDataReader reader = cmd.ExecuteReader();
				try {
					System.Data.DataTable table = new System.Data.DataTable();
					try {
						table.Load(reader);
						return table;
					} catch {
						table.Dispose();
						throw;
					}
				} finally {
					reader.Dispose();
				}
			} catch {
				// Any failure while reading becomes null; the inner catch has already disposed the
				// partial table. The reader is disposed before the command.
				return null;
			} finally {
				cmd.Dispose();
			}
		}
		
		protected string QuotedFieldName(string fieldName)
		{
			if (adapter.quotedFieldName == null) {
				return fieldName;
			}
			// The adapter pattern wraps the name, so "[{0}]" turns Price into [Price].
			return string.Format(adapter.quotedFieldName, fieldName);
		}
		
		protected DbCommand CreateTable(string tableName, System.Data.DataColumnCollection columns, System.Data.DataColumn[] primaryKey)
		{
			// The table is dropped only if counting its rows succeeds, so a missing table is not
			// dropped.
			if (Execute(string.Format("select count(*) from {0}", tableName)) != null) {
				Execute(string.Format("drop table {0}", tableName));
			}
			
			string insertColumns = "";
			string insertValues = "";
			string createColumns = "";
			string createPrimaryKeys = "";
			
			DbCommand cmdInsert = db.CreateCommand();
			try {
				foreach (System.Data.DataColumn column in columns) {
					// insertColumns is empty only before the first column, so commas go between
					// the items of all three lists and not before the first.
					if (! string.IsNullOrEmpty(insertColumns)) {
						insertColumns += ",";
						insertValues += ",";
						createColumns += ",";
					}
					
					// Key columns are listed in the order of the columns collection, not of
					// primaryKey, and are matched by name.
					if (primaryKey != null) {
						foreach (var pk in primaryKey) {
							if (pk.ColumnName == column.ColumnName) {
								if (! string.IsNullOrEmpty(createPrimaryKeys)) {
									createPrimaryKeys += ",";
								}
								createPrimaryKeys += QuotedFieldName(column.ColumnName);
								break;
							}
						}
					}
					
					insertColumns += QuotedFieldName(column.ColumnName);
					// Placeholders are positional, so parameters are added in the same column
					// order as the names listed in insertColumns.
					insertValues += "?";
					
					DbParameter parameter = provider.CreateParameter();
					// The parameter is named after the column so the public CreateTable can find
					// it by column name.
					parameter.ParameterName = column.ColumnName;
					
					if (column.DataType == typeof(string)) {
						// check the size for a unicode string
						int size = column.MaxLength;
						// With Jet (limit 255, memo allowed), MaxLength 300 becomes a text memo
						// column with parameter size 300 and MaxLength 100 becomes text(100). With
						// ExcelAdapter, memo is not allowed, so 300 is first cut to 255 and
						// becomes text(255).
						if (size > adapter.maxStringLength && ! adapter.memoFieldSupported) {
							size = adapter.maxStringLength;
						}
						
						if (size > adapter.maxStringLength) {
							adapter.SetParameterType(parameter, Adapter.DataType.Memo, size);
							createColumns += string.Format("{0} {1}", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.Memo));
						} else {
							adapter.SetParameterType(parameter, Adapter.DataType.String, size);
							createColumns += string.Format("{0} {1}({2})", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.String), size);
						}
					} else if (column.DataType == typeof(float) || column.DataType == typeof(double) || column.DataType == typeof(decimal) || column.DataType == typeof(long) || column.DataType == typeof(ulong) || column.DataType == typeof(uint)) {
						// Decimals and integers that do not fit in 32 bits are kept as doubles.
						adapter.SetParameterType(parameter, Adapter.DataType.Float);
						// float, double, decimal, long, ulong and uint share the Float mapping.
						createColumns += string.Format("{0} {1}", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.Float));
					} else if (column.DataType == typeof(Guid)) {
						adapter.SetParameterType(parameter, Adapter.DataType.Guid);
						createColumns += string.Format("{0} {1}", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.Guid));
					} else if (column.DataType == typeof(DateTime)) {
						adapter.SetParameterType(parameter, Adapter.DataType.DateTime);
						createColumns += string.Format("{0} {1}", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.DateTime));
					} else if (column.DataType == typeof(bool)) {
						adapter.SetParameterType(parameter, Adapter.DataType.Boolean);
						createColumns += string.Format("{0} {1}", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.Boolean));
					} else {
						adapter.SetParameterType(parameter, Adapter.DataType.Integer);
						createColumns += string.Format("{0} {1}", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.Integer));
					}
					parameter.IsNullable = true;
					cmdInsert.Parameters.Add(parameter);
				}
				
				if (string.IsNullOrEmpty(createPrimaryKeys)) {
					Execute(string.Format("create table {0} ({1})", tableName, createColumns));
				} else {
					// The clause goes after the column list inside the parentheses, which is why
					// Jet's clause starts with a comma. With the base adapter it is empty and no
					// constraint is created.
					Execute(string.Format("create table {0} ({1} {2})", tableName, createColumns, adapter.GetPrimaryKeyClauseForCreateTable(tableName, createPrimaryKeys)));
				}
				
				cmdInsert.CommandText = string.Format("insert into {0}({1}) values ({2})", tableName, insertColumns, insertValues);
				// Prepare runs only after the table exists and the command text is set. If any
				// step fails, the command is disposed and the exception rethrown; on success the
				// caller owns the command and must dispose it.
				cmdInsert.Prepare();
			} catch {
				cmdInsert.Dispose();
				throw;
			}
			return cmdInsert;
		}
		
		private void UpdateTableColumns(System.Data.DataTable table, int minimumSize)
		{
			// size check
			var targets = new System.Collections.Generic.List<System.Data.DataColumn>();
			var sizes = new System.Collections.Generic.List<int>();
			foreach (System.Data.DataColumn column in table.Columns) {
				// A string column with no known length is sized to its longest value in the rows,
				// at least minimumSize, so with 1 an all-null column becomes text(1).
				if (column.DataType == typeof(string) && column.MaxLength <= 0) {
					// The type of this column is string, but unknown size
					targets.Add(column);
					sizes.Add(minimumSize);
				}
			}
			// Returns at once when every string column already has a length, leaving the table
			// unchanged.
			if (targets.Count == 0) { return; }

			foreach (System.Data.DataRow row in table.Rows) {
				for (int i = 0; i < targets.Count; i++) {
					var column = targets[i];
					// Lengths are measured on the ToString text, so values "ab" and "abcd" give
					// MaxLength 4 when minimumSize is 1.
					if (! row.IsNull(column)) {
						string value = row[column].ToString();
						int length = value.Length;
						if (length > sizes[i]) {
							sizes[i] = length;
						}
					}
				}
			}
			// The sizes are written back to the caller's DataTable columns, so they remain after
			// the copy.
			for (int i = 0; i < targets.Count; i++) {
				targets[i].MaxLength = sizes[i];
			}
		}
		
		public void CreateTable(string tableName, System.Data.DataTable sourceTable)
		{
			CreateTable(tableName, sourceTable, null, null);
		}
		
		public void CreateTable(string tableName, System.Data.DataTable sourceTable, System.Data.IDataReader rowReader, System.Threading.IProgress observer)
		{
			bool existObserver = (observer != null);
			bool useDataReader = (rowReader != null);
			// A total is known only for DataTable rows, so Open is called only then, while Step
			// and Close are called whenever an observer is given.
			if (existObserver && (! useDataReader)) {
				observer.Open(0, (ulong)sourceTable.Rows.Count);
			}
			
			try {
				// This must run before the column types are generated, so that string sizes are
				// known. The rows of a reader are not known yet, so its strings take the largest size.
				UpdateTableColumns(sourceTable, useDataReader ? int.MaxValue : 1);
				
				DbCommand cmdInsert = CreateTable(tableName, sourceTable.Columns, sourceTable.PrimaryKey);
				try {
					ulong rowIndex = 0;
					if (useDataReader) {
						while (rowReader.Read()) {
							// Reader field i is matched by position to column i of sourceTable,
							// and its parameter is then looked up by that column's name.
							for (int i = 0; i < sourceTable.Columns.Count; i++) {
								var parameter = cmdInsert.Parameters[sourceTable.Columns[i].ColumnName];
								if (rowReader.IsDBNull(i)) {
									parameter.Value = DBNull.Value;
								} else {
									string value = rowReader.GetValue(i).ToString();// In this case, it is assumed that the type of the data in the same field does not change
									if (parameter.DbType == System.Data.DbType.String) {
										int length = value.Length;
										// An over-long string is cut to Size - 3 characters plus
										// "...", giving exactly Size; for Size 10, a 12-character
										// value keeps its first 7 characters.
										if (length > parameter.Size) {// size over
											value = value.Substring(0, parameter.Size - 3) + "...";
										}
									}
									// Every non-null value is passed as its ToString text, while
									// the parameter keeps the DbType chosen when the table was
									// created.
									parameter.Value = value;
								}
							}
							cmdInsert.ExecuteNonQuery();
							if (existObserver) {
								// Step receives the zero-based index of the row just inserted;
								// rowIndex advances only when an observer exists.
								observer.Step(rowIndex);
								rowIndex++;
							}
						}
					} else {
						foreach (System.Data.DataRow row in sourceTable.Rows) {
							foreach (System.Data.DataColumn column in sourceTable.Columns) {
								var parameter = cmdInsert.Parameters[column.ColumnName];
								if (row.IsNull(column)) {
									parameter.Value = DBNull.Value;
								} else {
									string value = row[column].ToString();
									if (parameter.DbType == System.Data.DbType.String) {
										// string type
										int length = value.Length;
										if (length > parameter.Size) {// size over
											value = value.Substring(0, parameter.Size - 3) + "...";
										}
									}
									parameter.Value = value;
								}
							}
							cmdInsert.ExecuteNonQuery();
							if (existObserver) {
								observer.Step(rowIndex);
								rowIndex++;
							}
						}
					}
				} finally {
					// The insert command is disposed before the observer is closed, and both
					// happen even when an insert throws.
					cmdInsert.Dispose();
				}
			} finally {
				if (existObserver) {
					observer.Close();
				}
			}
		}
		
		
		/// <summary>
		/// Each dialect's constructor sets the four fields: newLine for Configuration,
		/// maxStringLength and memoFieldSupported for string sizing in CreateTable, and
		/// quotedFieldName as a format pattern with {0}, or null for no quoting.
		/// </summary>
		protected abstract class Adapter
		{
			public enum DataType
			{
				Integer,
				Memo,
				String,
				Float,
				Guid,
				DateTime,
				Boolean
			}

			public string newLine;
			public int maxStringLength;
			public bool memoFieldSupported;
			public string quotedFieldName;
			
			/// <summary>
			/// Memo and String map alike here; a size is set only when given, and CreateTable
			/// passes one only for these two types.
			/// </summary>
			public virtual void SetParameterType(DbParameter parameter, DataType type, int? size = null)
			{
				switch (type) {
					case DataType.Integer:
						parameter.DbType = System.Data.DbType.Int32;
						break;
					case DataType.Memo:
						parameter.DbType = System.Data.DbType.String;
						if (size != null) {
							parameter.Size = (int)size;
						}
						break;
					case DataType.String:
						parameter.DbType = System.Data.DbType.String;
						if (size != null) {
							parameter.Size = (int)size;
						}
						break;
					case DataType.Float:
						parameter.DbType = System.Data.DbType.Double;
						break;
					case DataType.Guid:
						// A Guid is sent as a 36-character string to match the text(36) column
						// declared below.
						parameter.DbType = System.Data.DbType.String;
						parameter.Size = 36;
						break;
					case DataType.DateTime:
						parameter.DbType = System.Data.DbType.DateTime;
						break;
					case DataType.Boolean:
						parameter.DbType = System.Data.DbType.Boolean;
						break;
					default:
						throw new NotSupportedException();
				}
			}
			public virtual string GetDataType(DataType type)
			{
				switch (type) {
					case DataType.Integer:
						return "integer";
					case DataType.Memo:
						return "text";
					// CreateTable appends "(size)" to the String type name but not to Memo, so Jet
					// reads text(100) against a plain text column.
					case DataType.String:
						return "text";
					case DataType.Float:
						return "double";
					case DataType.Guid:
						return "text(36)";
					case DataType.DateTime:
						return "datetime";
					case DataType.Boolean:
						return "bit";
					default:
						throw new NotSupportedException();
				}
			}
			/// <summary>
			/// The base returns an empty clause, so only adapters that override it add a key
			/// constraint.
			/// </summary>
			public virtual string GetPrimaryKeyClauseForCreateTable(string tableName, string primaryKeyColumns)
			{
				return "";
			}
		}
		// generic
		private class GenericAdapter : Adapter
		{
			/// <summary>
			/// With maxStringLength at int.MaxValue, strings never switch to Memo, and a null
			/// pattern leaves field names unquoted.
			/// </summary>
			public GenericAdapter()
			{
				newLine = "\r\n";
				maxStringLength = int.MaxValue;
				memoFieldSupported = true;
				quotedFieldName = null;
			}
		}
		
		// Jet
		private class JetAdapter : Adapter
		{
			public JetAdapter()
			{
				newLine = "\r\n";
				maxStringLength = 255;
				memoFieldSupported = true;
				quotedFieldName = "[{0}]";
			}
			/// <summary>
			/// For table T and key [a], this yields ",constraint pk_T primary key([a])".
			/// </summary>
			public override string GetPrimaryKeyClauseForCreateTable(string tableName, string primaryKeyColumns)
			{
				return string.Format(",constraint pk_{0} primary key({1})", tableName, primaryKeyColumns);
			}
		}
		
		// Microsoft SQL
		private class MicrosoftSqlAdapter : Adapter
		{
			public MicrosoftSqlAdapter()
			{
				newLine = "\r\n";
				maxStringLength = int.MaxValue;
				memoFieldSupported = true;
				quotedFieldName = "[{0}]";
			}
			
			/// <summary>
			/// Only Guid changes, to a native Guid parameter matching the uniqueidentifier column;
			/// every other type falls back to the base mapping.
			/// </summary>
			public override void SetParameterType(DbParameter parameter, DataType type, int? size = null)
			{
				switch (type) {
					case DataType.Guid:
						parameter.DbType = System.Data.DbType.Guid;
						break;
					default:
						base.SetParameterType(parameter, type, size);
						break;
				}
			}
			
			public override string GetDataType(DataType type)
			{
				switch (type) {
					case DataType.Memo:
						return "ntext";
					case DataType.String:
						return "nvarchar";
					case DataType.Guid:
						return "uniqueidentifier";
					case DataType.Float:
						return "float";
					default:
						return base.GetDataType(type);
				}
			}
			/// <summary>
			/// Returns the base's empty clause, so SQL tables get no key constraint here.
			/// </summary>
			public override string GetPrimaryKeyClauseForCreateTable(string tableName, string primaryKeyColumns)
			{
				return base.GetPrimaryKeyClauseForCreateTable(tableName, primaryKeyColumns);
			}
		}
		
		// Excel Driver
		private class ExcelAdapter : Adapter
		{
			/// <summary>
			/// Memo is off, so every string column is capped at text(255) and longer values are cut
			/// with "..." on insert.
			/// </summary>
			public ExcelAdapter()
			{
				newLine = "\n";
				maxStringLength = 255;
				memoFieldSupported = false;
				quotedFieldName = "[{0}]";
			}
		}
		
		// Excel XML Driver
		private class NewExcelAdapter : Adapter
		{
			/// <summary>
			/// Memo is on, so a string column longer than 255 becomes a text memo column.
			/// </summary>
			public NewExcelAdapter()
			{
				newLine = "\n";
				maxStringLength = 255;
				memoFieldSupported = true;
				quotedFieldName = "[{0}]";
			}
		}
	}
}

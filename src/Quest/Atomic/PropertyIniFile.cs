/*
 * An IniFile for database properties in which writing Database.PropertyValueUndefined removes the
 * key.
 */
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Soap;
using System.Configuration;

namespace Quest.Atomic
{
	internal class PropertyIniFile : IniFile
	{
		public PropertyIniFile(string fileName) : base(fileName) {}

		public override void WriteString(string key, string value)
		{
			// PropertyValueUndefined is null here, so writing null deletes the key instead of
			// storing a value.
			if (value == Database.PropertyValueUndefined)
				Delete(key);
			else
				base.WriteString(key, value);
		}
	}
}

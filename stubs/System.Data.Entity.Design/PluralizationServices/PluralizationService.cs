// Stands in for PluralizationService of System.Data.Entity.Design.dll (.NET Framework), which Mono
// does not ship. The English rules come from the Pluralize.NET package; words added through
// ICustomPluralizationMapping.AddWord are looked up first.
using System.Collections.Generic;
using System.Globalization;

namespace System.Data.Entity.Design.PluralizationServices
{
	public abstract class PluralizationService
	{
		public static PluralizationService CreateService(CultureInfo culture)
		{
			return new EnglishPluralizationService();
		}

		public abstract string Pluralize(string word);
	}

	internal class EnglishPluralizationService : PluralizationService, ICustomPluralizationMapping
	{
		private Dictionary<string, string> _userDictionary = new Dictionary<string, string>();
		private global::Pluralize.NET.Pluralizer _rules = new global::Pluralize.NET.Pluralizer();

		public void AddWord(string singular, string plural)
		{
			_userDictionary.Add(singular, plural);
		}

		public override string Pluralize(string word)
		{
			string plural;
			if (_userDictionary.TryGetValue(word, out plural))
				return plural;
			return _rules.Pluralize(word);
		}
	}
}

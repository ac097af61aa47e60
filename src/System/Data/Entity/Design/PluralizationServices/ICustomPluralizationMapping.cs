namespace System.Data.Entity.Design.PluralizationServices
{
	/// <summary>
	/// This interface should be implemented by Custom PluralizationMapping classes.That
	/// just provides the functionlity of adding the Custom pluralization map for words
	/// </summary>
	public interface ICustomPluralizationMapping
	{
		/// <summary>
		/// Add a new word pair to custom Map. This will be used to do Pluralization or
		/// Singularization on later calls.
		/// </summary>
		/// <param name="singular">singular word of the pair.</param>
		/// <param name="plural">plural word of the pair.</param>
		void AddWord(string singular, string plural);

	}//interface : ICustomPluralizationMapping

}//namespace : System.Data.Entity.Design.PluralizationServices

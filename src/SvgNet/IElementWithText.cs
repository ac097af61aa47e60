namespace SvgNet
{
	/// <summary>
	/// Interface to implement for class using text in SVG document.
	/// </summary>
	public interface IElementWithText
	{
		#region Properties
		/// <summary>
		/// Gets or sets the text included in the element
		/// </summary>
		string Text
		{
			get;
			set;
		}

		#endregion Properties
	}
}

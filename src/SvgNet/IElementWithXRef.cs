using SvgNet.SvgTypes;

namespace SvgNet
{
	/// <summary>
	/// Interface implemented by objects using XLink cross reference
	/// </summary>
	public interface IElementWithXRef
	{
		#region Properties
		/// <summary>
		/// Gets or sets XLink cross reference to this object.
		/// </summary>
		SvgXRef XRef 
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the HREF atribute of the refering element
		/// </summary>
		string Href
		{
			get;
			set;
		}
		#endregion Properties
	}
}

// Stands in for SvgNet.SvgTypes.SvgXRef of the SvgNet library (an XLink cross reference); only
// its type is named, by src/SvgNet/IElementWithXRef.cs.
namespace SvgNet.SvgTypes
{
	public class SvgXRef
	{
	}
}

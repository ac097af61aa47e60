/*
 * A metadata value that exposes its descriptor and its value as an object or as a string.
 */
namespace Structure.Graph2D.IO
{
	public interface IMetadataItem
	{
		MetadataItemDescriptor Descriptor { get; }

		object AsObject();

		string AsString();
	}
}

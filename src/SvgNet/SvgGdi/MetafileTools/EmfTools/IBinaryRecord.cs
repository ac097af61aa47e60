/*
 * A record that fills itself by reading from a BinaryReader.
 */
using System.IO;

namespace SvgNet.SvgGdi.MetafileTools.EmfTools
{
	public interface IBinaryRecord
	{
		void Read(BinaryReader reader);
	}
}

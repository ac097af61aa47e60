/*
 * A graph node that carries an atom. Its ID is the atom's URI, or an empty string when there is no
 * atom. A filter matches on the base node's test or on any editable field's value converted to
 * text.
 */
using Quest.Graph2D;
using System;

namespace Quest.Atomic.Graph2D
{
	public class Node : Quest.Graph2D.Node
	{
		public IAtom Data;

		public override string ID
		{
			get
			{
				if (Data == null)
					return "";
				else
					return AtomLinkInfo.AtomUri(Data);
			}
		}

		public override bool Contains(string filterExpression)
		{
			if (base.Contains(filterExpression))
				return true;
			foreach (IAtomFieldInfo info in AtomInfo.GetFields(Data, AtomInfo.FieldFlags.Editable))
				if (Quest.Graph2D.Node.Contains(Convert.ToString(info.GetValue(Data)), filterExpression))
					return true;
			return false;
		}
		
	}
}

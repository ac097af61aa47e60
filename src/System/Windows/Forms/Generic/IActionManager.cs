/*
 * A typed action manager whose action type must be IComparable and IConvertible, which any enum
 * satisfies.
 */
using System;

namespace System.Windows.Forms.Generic
{
	public interface IActionManager<MenuAction> : IGenericActionManager where
		MenuAction : IComparable, IConvertible
	{
		void PerformAction(MenuAction action);
	}
}

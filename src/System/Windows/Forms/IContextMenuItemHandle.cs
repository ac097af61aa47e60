/*
 * A menu item handle that can also show itself at a given point over a control.
 */
using System.Drawing;
using System.Windows.Forms.Generic;

namespace System.Windows.Forms
{
	interface IContextMenuItemHandle : IMenuItemHandle
	{
		#region Methods

		void Show(Control control, Point position);

		#endregion Methods
	}
}

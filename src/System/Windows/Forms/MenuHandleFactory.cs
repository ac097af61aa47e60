/*
 * Turns any supported menu or tool strip object into an IMenuItemHandle wrapper. It also offers a
 * comparer that treats handles around the same object as equal.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Handles;

namespace System.Windows.Forms {
  /// <summary>
  /// Helper class for creating handles
  /// </summary>
  public static class MenuHandleFactory {
    /// <summary>
    /// Wrap a menu or tool strip item in a handle
    /// </summary>
    /// <param name="item">Item to wrap</param>
    public static IMenuItemHandle GetHandle(object item) {
      if (item == null)
        return NullHandle.Default;

      // The order of these tests matters. Existing handles pass through unchanged, and the
      // remaining tests run from derived to base types: MenuItem derives from Menu, and the
      // ToolStrip item types derive from ToolStripItem. Moving a base type up would wrap items in
      // the more general handle.
      if (item is IMenuItemHandle)
        return item as IMenuItemHandle;

      else if (item is MenuItem)
        return new MenuItemHandle(item as MenuItem);

      else if (item is Menu)
        return new MenuHandle(item as Menu);

      else if (item is ToolStripMenuItem)
        return new ToolStripMenuItemHandle(item as ToolStripMenuItem);

      else if (item is ToolStripSeparator)
        return new ToolStripSeparatorHandle(item as ToolStripSeparator);

      else if (item is ToolStripButton)
        return new ToolStripButtonHandle(item as ToolStripButton);

      else if (item is ToolStripItem)
        return new ToolStripItemHandle(item as ToolStripItem);

      else if (item is ToolStrip)
        return new ToolStripHandle(item as ToolStrip);

      throw new NotImplementedException();
    }

    public static System.Collections.IEqualityComparer EqualityComparer = new Handles.GenericEqualityComparer();
  }
}

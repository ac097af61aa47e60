using System.Collections.Generic;
using System.Windows.Forms;

namespace System.Windows.Forms.Handles {
  /// <summary>
  /// Wraps a whole tool strip: a tool bar, a menu strip or a context menu strip; only a drop-down
  /// such as a ContextMenuStrip can be shown.
  /// </summary>
  class ToolStripHandle : Base<ToolStrip>, IContextMenuItemHandle {
    public ToolStripHandle(ToolStrip handle) : base(handle) { }

    protected override IEnumerator<IMenuItemHandle> GetItemEnumerator() {
      foreach (var item in TypedHandle.Items)
        yield return MenuHandleFactory.GetHandle(item);
    }

    public override void AddItem(IMenuItemHandle item) {
      TypedHandle.Items.Add((ToolStripItem)item.Handle);
    }

    public override void InsertItem(int index, IMenuItemHandle item) {
      TypedHandle.Items.Insert(index, (ToolStripItem)item.Handle);
    }

    void IContextMenuItemHandle.Show(Control control, System.Drawing.Point position) {
      var menu = TypedHandle as ToolStripDropDown;
      if (menu == null)
        throw new NotSupportedException();

      menu.Show(control, position);
    }
  }
}

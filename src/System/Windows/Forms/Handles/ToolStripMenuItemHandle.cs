/*
 * Adapts a ToolStripMenuItem to the handle interface. Most properties forward directly, children
 * come from DropDownItems, and both the parent and validity are found through
 * ToolStripItemHandle.GetToolStripParent.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace System.Windows.Forms.Handles {
  class ToolStripMenuItemHandle : Base<ToolStripMenuItem> {
    public ToolStripMenuItemHandle(ToolStripMenuItem handle) : base(handle) {
    }

    public override string Text {
      get { return TypedHandle.Text; }
      set { TypedHandle.Text = value; }
    }

    public override bool IsValid {
      get { return ToolStripItemHandle.GetToolStripParent(TypedHandle) != null; }
    }

    public override bool Checked {
      get { return TypedHandle.Checked; }
      set { TypedHandle.Checked = value; }
    }

    public override bool Enabled {
      get { return TypedHandle.Enabled; }
      set { TypedHandle.Enabled = value; }
    }

    public override bool Visible {
      get { return TypedHandle.Visible; }
      set { TypedHandle.Visible = value; }
    }

    public override bool DefaultItem {
      // Tool strip items have no default flag, so a bold font is read as marking the default item.
      get { return TypedHandle.Font.Bold; }
    }

    public override object Tag {
      get { return TypedHandle.Tag; }
      set { TypedHandle.Tag = value; }
    }

    public override string ShortcutKeyDisplayString {
      get { return TypedHandle.ShortcutKeyDisplayString; }
      set { TypedHandle.ShortcutKeyDisplayString = value; }
    }

    /// <summary>
    /// The item is enabled before the click runs and stays enabled afterwards.
    /// </summary>
    public override void PerformClick() {
      TypedHandle.Enabled = true;
      TypedHandle.PerformClick();
    }

    protected override IEnumerator<IMenuItemHandle> GetItemEnumerator() {
      foreach (var item in TypedHandle.DropDownItems)
        yield return MenuHandleFactory.GetHandle(item);
    }

    public override void ClearItems() {
      TypedHandle.DropDownItems.Clear();
    }

    public override IMenuItemHandle CloneMenu() {
      return MenuHandleFactory.GetHandle(EventHandlerSupport.Extensions.Clone(TypedHandle));
    }

    public override IMenuItemHandle Parent {
      get { return MenuHandleFactory.GetHandle(ToolStripItemHandle.GetToolStripParent(TypedHandle)); }
    }

    /// <summary>
    /// Walks the parent's items and counts until one wraps this same object by reference. For
    /// example, an item that is the third child gets an index of 2.
    /// </summary>
    public override int? ItemIndex {
      get {
        var parent = Parent;
        if (parent == null)
          return null;

        int index = 0;
        foreach (var item in parent.Items) {
          if (item.Handle == Handle)
            return index;
          else
            index++;
        }

        // Reached when the item is not found among its parent's items.
        throw new Exception("Assertion failed");
      }
    }

    public override int? MergeOrder {
      // MergeIndex fills the MergeOrder role, so Base.FindMergePosition sorts tool strip items by
      // it.
      get { return TypedHandle.MergeIndex; }
    }

    public override void AddItem(IMenuItemHandle item) {
      TypedHandle.DropDownItems.Add((ToolStripItem)item.Handle);
    }

    public override void InsertItem(int index, IMenuItemHandle item) {
      TypedHandle.DropDownItems.Insert(index, (ToolStripItem)item.Handle);
    }

    public override void RemoveItem(IMenuItemHandle item) {
      TypedHandle.DropDownItems.Remove((ToolStripItem)item.Handle);
    }
  }
}

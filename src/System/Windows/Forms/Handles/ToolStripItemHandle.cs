using System.Collections.Generic;
using System.Windows.Forms;

namespace System.Windows.Forms.Handles {
  /// <summary>
  /// Handle for any tool strip item without a more specific handle
  /// </summary>
  class ToolStripItemHandle : Base<ToolStripItem> {
    public ToolStripItemHandle(ToolStripItem handle) : base(handle) {
    }

    /// <summary>
    /// The owning item of a drop-down item, else the tool strip holding the item
    /// </summary>
    public static object GetToolStripParent(ToolStripItem item) {
      return (object)item.OwnerItem ?? item.Owner;
    }

    public override string Text {
      get { return TypedHandle.Text; }
      set { TypedHandle.Text = value; }
    }

    public override bool IsValid {
      get { return GetToolStripParent(TypedHandle) != null; }
    }

    public override bool Checked {
      // A plain item has no check state; ActionManager sets it on every item it maps.
      set { }
    }

    public override bool Enabled {
      get { return TypedHandle.Enabled; }
      set { TypedHandle.Enabled = value; }
    }

    public override bool Visible {
      get { return TypedHandle.Visible; }
      set { TypedHandle.Visible = value; }
    }

    public override object Tag {
      get { return TypedHandle.Tag; }
      set { TypedHandle.Tag = value; }
    }

    public override void PerformClick() {
      // Enabled first so PerformClick does not skip a disabled item.
      TypedHandle.Enabled = true;
      TypedHandle.PerformClick();
    }

    protected override IEnumerator<IMenuItemHandle> GetItemEnumerator() {
      // No child items.
      return null;
    }

    public override IMenuItemHandle Parent {
      get { return MenuHandleFactory.GetHandle(GetToolStripParent(TypedHandle)); }
    }
  }
}

/*
 * Maps the handle interface onto a single MenuItem, forwarding text, check, enabled, visible and
 * tag straight to it. Children, the parent and clones are wrapped by the factory, so callers
 * always get handles rather than raw items.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace System.Windows.Forms.Handles {
  /// <summary>
  /// Handle builder for menu items
  /// </summary>
  class MenuItemHandle : Base<MenuItem> {
    /// <summary>
    /// Wrap a menu item
    /// </summary>
    /// <param name="handle">Menu item</param>
    public MenuItemHandle(MenuItem handle) : base(handle) {
    }

    public override string Text {
      get { return TypedHandle.Text; }
      set { TypedHandle.Text = value; }
    }

    /// <summary>
    /// An item counts as valid only while it sits in some menu, that is, while it has a parent.
    /// </summary>
    public override bool IsValid {
      get { return TypedHandle.Parent != null; }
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
      get { return TypedHandle.DefaultItem; }
    }

    public override object Tag {
      get { return TypedHandle.Tag; }
      set { TypedHandle.Tag = value; }
    }

    /// <summary>
    /// The item is enabled before the click runs and stays enabled afterwards.
    /// </summary>
    public override void PerformClick() {
      TypedHandle.Enabled = true;
      TypedHandle.PerformClick();
    }

    protected override IEnumerator<IMenuItemHandle> GetItemEnumerator() {
      foreach (MenuItem item in TypedHandle.MenuItems)
        yield return MenuHandleFactory.GetHandle(item);
    }

    public override void ClearItems() {
      TypedHandle.MenuItems.Clear();
    }

    public override IMenuItemHandle CloneMenu() {
      // The copy is a new item that is not in any menu, so its handle reports IsValid as false
      // until it is added somewhere.
      return MenuHandleFactory.GetHandle(TypedHandle.CloneMenu());
    }

    public override IMenuItemHandle Parent {
      // When there is no parent, the factory returns NullHandle.Default rather than null.
      get { return MenuHandleFactory.GetHandle(TypedHandle.Parent); }
    }

    public override int? ItemIndex {
      get { return TypedHandle.Index; }
    }

    public override int? MergeOrder {
      // This value is what Base.FindMergePosition compares, and it places a new item after every
      // sibling with an equal or lower merge order.
      get { return TypedHandle.MergeOrder; }
    }

    public override void AddItem(IMenuItemHandle item) {
      TypedHandle.MenuItems.Add((MenuItem)item.Handle);
    }

    public override void InsertItem(int index, IMenuItemHandle item) {
      TypedHandle.MenuItems.Add(index, (MenuItem)item.Handle);
    }

    public override void RemoveItem(IMenuItemHandle item) {
      TypedHandle.MenuItems.Remove((MenuItem)item.Handle);
    }
  }
}

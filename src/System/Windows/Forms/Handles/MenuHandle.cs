/*
 * Wraps a classic Menu so its child items can be listed, added, inserted, removed and cleared
 * through the handle interface. Each child is wrapped again by the factory as it is enumerated.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace System.Windows.Forms.Handles {
  class MenuHandle : Base<Menu>, IContextMenuItemHandle {
    public MenuHandle(Menu handle) : base(handle) { }

    protected override IEnumerator<IMenuItemHandle> GetItemEnumerator() {
      foreach (var item in TypedHandle.MenuItems)
        yield return MenuHandleFactory.GetHandle(item);
    }

    public override void ClearItems() {
      TypedHandle.MenuItems.Clear();
    }

    public override void AddItem(IMenuItemHandle item) {
      TypedHandle.MenuItems.Add((MenuItem)item.Handle);
    }

    public override void InsertItem(int index, IMenuItemHandle item) {
      // MenuItems.Add with an index inserts at that position rather than appending.
      TypedHandle.MenuItems.Add(index, (MenuItem)item.Handle);
    }

    public override void RemoveItem(IMenuItemHandle item) {
      TypedHandle.MenuItems.Remove((MenuItem)item.Handle);
    }

    /// <summary>
    /// Only a ContextMenu can be shown, so any other Menu throws NotSupportedException here.
    /// </summary>
    void IContextMenuItemHandle.Show(Control control, System.Drawing.Point position) {
      var menu = TypedHandle as ContextMenu;
      if (menu == null)
        throw new NotSupportedException();

      menu.Show(control, position);
    }
  }
  }

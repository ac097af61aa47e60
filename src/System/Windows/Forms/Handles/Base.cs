using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace System.Windows.Forms.Handles {
  /// <summary>
  /// Default handle support
  /// </summary>
  /// <typeparam name="T">Wrapped item type</typeparam>
  abstract class Base<T> : IMenuItemHandle, IDisposable, IEnumerable<IMenuItemHandle> where T : class {
    /// <summary>
    /// Handle
    /// </summary>
    protected T TypedHandle;

    /// <summary>
    /// Default constructor
    /// </summary>
    /// <param name="handle">Wrapped item</param>
    protected Base(T handle) {
      TypedHandle = handle;
    }

    /// <summary>
    /// Untyped handle
    /// </summary>
    public object Handle {
      get { return TypedHandle; }
    }

    /// <summary>
    /// Item text
    /// </summary>
    public virtual string Text {
      get { return null; }
      // The base is read-only; setters throw unless a subclass supports them.
      set { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Is handle valid
    /// </summary>
    public virtual bool IsValid {
      get { return false; }
    }

    /// <summary>
    /// Item is checked
    /// </summary>
    public virtual bool Checked {
      get { return false; }
      set { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Item is enabled
    /// </summary>
    public virtual bool Enabled {
      get { return false; }
      set { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Item is visible
    /// </summary>
    public virtual bool Visible {
      get { return false; }
      set { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Item is default
    /// </summary>
    public virtual bool DefaultItem {
      get { return false; }
    }

    /// <summary>
    /// Generic tag
    /// </summary>
    public virtual object Tag {
      get { return null; }
      set { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Item keyboard text
    /// </summary>
    public virtual string ShortcutKeyDisplayString {
      get { return null; }
      // Writing the shortcut text is silently ignored where not supported, unlike the other
      // setters.
      set { }
    }

    /// <summary>
    /// Some handles are always visible
    /// </summary>
    public virtual bool IsAlwaysVisible {
      get { return false; }
    }

    /// <summary>
    /// Some handles need a standard string
    /// </summary>
    public virtual void SetDefaultText(string text) {
    }

    /// <summary>
    /// Perform menu click
    /// </summary>
    public virtual void PerformClick() {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Get menu items
    /// </summary>
    protected virtual IEnumerator<IMenuItemHandle> GetItemEnumerator() {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Get menu as collection
    /// </summary>
    public IEnumerable<IMenuItemHandle> Items {
      get { return this; }
    }

    /// <summary>
    /// Clear menu
    /// </summary>
    public virtual void ClearItems() {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Query current menu
    /// </summary>
    public IEnumerator<IMenuItemHandle> GetEnumerator() {
      // A null enumerator from a subclass is replaced by an empty one, so foreach over Items is
      // safe for NullHandle.
      return GetItemEnumerator() ?? EmptyItems.GetEnumerator();
    }

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return GetItemEnumerator() ?? EmptyItems.GetEnumerator();
    }

    #endregion

    /// <summary>
    /// Clone item
    /// </summary>
    public virtual IMenuItemHandle CloneMenu() {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Parent item
    /// </summary>
    public virtual IMenuItemHandle Parent {
      get { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Index of item in menu
    /// </summary>
    public virtual int? ItemIndex {
      get { return null; }
    }

    /// <summary>
    /// Merge order of the item
    /// </summary>
    public virtual int? MergeOrder {
      get { return null; }
    }

    /// <summary>
    /// Add another item
    /// </summary>
    /// <param name="item">Item to add</param>
    public virtual void AddItem(IMenuItemHandle item) {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Insert item in menu
    /// </summary>
    /// <param name="index">Position to insert at</param>
    /// <param name="item">Item to insert</param>
    public virtual void InsertItem(int index, IMenuItemHandle item) {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Remove item from menu
    /// </summary>
    /// <param name="item">Item to remove</param>
    public virtual void RemoveItem(IMenuItemHandle item) {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Binary search for the insert position by merge order
    /// </summary>
    /// <param name="items">Items sorted by merge order</param>
    /// <param name="mergeOrder">Merge order to place</param>
    private static int FindMergePosition(IList<IMenuItemHandle> items, int mergeOrder) {
      int first = 0;
      int end = items.Count;

      while (first < end) {
        int middle = (first + end) / 2;
        // Items without a merge order count as 0; equal orders go after existing ones, so
        // insertion order is kept, for example orders 1,2,2,5 with 2 give position 3.
        if (items[middle].MergeOrder.GetValueOrDefault(0) <= mergeOrder) {
          first = middle + 1;
        } else {
          end = middle;
        }
      }

      return first;
    }

    /// <summary>
    /// Resolve the proper merge position
    /// </summary>
    /// <param name="mergeOrder">Merge order to place</param>
    public int FindMergePosition(int? mergeOrder) {
      // Items must already be sorted by merge order for the search to be correct.
      return FindMergePosition(Items.ToList(), mergeOrder.GetValueOrDefault());
    }

    /// <summary>
    /// Release resources
    /// </summary>
    public void Dispose() {
      // Disposing the handle also disposes the wrapped item, not only the wrapper.
      if (Handle != null && Handle is IDisposable)
        ((IDisposable)Handle).Dispose();

      TypedHandle = null;
    }

    /// <summary>
    /// Empty menu definition
    /// </summary>
    private static IList<IMenuItemHandle> EmptyItems = new List<IMenuItemHandle>();
  }
}

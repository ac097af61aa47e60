/*
 * Stands in for a missing item: the factory hands out the shared Default for null, and it
 * enumerates as empty.
 */
using System.Collections.Generic;

namespace System.Windows.Forms.Handles {
  /// <summary>
  /// Place holding instance
  /// </summary>
  class NullHandle : Base<object> {
    protected NullHandle() : base(null) { }

    protected override IEnumerator<IMenuItemHandle> GetItemEnumerator() {
      return null;
    }

    public override void ClearItems() {
    }

    public static NullHandle Default = new NullHandle();
  }
}

/*
 * Compares menu handles by the identity of the object each one wraps, so two separate handle
 * instances around the same menu item count as equal.
 */
using System;
using System.Collections;

namespace System.Windows.Forms.Handles {
  class GenericEqualityComparer : IEqualityComparer {
    bool IEqualityComparer.Equals(object x, object y) {
      if (x == null && y == null)
        return true;
      if (x == null || y == null)
        return false;

      return object.ReferenceEquals(((IMenuItemHandle)x).Handle, ((IMenuItemHandle)y).Handle);
    }

    int IEqualityComparer.GetHashCode(object obj) {
      if (obj == null)
        return 0;

      var handle = ((IMenuItemHandle)obj).Handle;
      if (handle == null)
        return 0;

      // The hash comes from the wrapped object, so handles that Equals treats as equal always get
      // the same hash.
      return handle.GetHashCode();
    }
  }
}

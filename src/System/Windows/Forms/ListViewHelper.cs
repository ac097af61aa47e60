using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace System.Windows.Forms {
  /// <summary>
  /// Control helpers
  /// </summary>
  public class ListViewHelper {
    /// <summary>
    /// Win32 ListView message numbers are offsets from LVM_FIRST; LVM_SETITEMSTATE is 0x1000 + 43.
    /// </summary>
    const UInt32 LVM_FIRST = 0x1000;                 // ListView messages
    const UInt32 LVM_SETITEMSTATE = (LVM_FIRST + 43);
    const UInt32 LVM_GETITEMSTATE = (LVM_FIRST + 44);
    const UInt32 LVM_GETSELECTEDCOUNT = (LVM_FIRST + 50);
    const UInt32 LVM_SCROLL = (LVM_FIRST + 20);
    const UInt32 LVIS_SELECTED = 0x0002;
    const UInt32 LVIF_STATE = 0x0008;
    const UInt32 LVIS_STATEIMAGEMASK = (0xF000);
    const UInt32 SWP_NOSIZE = 0x0001;
    const UInt32 SWP_NOMOVE = 0x0002;
    const UInt32 SWP_NOZORDER = 0x0004;
    const UInt32 SWP_NOREDRAW = 0x0008;
    const UInt32 SWP_NOACTIVATE = 0x0010;
    const UInt32 SWP_FRAMECHANGED = 0x0020;
    const UInt32 SWP_SHOWWINDOW = 0x0040;
    const UInt32 SWP_HIDEWINDOW = 0x0080;
    const UInt32 SWP_NOCOPYBITS = 0x0100;
    const UInt32 SWP_NOOWNERZORDER = 0x0200;
    const UInt32 SWP_NOSENDCHANGING = 0x0400;

    /// <summary>
    /// Field order and types must follow the native LVITEM layout, since SendMessage reads it in
    /// place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LVITEM {
      public uint mask;
      public int iItem;
      public int iSubItem;
      public uint state;
      public uint stateMask;
      public string pszText;
      public int cchTextMax;
      public int iImage;
      public int lParam;
      public int iIndent;
      public int iGroupId;
      public uint cColumns;
      public uint puColumns;
    }

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern int SendItemMessage(IntPtr hWnd, uint Msg, int wParam, ref LVITEM lParam);

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Select or unselect all list items
    /// </summary>
    /// <param name="owner">List view to update</param>
    /// <param name="select">True to select, false to unselect</param>
    public static void SelectAll(ListView owner, bool select) {
      LVITEM lvi = new LVITEM();
      lvi.mask = LVIF_STATE;
      // Only the selected bit is changed; other item states stay as they are.
      lvi.stateMask = LVIS_SELECTED;

      if (select) {
        lvi.state = LVIS_SELECTED;
      } else {
        lvi.state = 0;
      }

      // Index -1 applies the state to every item in one message; reading Handle creates the
      // control's window if it has none yet.
      SendItemMessage(owner.Handle, LVM_SETITEMSTATE, -1, ref lvi);
    }

    /// <summary>
    /// Is there a vertical scroll bar
    /// </summary>
    /// <param name="owner">List view to test</param>
    public static bool VerticalScrollBarVisible(ListView owner) {
      // Width = 22 when scroll bar is visible, 16 otherwise. Hmm...
      return owner.Width - owner.ClientSize.Width > 6; ;
    }

    /// <summary>
    /// Needed to refresh a control if the top item might have moved after property changes
    /// </summary>
    /// <param name="owner">List view to refresh</param>
    public static void ResetTopItem(ListView owner) {
      if (EnvironmentHelper.EnvironmentSupports(EnvironmentFeature.WindowsNativeLibraries))
        SetWindowPos(owner.Handle, IntPtr.Zero, 0, 0, 0, 0,
          SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }
  }
}

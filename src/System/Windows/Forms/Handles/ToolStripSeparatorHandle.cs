/*
 * Handle for a tool strip separator; it adds nothing, so it keeps every ToolStripItemHandle
 * behaviour, such as ignoring Checked writes.
 */
using System.Windows.Forms;

namespace System.Windows.Forms.Handles {
  class ToolStripSeparatorHandle : ToolStripItemHandle {
    public ToolStripSeparatorHandle(ToolStripSeparator handle) : base(handle) {
    }
  }
}

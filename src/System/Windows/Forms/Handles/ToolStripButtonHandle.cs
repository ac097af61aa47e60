using System.Windows.Forms;

namespace System.Windows.Forms.Handles {
  class ToolStripButtonHandle : ToolStripItemHandle {
    public ToolStripButtonHandle(ToolStripButton handle) : base(handle) {
    }

    public override bool Checked {
      get { return ((ToolStripButton)TypedHandle).Checked; }
      set { ((ToolStripButton)TypedHandle).Checked = value; }
    }

    public override bool IsAlwaysVisible {
      // Tool bar buttons stay on screen, so Refresh keeps their tool strip current.
      get { return true; }
    }
  }
}

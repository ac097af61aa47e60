using System.Windows.Forms;

namespace System.Windows.Forms {
  /// <summary>
  /// Key handler base class
  /// </summary>
  public class KeyHandler {
    /// <summary>
    /// Test for a modifier
    /// </summary>
    public static bool GetModifier(Keys a, Keys modifier) {
      return (a & modifier) == modifier;
    }

    /// <summary>
    /// Get base value
    /// </summary>
    public static Keys GetRawValue(Keys a) {
      // Shift, Control and Alt bits are cleared, leaving the key code and any other bits.
      return a & ~(Keys.Shift | Keys.Control | Keys.Alt);
    }

    /// <summary>
    /// Compare key codes including modifiers
    /// </summary>
    public static bool IsMatch(Keys a, Keys b) {
      // Every modifier must match: Ctrl+S does not match Ctrl+Shift+S.
      return GetRawValue(a) == GetRawValue(b) &&
        GetModifier(a, Keys.Control) == GetModifier(b, Keys.Control) &&
        GetModifier(a, Keys.Shift) == GetModifier(b, Keys.Shift) &&
        GetModifier(a, Keys.Alt) == GetModifier(b, Keys.Alt);
    }

    /// <summary>
    /// Reference control
    /// </summary>
    private object _control;

    /// <summary>
    /// Saved key
    /// </summary>
    private KeyEventArgs _key;

    /// <summary>
    /// Create a handler
    /// </summary>
    /// <param name="owner">Control to watch</param>
    public KeyHandler(Control owner) {
      Initialize(owner, null);
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="owner">Control to watch</param>
    /// <param name="keyDownUp">Key sequence handler</param>
    public KeyHandler(Control owner, KeyEventHandler keyDownUp) {
      Initialize(owner, keyDownUp);
    }

    /// <summary>
    /// Hook up a control
    /// </summary>
    private void Initialize(Control owner, KeyEventHandler keyDownUp) {
      _control = owner;
      // The handler is not unsubscribed, so the owner keeps this object alive as long as the owner
      // lives.
      owner.KeyDown += new KeyEventHandler(KeyDownHandler);
      owner.KeyUp += new KeyEventHandler(KeyUpHandler);
      if (keyDownUp != null) {
        KeyDownUp += keyDownUp;
      }
    }

    /// <summary>
    /// Create a handler
    /// </summary>
    /// <param name="owner">Tool strip host to watch</param>
    public KeyHandler(ToolStripControlHost owner) {
      Initialize(owner, null);
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="owner">Tool strip host to watch</param>
    /// <param name="keyDownUp">Key sequence handler</param>
    public KeyHandler(ToolStripControlHost owner, KeyEventHandler keyDownUp) {
      Initialize(owner, keyDownUp);
    }

    /// <summary>
    /// Hook up a tool strip host
    /// </summary>
    private void Initialize(ToolStripControlHost owner, KeyEventHandler keyDownUp) {
      _control = owner;
      owner.KeyDown += new KeyEventHandler(KeyDownHandler);
      owner.KeyUp += new KeyEventHandler(KeyUpHandler);

      // Ctrl+Insert is marked as an input key on the hosted control so it reaches KeyDown instead
      // of being taken as a command key.
      owner.Control.PreviewKeyDown += new PreviewKeyDownEventHandler(KeyDownPreviewHandler);

      if (keyDownUp != null) {
        KeyDownUp += keyDownUp;
      }
    }

    /// <summary>
    /// Detect control-insert
    /// </summary>
    private void KeyDownPreviewHandler(object sender, PreviewKeyDownEventArgs e) {
      if (e.KeyCode == Keys.Insert && e.Control)
        e.IsInputKey = true;
    }

    /// <summary>
    /// Save key
    /// </summary>
    private void KeyDownHandler(object sender, KeyEventArgs e) {
      _key = e;
    }

    /// <summary>
    /// Detect key sequence
    /// </summary>
    private void KeyUpHandler(object sender, KeyEventArgs e) {
      // A plain Tab fires on key-up alone, since its KeyDown may never reach this control; any
      // saved key is discarded.
      if (e.KeyCode == Keys.Tab && e.Modifiers == Keys.None) {
        e.Handled = true;
        ProcessKey(e);
        _key = null;
        return;
      }

      if (_key == null) {
        return;
      }

      // KeyDownUp fires only when the release matches the last press with the same modifiers, so a
      // press started on another control or changed mid-way is ignored.
      if (_key.KeyCode == e.KeyCode
       && _key.KeyData == e.KeyData
       && _key.KeyValue == e.KeyValue
       && _key.Modifiers == e.Modifiers) {
        e.Handled = true;
        // The saved KeyDown arguments are passed on, not the KeyUp ones.
        ProcessKey(_key);
      }

      _key = null;
    }

    /// <summary>
    /// KeyDown/Up event signal
    /// </summary>
    public KeyEventHandler KeyDownUp;

    /// <summary>
    /// Process key
    /// </summary>
    private void ProcessKey(KeyEventArgs e) {
      if (KeyDownUp != null)
        KeyDownUp(_control, e);
    }
  }
}

using System;
using System.Drawing;
using System.Windows.Forms;
using System.Configuration;

namespace System.Windows.Forms {
  /// <summary>
  /// Form layout utility
  /// </summary>
  public class FormLayout {
    /// <summary>
    /// Form bounds
    /// </summary>
    public Rectangle Bounds;

    /// <summary>
    /// Window state
    /// </summary>
    public FormWindowState State;

    /// <summary>
    /// Form to persist
    /// </summary>
    private Form _form;

    /// <summary>
    /// Reset to the default layout
    /// </summary>
    public void Reset() {
      Bounds.X = 0;
      Bounds.Y = 0;
      Bounds.Width = 0;
      Bounds.Height = 0;
      // An all-zero Bounds means no saved position, and Attach then leaves the form's own
      // placement alone.
      State = FormWindowState.Maximized;
    }

    /// <summary>
    /// Initialize a window position
    /// </summary>
    public FormLayout() {
      Reset();
    }

    /// <summary>
    /// Generate a hash from the layout
    /// </summary>
    public string Hash() {
      Update();
      // Update runs first, so the text reflects the live form, for example "10,20,800,600,Normal".
      return string.Concat(Bounds.Left, ",", Bounds.Top, ",", Bounds.Width, ",", Bounds.Height, ",", State);
    }

    /// <summary>
    /// Sample the form state
    /// </summary>
    public void Update() {
      if (_form == null)
        return;

      State = _form.WindowState;
      // When minimized or maximized, the normal-state rectangle is kept so a restore reopens at
      // the saved size.
      if (State != FormWindowState.Normal) {
        Bounds = _form.RestoreBounds;
      } else {
        Bounds = _form.Bounds;
      }
    }

    /// <summary>
    /// Form property
    /// </summary>
    public Form Form {
      get { return _form; }
      set {
        if (value == _form)
          return;

        // The old form is sampled before it is released and the new form right after, so the
        // layout always holds the last known state.
        Update();
        _form = value;
        Update();
      }
    }

    /// <summary>
    /// Attach to a form
    /// </summary>
    /// <param name="form">Form to track</param>
    public void Attach(Form form) {
      if (form == null)
        return;

      // The state is set to Normal before the bounds so they apply to the restored window and not
      // to a maximized frame.
      if (!Bounds.IsEmpty) {
        // Clear current state.
        form.WindowState = FormWindowState.Normal;
        // Manual start position is needed, or the form would ignore Location when first shown.
        form.StartPosition = FormStartPosition.Manual;

        // Set any key bounds.
        form.Location = new Point(Bounds.X, Bounds.Y);
        form.Bounds = Bounds;
      }

      // Set any window state
      form.WindowState = State;

      // Track us.
      this.Form = form;
    }

    /// <summary>
    /// Get layout from settings
    /// </summary>
    /// <param name="settings">Settings source</param>
    /// <param name="section">Settings section</param>
    public void Load(ISettingsReader settings, string section) {
      Bounds.X = settings.ReadInt32(section + "/Left", Bounds.X);
      Bounds.Y = settings.ReadInt32(section + "/Top", Bounds.Y);
      Bounds.Width = settings.ReadInt32(section + "/Width", Bounds.Width);
      Bounds.Height = settings.ReadInt32(section + "/Height", Bounds.Height);
      // A stored state that is not a FormWindowState name throws.
      State = (FormWindowState)Enum.Parse(typeof(FormWindowState),
        settings.ReadString(section + "/State", State.ToString()));

      // Applied at once if a form is already attached; otherwise the loaded values wait for
      // Attach.
      Attach(this.Form);
    }

    /// <summary>
    /// Save settings
    /// </summary>
    /// <param name="settings">Settings target</param>
    /// <param name="section">Settings section</param>
    public void Save(ISettingsWriter settings, string section) {
      Update();
      settings.WriteInt32(section + "/Left", Bounds.X);
      settings.WriteInt32(section + "/Top", Bounds.Y);
      settings.WriteInt32(section + "/Width", Bounds.Width);
      settings.WriteInt32(section + "/Height", Bounds.Height);
      settings.WriteString(section + "/State", State.ToString());
    }
  }
}

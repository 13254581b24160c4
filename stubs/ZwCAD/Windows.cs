// Stand-in for the CAD editor's palette API (ZwSoft.ZwCAD.Windows): a PaletteSet is a plain
// Windows Forms tool window. With no main window to dock into, it keeps its dock side and floats.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZwSoft.ZwCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 1,
        ShowAutoHideButton = 2,
        ShowCloseButton = 4
    }

    public enum DockSides
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8
    }

    public class PaletteSet : Form
    {
        private PaletteSetStyles _style;

        public PaletteSet(string name, Guid id)
        {
            Text = name;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(40, 40);
            Size = new Size(320, 480);
        }

        public PaletteSetStyles Style
        {
            get { return _style; }
            set
            {
                _style = value;
                ControlBox = (value & PaletteSetStyles.ShowCloseButton) != 0;
            }
        }

        public new DockSides Dock { get; set; }

        public void Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            Controls.Add(control);
        }

        // The close button hides the palette, so it can be shown again.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}

using System.Drawing;
using System.Windows.Forms;

namespace ZalbefenSetupUi
{
    /// <summary>A flat button in the setup's white, Segoe UI look: filled when primary, outlined otherwise.</summary>
    internal sealed class ZalbefenButton : Button
    {
        private static readonly Color Accent = Color.FromArgb(0, 103, 192);

        public ZalbefenButton(bool primary)
        {
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            Font = new Font("Segoe UI", 10f, primary ? FontStyle.Bold : FontStyle.Regular);
            Cursor = Cursors.Hand;
            BackColor = primary ? Accent : Color.White;
            ForeColor = primary ? Color.White : Accent;
            FlatAppearance.BorderColor = Accent;
            FlatAppearance.BorderSize = primary ? 0 : 1;
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ExecDesktop {

    // Kleiner Ring um den Mauszeiger, solange Alt ueber dem Spiel gehalten wird: zeigt, wo ein
    // Alt+Klick liest. Das Fenster ist auf den Ring zugeschnitten, nimmt nie den Fokus und gibt
    // ihn dem Spiel zurueck, falls es doch aktiviert oder angeklickt wird.
    internal sealed class CursorMark : Form {
        /// <summary>
        /// The window that gets the foreground back when the ring is activated or clicked.
        /// </summary>
        public IntPtr GiveBackTo;
        private readonly int size;
        private Point at = new Point(int.MinValue, int.MinValue);

        public CursorMark() {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(20, 22, 28);
            // 32 px across at 96 DPI, scaled with the DPI of the ring's window, made at (0, 0) on
            // the primary screen.
            size = (int)Math.Round(32 * Native.DpiScale(Handle));
            Bounds = new Rectangle(0, 0, size, size);
            using (var path = new GraphicsPath()) {
                path.AddEllipse(0, 0, size, size);
                path.AddEllipse(5, 5, size - 10, size - 10); // alternate fill: only the ring stays
                Region = new Region(path);
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // WS_EX_TOOLWINDOW | WS_EX_TOPMOST | WS_EX_NOACTIVATE
                cp.ExStyle |= 0x80 | 0x08 | 0x08000000;
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            // Dark edge, light ring: visible on bright and on dark game pictures.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var light = new Pen(Color.FromArgb(245, 245, 245), 3))
                e.Graphics.DrawEllipse(light, 2.5f, 2.5f, size - 5, size - 5);
        }

        /// <summary>Puts the ring's centre on p at once.</summary>
        public void MoveTo(Point p) {
            at = p;
            Location = new Point(p.X - size / 2, p.Y - size / 2);
        }

        /// <summary>Follows the cursor; moves only when the point changed.</summary>
        public void Place(Point p) {
            if (p != at) MoveTo(p);
        }

        /// <summary>0x11 is WDA_EXCLUDEFROMCAPTURE: the ring stays out of the pick's screen copy.</summary>
        public void SetExcluded(bool on) {
            try { Native.SetWindowDisplayAffinity(Handle, on ? 0x11u : 0u); } catch (Exception) { }
        }

        // Klickt man auf den Kreis, bekommt ihn das Spiel.
        protected override void OnActivated(EventArgs e) {
            base.OnActivated(e);
            GiveBack();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            GiveBack();
        }

        private void GiveBack() {
            if (GiveBackTo != IntPtr.Zero && Native.IsWindow(GiveBackTo)) Native.SetForegroundWindow(GiveBackTo);
        }
    }
}

// Stand-in for the game the overlay sits on: a window whose process is named RobloxPlayerBeta
// (Mono runs RobloxPlayerBeta.exe). Its picture has player names to read, B toggles a dark
// banner at the top, M a dark grey menu, and the arrow keys move "Guest1337".
using System;
using System.Drawing;
using System.Windows.Forms;

class Game : Form
{
    bool banner, menu;
    Point guest = new Point(520, 400);

    Game()
    {
        Text = "RobloxPlayerBeta - B banner, M menu, arrows move Guest1337";
        ClientSize = new Size(1024, 640);
        StartPosition = FormStartPosition.Manual;
        Location = new Point(40, 60);
        DoubleBuffered = true;
        KeyPreview = true;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys key)
    {
        switch (key)
        {
            case Keys.B: banner = !banner; break;
            case Keys.M: menu = !menu; break;
            case Keys.Left: guest.X -= 20; break;
            case Keys.Right: guest.X += 20; break;
            case Keys.Up: guest.Y -= 20; break;
            case Keys.Down: guest.Y += 20; break;
            default: return base.ProcessCmdKey(ref msg, key);
        }
        Invalidate();
        return true;
    }

    protected override void OnShown(EventArgs e) { base.OnShown(e); Activate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        int w = ClientSize.Width, h = ClientSize.Height;
        if (menu)
        {
            g.Clear(Color.FromArgb(32, 32, 33));
            using (var f = new Font(FontFamily.GenericSansSerif, 20))
                g.DrawString("Menu", f, Brushes.Gray, w / 2 - 40, h / 2);
            return;
        }
        using (var sky = new SolidBrush(Color.FromArgb(160, 210, 250))) g.FillRectangle(sky, 0, 0, w, h / 2);
        using (var grass = new SolidBrush(Color.FromArgb(70, 140, 70))) g.FillRectangle(grass, 0, h / 2, w, h - h / 2);
        using (var sun = new SolidBrush(Color.FromArgb(255, 230, 120))) g.FillEllipse(sun, w - 160, 60, 80, 80);
        using (var f = new Font(FontFamily.GenericSansSerif, 18, FontStyle.Bold))
        {
            g.DrawString("Builderman", f, Brushes.White, 140, 380);
            g.DrawString("Guest1337", f, Brushes.Yellow, guest);
        }
        using (var f = new Font(FontFamily.GenericSansSerif, 10))
            g.DrawString("B banner   M menu   arrows move Guest1337", f, Brushes.Black, 10, h - 24);
        if (banner)
            using (var bar = new SolidBrush(Color.FromArgb(20, 30, 110))) g.FillRectangle(bar, 0, 0, w, h * 5 / 100);
    }

    [STAThread]
    static void Main() { Application.Run(new Game()); }
}

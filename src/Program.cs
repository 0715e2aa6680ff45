/*
 * Unpacks the resources embedded in this executable into a per-user folder under
 * LocalApplicationData, rewriting a file only when it is missing or its bytes differ, then starts
 * Windows PowerShell on either the main script or the widget script. Two named mutexes coordinate
 * launches: this launcher holds the launch mutex while starting, and it only polls for the app
 * mutex, which it never creates, as the sign that the app is running. A second normal launch that
 * finds either mutex brings the existing window forward instead. While the child starts, a splash
 * polls every 200 ms until the app mutex appears, the child exits or 30 seconds pass.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

// Single-file launcher, so only the .exe travels: it unpacks the embedded
// scripts and assets whenever they differ on disk and hands the session to Windows PowerShell.
internal static class Program
{
    /// <summary>
    /// Each name is both a manifest resource name and the file name written into the app folder; a
    /// resource that is not found gives a null stream, so CopyTo throws and the launch ends in the
    /// error dialog.
    /// </summary>
    static readonly string[] Files = new string[] { "PCCleaner.ps1", "CleanerCore.ps1", "MainWindow.xaml", "app.ico", "app-bg.jpg", "Widget.ps1", "Widget.xaml" };
    const string AppMutex = @"Local\ObberaClean.App";
    const string LaunchMutex = @"Local\ObberaClean.Launching";

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);

    [STAThread]
    static int Main(string[] args)
    {
        bool widget = false, restart = false;
        foreach (string a in args)
        {
            // Arguments are matched without regard to case, only "/restart" is recognised for
            // restarting, and any other argument is ignored.
            if (string.Equals(a, "/widget", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "-widget", StringComparison.OrdinalIgnoreCase)) widget = true;
            if (string.Equals(a, "/restart", StringComparison.OrdinalIgnoreCase)) restart = true;
        }

        Mutex launchGuard = null;
        try
        {
            // Widget launches skip the single-instance check, so they never take launchGuard and
            // never show the splash.
            if (!widget)
            {
                // Waits at most 50 × 200 ms = 10 s for the old app mutex to vanish, then carries
                // on whether or not it has.
                if (restart)
                {
                    // the old instance releases the mutex as it dies
                    for (int i = 0; i < 50 && Exists(AppMutex); i++) Thread.Sleep(200);
                }
                bool owner;
                // With initiallyOwned true, owner comes back true only if this call created the
                // mutex, which makes this process the one launcher doing the startup.
                launchGuard = new Mutex(true, LaunchMutex, out owner);
                // The launcher mutex is released only when this process owns it, and it is
                // disposed either way before the existing window is looked for.
                if (!owner || Exists(AppMutex))
                {
                    // another instance is already up (or starting): reopen it instead
                    if (owner) launchGuard.ReleaseMutex();
                    launchGuard.Dispose(); launchGuard = null;
                    BringToFront();
                    return 0;
                }
            }
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObberaClean", "app");
            Directory.CreateDirectory(dir);

            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string name in Files)
            {
                using (Stream s = asm.GetManifestResourceStream(name))
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    byte[] embedded = ms.ToArray();
                    string target = Path.Combine(dir, name);
                    // The whole target file is read and compared byte by byte, so an unchanged
                    // file keeps its timestamp and is not rewritten.
                    if (!File.Exists(target) || !Same(File.ReadAllBytes(target), embedded))
                        File.WriteAllBytes(target, embedded);
                }
            }

            // Resolved under the system directory rather than through PATH.
            string ps = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            string script = Path.Combine(dir, widget ? "Widget.ps1" : "PCCleaner.ps1");
            // STA: WPF needs it; no profile so the user's shell prompt cannot interfere
            ProcessStartInfo psi = new ProcessStartInfo(ps,
                "-NoProfile -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File \"" + script + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = dir;
            // Hands the launcher's own path to the script through its environment.
            psi.EnvironmentVariables["PCCLEANER_EXE"] = Application.ExecutablePath;
            Process child = Process.Start(psi);

            // Only the owning normal launch reaches here; the fallback loop polls 150 × 200 ms =
            // 30 s, the same limit the splash uses.
            if (launchGuard != null)
            {
                try { ShowSplash(child); }   // waits up to 30 s for the app
                catch
                {
                    // fall back to mutex-only if the splash can't show
                    for (int i = 0; i < 150 && !child.HasExited && !Exists(AppMutex); i++) Thread.Sleep(200);
                }
                // Held until the app is up, has exited or the wait timed out, so launches arriving
                // meanwhile take the !owner path and wait in BringToFront.
                launchGuard.ReleaseMutex();
                launchGuard.Dispose();
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Any failure, including a missing resource or a failed Process.Start, ends here with
            // exit code 1.
            MessageBox.Show("Yevora Clean could not start:\n\n" + ex.Message,
                "Yevora Clean", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // branded "Starting" window; closes once the app holds its mutex, exits, or after 30s
    static void ShowSplash(Process app)
    {
        Application.EnableVisualStyles();

        // The logo is optional; its bytes go into a MemoryStream that stays open, since GDI+ needs
        // the source stream for as long as the Image lives.
        Image logo = null;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            if (s != null) logo = Image.FromStream(new MemoryStream(ReadAll(s)));

        Form f = new Form();
        f.FormBorderStyle = FormBorderStyle.None;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.ShowInTaskbar = false;
        f.TopMost = true;
        f.BackColor = Color.FromArgb(8, 50, 38);
        // Layout scales with DPI: at 144 DPI scale is 1.5 and the client area becomes 570 × 345.
        float scale; using (Graphics graphics = f.CreateGraphics()) scale = graphics.DpiX / 96f;
        f.ClientSize = new Size((int)(380 * scale), (int)(230 * scale));

        Color muted = Color.FromArgb(190, 214, 201);
        Font nameFont = new Font("Segoe UI Semibold", 20f);
        Font smallFont = new Font("Segoe UI", 9.5f);
        int dots = 0;
        // Everything is redrawn on each paint; dots, 0 to 3, sets how many periods follow
        // "Starting".
        f.Paint += delegate(object o, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int w = f.ClientSize.Width, h = f.ClientSize.Height;
            using (System.Drawing.Drawing2D.LinearGradientBrush lg = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, w, h), Color.FromArgb(14, 91, 69), f.BackColor, 60f))
                g.FillRectangle(lg, 0, 0, w, h);
            using (Pen border = new Pen(Color.FromArgb(60, 255, 255, 255)))
                g.DrawRectangle(border, 0, 0, w - 1, h - 1);

            int size = (int)(72 * scale), top = (int)(34 * scale);
            if (logo != null)
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo, (w - size) / 2, top, size, size);
            }
            StringFormat center = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString("Yevora Clean", nameFont, Brushes.White, new RectangleF(0, top + size + 8 * scale, w, 40 * scale), center);
            using (SolidBrush m = new SolidBrush(muted))
            {
                g.DrawString("Starting" + new string('.', dots), smallFont, m, new RectangleF(0, top + size + 46 * scale, w, 22 * scale), center);
                g.DrawString("Made by Valretec Tech", smallFont, m, new RectangleF(0, h - 30 * scale, w, 22 * scale), center);
            }
        };

        // One tick every 200 ms: dots advance on every third tick, 600 ms, wrapping 3 → 0, and
        // tick 150 closes the form after 30 s.
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer(); t.Interval = 200; int ticks = 0;
        t.Tick += delegate
        {
            ticks++;
            if (ticks % 3 == 0) { dots = (dots + 1) % 4; f.Invalidate(); }
            if (ticks >= 150 || app.HasExited || Exists(AppMutex)) { t.Stop(); f.Close(); }
        };
        // Polling starts only once the form is visible.
        f.Shown += delegate { t.Start(); };
        // Blocks on the message loop until the timer closes the form.
        Application.Run(f);
        if (logo != null) logo.Dispose();
    }

    static byte[] ReadAll(Stream s)
    {
        using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    /// <summary>
    /// An existing mutex that this user may not open throws UnauthorizedAccessException and still
    /// counts as present; any other error counts as absent, and an opened handle is disposed at
    /// once.
    /// </summary>
    static bool Exists(string name)
    {
        try
        {
            Mutex m;
            if (!Mutex.TryOpenExisting(name, out m)) return false;
            m.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException) { return true; }
        catch { return false; }
    }

    // reopen the window already running (another launch while it's open)
    static void BringToFront()
    {
        // Up to 150 passes × 200 ms = 30 s, since the window may not have a handle or title yet
        // while the app is still starting.
        for (int t = 0; t < 150; t++)
        {
            foreach (Process p in Process.GetProcessesByName("powershell"))
            {
                try
                {
                    IntPtr h = p.MainWindowHandle;
                    if (h != IntPtr.Zero &&
                        (p.MainWindowTitle.StartsWith("Yevora Clean", StringComparison.OrdinalIgnoreCase) || p.MainWindowTitle.StartsWith("Turvex", StringComparison.OrdinalIgnoreCase) || p.MainWindowTitle.StartsWith("Obbera Clean", StringComparison.OrdinalIgnoreCase)))
                    {
                        // handle can flip between calls; window ops must never kill the loop
                        if (IsIconic(h)) ShowWindow(h, 9);   // SW_RESTORE
                        SetForegroundWindow(h);
                        return;
                    }
                }
                catch { }
            }
            // Gives up early once neither mutex exists, as no instance is left to show.
            if (!Exists(AppMutex) && !Exists(LaunchMutex)) return;   // nothing left to show
            Thread.Sleep(200);
        }
    }

    static bool Same(byte[] a, byte[] b)
    {
        // Lengths are compared first, so files of different size are rejected without scanning.
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
}

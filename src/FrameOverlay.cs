/*
 * Shows the render frame as a mask over Revit's drawing area and keeps the chosen ratio and
 * orientation. The mask is a borderless, transparent, topmost WPF window that is never activated
 * and lets the mouse through, so the model can still be rotated under it. It draws the largest
 * frame of the ratio centred in the area, dims what lies outside, and marks the thirds and the
 * centre. Every change of ratio or orientation is handed to the render window through
 * App.WindowManager.SendFrame.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace RalroTra
{
    /// <summary>Маска кадра поверх области чертежа Revit.</summary>
    internal static class FrameOverlay
    {
        /// <summary>
        /// Each landscape ratio has its rotated form at the same index in RatiosPortrait, for
        /// example 16:9 and 9:16.
        /// </summary>
        public static readonly string[] RatiosLandscape = { "16:9", "4:3" };
        public static readonly string[] RatiosPortrait = { "9:16", "3:4" };

        /// <summary>
        /// Mask.OnRender reads this on every redraw, so the text must have the form "a:b" with two
        /// numbers in invariant-culture format.
        /// </summary>
        public static string Ratio = "16:9";
        public static string Orientation = "landscape";

        /// <summary>
        /// Null while the mask is hidden; Enabled and Disable test only this field.
        /// </summary>
        private static Window _window;
        /// <summary>
        /// Kept so that a change of ratio can call InvalidateVisual on the content; it is null
        /// whenever _window is null.
        /// </summary>
        private static FrameworkElement _mask;

        /// <summary>True, пока маска показана.</summary>
        public static bool Enabled { get { return _window != null; } }

        public static void SetRatio(string ratio)
        {
            Ratio = ratio;
            // The orientation is derived from the ratio, not passed in: "3:4" gives portrait,
            // while "4:3" or an unlisted "21:9" gives landscape.
            Orientation = Array.IndexOf(RatiosPortrait, ratio) >= 0 ? "portrait" : "landscape";
            Log.Info("Frame", "кадр: " + Ratio + " (" + Orientation + ")");
            // With the mask hidden this is skipped; the next Show builds a new Mask, which reads
            // the current Ratio.
            _mask?.InvalidateVisual();
            App.WindowManager.SendFrame(Orientation, Ratio);
        }

        /// <summary>Ландшафт ↔ портрет: 16:9 → 9:16, 3:4 → 4:3.</summary>
        public static void Rotate()
        {
            // Swaps the two sides, so "16:9" becomes "9:16" and "3:4" becomes "4:3"; a Ratio with
            // no colon makes sides[1] throw IndexOutOfRangeException.
            string[] sides = Ratio.Split(':');
            Ratio = sides[1] + ":" + sides[0];
            // The orientation is flipped rather than recomputed from RatiosPortrait, so it stays
            // right only if it matched Ratio before the call.
            Orientation = Orientation == "portrait" ? "landscape" : "portrait";
            Log.Info("Frame", "ориентация кадра: " + Orientation + ", " + Ratio);
            _mask?.InvalidateVisual();
            App.MarkRatio(Ratio);
            App.WindowManager.SendFrame(Orientation, Ratio);
        }

        /// <summary>
        /// Shows the mask on one call and hides it on the next; the state lives only in _window.
        /// </summary>
        public static void Toggle()
        {
            if (Enabled)
            {
                Disable();
            }
            else
            {
                Show();
            }
        }

        public static void Disable()
        {
            // Calling this while the mask is hidden does nothing.
            if (_window == null) return;
            _window.Close();
            // Clearing both fields makes Enabled false and turns the InvalidateVisual calls in
            // SetRatio and Rotate into no-ops.
            _window = null;
            _mask = null;
            Log.Info("Frame", "маска скрыта");
        }

        private static void Show()
        {
            // The area is measured once, in screen pixels; the window keeps that position and size
            // until it is closed.
            IntPtr area = DrawingArea();
            RECT r;
            GetWindowRect(area, out r);

            // Hit testing is also switched off on the WPF side, in addition to the click-through
            // window styles set below.
            _mask = new Mask { IsHitTestVisible = false };
            _window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowActivated = false,
                ShowInTaskbar = false,
                ResizeMode = ResizeMode.NoResize,
                Content = _mask
            };
            // Стили и положение — в пикселях экрана, как только у окна появился дескриптор.
            _window.SourceInitialized += (s, e) =>
            {
                IntPtr hwnd = new WindowInteropHelper((Window)s).Handle;
                // Layered plus transparent lets mouse input fall through to the Revit window
                // underneath. No-activate keeps keyboard focus in Revit, and tool window keeps the
                // mask out of the taskbar and Alt+Tab. The current styles are read and ORed so
                // that the styles WPF set are kept.
                SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE)
                    | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
                // Size comes from the rectangle's edges; for example, Left 300 and Right 1500 give
                // a width of 1200 pixels.
                SetWindowPos(hwnd, HWND_TOPMOST, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, SWP_NOACTIVATE);
            };
            // SourceInitialized is raised inside this call, once the window handle exists.
            _window.Show();
            Log.Info("Frame", "маска показана: " + Ratio + " (" + Orientation + "), область "
                + (r.Right - r.Left) + "x" + (r.Bottom - r.Top));
        }

        /// <summary>Область чертежа: MDIClient главного окна Revit, иначе само главное окно.</summary>
        private static IntPtr DrawingArea()
        {
            IntPtr main = Process.GetCurrentProcess().MainWindowHandle;
            IntPtr mdi = IntPtr.Zero;
            // Walks all descendant windows and stops at the first one whose class is MDIClient,
            // because the callback returns false there.
            EnumChildWindows(main, (hwnd, l) =>
            {
                // 64 characters are enough for the class name being compared; longer names are cut
                // off and simply fail to match.
                var name = new System.Text.StringBuilder(64);
                GetClassName(hwnd, name, name.Capacity);
                if (name.ToString() != "MDIClient") return true;
                mdi = hwnd;
                return false;
            }, IntPtr.Zero);
            // With no MDIClient found, the whole main window is covered.
            return mdi != IntPtr.Zero ? mdi : main;
        }

        /// <summary>Кадр, затемнение вокруг, трети и перекрестие.</summary>
        private sealed class Mask : FrameworkElement
        {
            protected override void OnRender(DrawingContext dc)
            {
                double w = ActualWidth, h = ActualHeight;
                string[] sides = Ratio.Split(':');
                // k is width over height: "16:9" gives 1.777… and "9:16" gives 0.5625.
                double k = double.Parse(sides[0], CultureInfo.InvariantCulture) / double.Parse(sides[1], CultureInfo.InvariantCulture);
                // The largest frame of ratio k that fits. In a 1200 by 900 area, 16:9 gives h*k =
                // 1600, so fw = 1200 and fh = 675, leaving bands of 112.5 above and below; 9:16
                // gives fw = 506.25 and fh = 900.
                double fw = Math.Min(w, h * k), fh = fw / k;
                Rect frame = new Rect((w - fw) / 2, (h - fh) / 2, fw, fh);

                // The geometry is the area minus the frame, so only the outside is dimmed, with
                // black at alpha 140 of 255.
                dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)), null,
                    new CombinedGeometry(GeometryCombineMode.Exclude,
                        new RectangleGeometry(new Rect(0, 0, w, h)), new RectangleGeometry(frame)));
                Pen pen = new Pen(Brushes.White, 1);
                dc.DrawRectangle(null, pen, frame);
                // Draws lines at one third and two thirds of the frame in each direction.
                for (int i = 1; i <= 2; i++)
                {
                    double x = frame.Left + fw * i / 3, y = frame.Top + fh * i / 3;
                    dc.DrawLine(pen, new Point(x, frame.Top), new Point(x, frame.Bottom));
                    dc.DrawLine(pen, new Point(frame.Left, y), new Point(frame.Right, y));
                }
                // A 20-unit cross at the area's centre, which is also the frame's centre because
                // the frame is centred.
                dc.DrawLine(pen, new Point(w / 2 - 10, h / 2), new Point(w / 2 + 10, h / 2));
                dc.DrawLine(pen, new Point(w / 2, h / 2 - 10), new Point(w / 2, h / 2 + 10));
            }
        }

        // ---------------- user32 ----------------

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_LAYERED = 0x80000;
        private const int WS_EX_NOACTIVATE = 0x8000000;
        private const uint SWP_NOACTIVATE = 0x10;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Sequential layout keeps the four ints in the order user32 writes them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Returning false from the callback stops EnumChildWindows.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);

        /// <summary>
        /// The Unicode setting binds the wide GetClassNameW, so the StringBuilder receives UTF-16
        /// text.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, System.Text.StringBuilder name, int maxCount);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    }
}

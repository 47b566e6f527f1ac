/*
 * Shows a landing summary in a borderless, translucent window that stays on top and takes no
 * focus. ShowResult passes a Data value to Fill, which rebuilds all content, then places the
 * window and restarts a 12-second hide timer. Theme replaces the box brushes at once, but the text
 * brushes only apply to the next Fill. Dragging reports the new position through Moved so the
 * caller can pass it back to ShowResult later.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelleBex {
    /// <summary>Samostatné (mimo akejkoľvek aplikácie) okno po pristátí – vždy navrchu celého OS.</summary>
    public sealed class LandingOverlay : Window {
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern IntPtr GetLong(IntPtr h, int i);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern IntPtr SetLong(IntPtr h, int i, IntPtr v);
        /// <summary>
        /// These flags are ORed into the existing extended style in OnSourceInitialized.
        /// </summary>
        private const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x8000000, WS_EX_TOOLWINDOW = 0x80;
        /// <summary>
        /// Invoked after every left-button press, even when the window did not actually move.
        /// </summary>
        public Action<double,double> Moved;  // posun → pamäť polohy
        readonly Border _box = new Border { CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(2), Padding = new Thickness(18, 12, 18, 14) };
        readonly DispatcherTimer _hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        /// <summary>
        /// Read by Cell and Fill while content is built, so text already on screen keeps its old
        /// colors.
        /// </summary>
        Brush _text = Brushes.White, _sub = new SolidColorBrush(Color.FromRgb(0x9F, 0xE6, 0xE6));

        /// <summary>
        /// En picks English labels, otherwise Slovak; the sign of Fpm is dropped and only its
        /// absolute value is shown.
        /// </summary>
        public struct Data { public bool En, Test; public int Number; public double Fpm, G, Ias, Pitch, Bank, Flaps, WindDir, WindKt; }

        public LandingOverlay() {
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false; ShowActivated = false; Focusable = false; Topmost = true; SizeToContent = SizeToContent.WidthAndHeight;
            Title = "CalmeTix – Landing"; Content = _box;
            _box.Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x07, 0x22, 0x25)); _box.BorderBrush = new SolidColorBrush(Color.FromRgb(0x1F, 0x5A, 0x60));
            // While the mouse is over the window the timer keeps running, so hiding is retried
            // every 12 seconds.
            _hide.Tick += (s, e) => { if (IsMouseOver) return; _hide.Stop(); Hide(); };          // kým ukazuje, myš ho má → neskryje sa
            // DragMove throws if the left button is no longer down; that case is ignored and the
            // position is still reported.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch(InvalidOperationException) { } Moved?.Invoke(Left, Top); };
            MouseRightButtonUp += (s, e) => { _hide.Stop(); Hide(); };
        }
        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);                                                          // nekradne fokus, nie je v zozname okien
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The window handle exists only once the source is initialized, which is why the style
            // is changed here.
            SetLong(h, GWL_EXSTYLE, new IntPtr(GetLong(h, GWL_EXSTYLE).ToInt64() | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
        }
        public void Theme(Color bar, Color line, Color text) {
            _box.Background = new SolidColorBrush(Color.FromArgb(0xE6, bar.R, bar.G, bar.B)); _box.BorderBrush = new SolidColorBrush(line);
            _text = new SolidColorBrush(text); _sub = new SolidColorBrush(Color.FromArgb(0xC8, text.R, text.G, text.B));
        }

        /// <summary>
        /// 360 and 400 are inclusive bounds and 800 is exclusive; for example, 380 falls in the
        /// second band.
        /// </summary>
        static Color Rate(double abs) {
            if (abs <= 360) return Color.FromRgb(0, 200, 83);
            if (abs <= 400) return Color.FromRgb(255, 193, 7);
            if (abs < 800) return Color.FromRgb(255, 145, 0);
            return Color.FromRgb(255, 61, 51);
        }
        /// <summary>
        /// This adds a split at 500 that Rate lacks, so 450 and 700 get the same color but
        /// different words.
        /// </summary>
        static string RateText(double abs, bool en) {
            if (abs <= 360) return en ? "EXCELLENT" : "VÝBORNÉ";
            if (abs <= 400) return en ? "GOOD" : "DOBRÉ";
            if (abs < 500) return en ? "FIRM" : "ŤAŽKÉ";
            if (abs < 800) return en ? "HARD" : "TVRDÉ";
            return en ? "NOT ACCEPTED" : "NEPRIJATÉ";
        }

        FrameworkElement Cell(string label, string value) {
            var s = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };
            s.Children.Add(new TextBlock { Text = label, Foreground = _sub, FontSize = 12 });
            s.Children.Add(new TextBlock { Text = value, Foreground = _text, FontSize = 17, FontWeight = FontWeights.Bold });
            return s;
        }

        /// <summary>
        /// Each call replaces the whole box content: a header row, the large rate, and a
        /// three-column grid with two rows.
        /// </summary>
        public void Fill(Data d) {
            var inv = CultureInfo.InvariantCulture;
            double abs = Math.Abs(d.Fpm);
            var rc = new SolidColorBrush(Rate(abs));
            var dock = new DockPanel { LastChildFill = true };
            var rt = new TextBlock { Text = RateText(abs, d.En), Foreground = rc, FontWeight = FontWeights.Black, FontSize = 15, Margin = new Thickness(24, 0, 0, 0) };
            // The rating is added first because LastChildFill gives the remaining width to the
            // title added after it.
            DockPanel.SetDock(rt, Dock.Right); dock.Children.Add(rt);
            dock.Children.Add(new TextBlock { Text = (d.En ? "LANDING " : "PRISTÁTIE ") + d.Number, Foreground = _sub, FontWeight = FontWeights.Bold, FontSize = 15 });

            var big = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 8) };
            // A minus sign is always prefixed; both +212.5 and −212.5 show as "−212" because
            // Math.Round rounds to even.
            big.Children.Add(new TextBlock { Text = "−" + Math.Round(abs).ToString(inv), Foreground = rc, FontSize = 46, FontWeight = FontWeights.Black });
            big.Children.Add(new TextBlock { Text = " fpm", Foreground = _sub, FontSize = 19, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 9) });

            var grid = new AutoGrid(3);
            grid.Add(Cell("G", d.G.ToString("0.00", inv)));
            grid.Add(Cell(d.En ? "Speed" : "Rýchlosť", Math.Round(d.Ias).ToString(inv) + " kt"));
            grid.Add(Cell(d.En ? "Flaps" : "Klapky", Math.Round(d.Flaps).ToString(inv) + " %"));
            grid.Add(Cell(d.En ? "Pitch" : "Sklon", d.Pitch.ToString("0.0", inv) + "°"));
            grid.Add(Cell(d.En ? "Bank" : "Náklon", Math.Abs(d.Bank).ToString("0.0", inv) + "°"));
            // The "000" format pads the direction, so 5.4 becomes "005".
            grid.Add(Cell(d.En ? "Wind" : "Vietor", Math.Round(d.WindDir).ToString("000", inv) + "° / " + Math.Round(d.WindKt).ToString(inv) + " kt"));
            var stack = new StackPanel { MinWidth = 300 };
            stack.Children.Add(dock); stack.Children.Add(big); stack.Children.Add(grid.Panel);
            _box.Child = stack;
        }

        public void ShowResult(Data d, double left, double top) {
            Fill(d);
            double vw = SystemParameters.VirtualScreenWidth;
            // A stored position of exactly 0,0 counts as none saved.
            bool saved = left != 0 || top != 0;                                               // uložená poloha (nula = ešte sa neukázalo)
            // The position is accepted only inside the virtual screen with slack: from 200 left of
            // its left edge to 50 short of its right edge, and from 50 above its top to 50 short
            // of its bottom. For example, on a 0–1920 screen a Left of 1900 is rejected.
            if (saved && left > SystemParameters.VirtualScreenLeft - 200 && left < SystemParameters.VirtualScreenLeft + vw - 50
                      && top > SystemParameters.VirtualScreenTop - 50 && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50) {
                Left = left; Top = top;                                                       // na posledné miesto
            } else { Left = (SystemParameters.PrimaryScreenWidth - 340) / 2; Top = 28; }       // inak horná stred (úplne mimo obrazovky → späť)
            // Stop then Start restarts the full 12 seconds for each new result.
            Show(); _hide.Stop(); _hide.Start();
        }

        /// <summary>Mriežka so šírkou stĺpcov podľa obsahu (jako CSS grid), nie po páskach.</summary>
        sealed class AutoGrid {
            readonly int _cols; int _n;
            public readonly Grid Panel = new Grid();
            public AutoGrid(int cols) { _cols = cols; for (int i = 0; i < cols; i++) Panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); }
            public void Add(FrameworkElement e) {
                // Fills row by row; with 3 columns the fifth element (n = 4) lands in row 1,
                // column 1.
                int col = _n % _cols, row = _n / _cols;
                // A new auto-height row is created whenever a row begins.
                if (col == 0) Panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // This overwrites any margin set by the caller, adding 6 of top spacing from the
                // second row on.
                Grid.SetRow(e, row); Grid.SetColumn(e, col); e.Margin = new Thickness(0, row > 0 ? 6 : 0, 20, 0);
                Panel.Children.Add(e); _n++;
            }
        }
    }
}

/*
 * Allows only one running copy of the app. A named mutex detects a second launch, which brings the
 * first copy's window to the front and exits. The first copy starts WPF and opens MainWindow.xaml.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace VelleBex {
    public class App : Application {
        /// <summary>
        /// Held in a static field so the owned mutex stays reachable for the app's whole lifetime.
        /// </summary>
        static System.Threading.Mutex _single;
        protected override void OnStartup(StartupEventArgs e) {
            bool created;
            _single = new System.Threading.Mutex(true, @"Local\VelleBex", out created);
            if (!created) {
                int me = Process.GetCurrentProcess().Id;
                foreach (Process p in Process.GetProcessesByName("VelleBex")) {
                    // Skips this process and any copy without a main window, then acts on the
                    // first match only.
                    if (p.Id != me && p.MainWindowHandle != IntPtr.Zero) {
                        ShowWindow(p.MainWindowHandle, 9);
                        SetForegroundWindow(p.MainWindowHandle);
                        break;
                    }
                }
                Environment.Exit(0);
                return;
            }
            base.OnStartup(e);
        }

        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public void InitializeComponent() {
            this.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }

        [STAThread]
        public static void Main() {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

/*
 * Runs the program as a single instance: it starts the local transfer server, shows the main
 * window and adds a tray icon. A named mutex decides which process is first. A later launch sets a
 * named auto-reset event and shuts down, while the first process waits on that event on a
 * background thread and brings the window forward on the dispatcher. OnExit cancels that loop and
 * disposes the tray, server, event and mutex.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Drawing = System.Drawing;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Label = System.Windows.Controls.Label;
using Panel = System.Windows.Controls.Panel;
using Timer = System.Windows.Threading.DispatcherTimer;
using UserControl = System.Windows.Controls.UserControl;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace DropToPhone {
    public partial class App : System.Windows.Application {
        /// <summary>
        /// The Local\ prefix scopes both names to the current session, so a launch in another user
        /// session does not find this instance.
        /// </summary>
        public const string MutexName = @"Local\DropToPhone.SingleInstance";
        public const string ShowEventName = @"Local\DropToPhone.ShowWindow";

        private Mutex _mutex;
        private EventWaitHandle _showEvent;
        private CancellationTokenSource _showLoopCts;
        private NotifyIcon _tray;
        private TransferServer _server;
        private MainWindow _main;

        public bool IsQuitting { get; private set; }

        protected override async void OnStartup(StartupEventArgs e) {
            // Dispatcher exceptions are logged and marked handled so the app keeps running;
            // domain-level ones can only be logged; unobserved task faults are logged and marked
            // observed.
            DispatcherUnhandledException += (_, args) => { AppLog.Error("Dispatcher unhandled exception", args.Exception); args.Handled = true; };
            AppDomain.CurrentDomain.UnhandledException += (_, args) => AppLog.Error("Domain unhandled exception", args.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, args) => { AppLog.Error("Unobserved task exception", args.Exception); args.SetObserved(); };
            base.OnStartup(e);
            AppLog.Info("App starting");

            bool firstInstance;
            // Asking for initial ownership and reading firstInstance tells whether this process
            // created the mutex; a later process gets false and does not own it.
            _mutex = new Mutex(true, MutexName, out firstInstance);
            // Both the first and later processes open the same named event, which is how a later
            // launch reaches the running one.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

            if (!firstInstance) {
                // WPF single instance: the running copy is told to show itself, then we exit.
                AppLog.Info("Another instance is already running; signaling it to show");
                _showEvent.Set();
                Shutdown();
                return;
            }

            _server = new TransferServer();
            try {
                // The server has to start before the window is built, since MainWindow takes it;
                // on failure the user sees the port, the error and the log path, and the app shuts
                // down.
                await _server.StartAsync();
            } catch (Exception exception) {
                AppLog.Error("Server start failed", exception);
                System.Windows.MessageBox.Show(
                    "Could not start the local transfer server on port " + TransferServer.Port + ".\n\n" +
                    exception.Message + "\n\nLog: " + AppLog.FilePath,
                    "Casey's Drop to Phone", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            _main = new MainWindow(_server);
            _main.Show();

            _tray = CreateTrayIcon();

            _showLoopCts = new CancellationTokenSource();
            // WaitOne blocks, so the loop runs on a thread-pool thread; OnExit stops it through
            // this token.
            _ = Task.Run(() => ShowLoop(_showLoopCts.Token));
        }

        internal void Quit() {
            IsQuitting = true;
            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e) {
            _showLoopCts?.Cancel();
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            _server?.Dispose();
            _showEvent?.Dispose();
            if (_mutex != null) {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, as in a later instance that never got ownership; that case is
                // ignored.
                try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
                _mutex.Dispose();
            }
            base.OnExit(e);
        }

        // --- Tray ---------------------------------------------------------------

        private NotifyIcon CreateTrayIcon() {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Show window", null, (_, _) => ShowMain());
            menu.Items.Add("About", null, (_, _) => Dispatcher.Invoke(() => AboutWindow.ShowAbout(_main)));
            menu.Items.Add("Quit", null, (_, _) => Quit());

            var tray = new NotifyIcon {
                Icon = TrayIconFactory.Create(),
                Visible = true,
                Text = "Casey's Drop to Phone",
                ContextMenuStrip = menu
            };
            tray.DoubleClick += (_, _) => ShowMain();
            return tray;
        }

        internal void Balloon(string title, string text) {
            // Does nothing when no tray icon exists, for example after the server failed to start.
            _tray?.ShowBalloonTip(4000, title, text, ToolTipIcon.Info);
        }

        internal void ShowMainWindow() {
            ShowMain();
        }

        private void ShowMain() {
            if (_main is null) return;
            _main.Show();
            _main.WindowState = WindowState.Normal;
            // Setting Topmost on and then off lifts the window above others once without pinning
            // it there.
            _main.Topmost = true;
            _main.Activate();
            _main.Topmost = false;
        }

        // Background thread: a second instance sets the event by name; bring the window forward.
        private void ShowLoop(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                try {
                    // Waiting 500 ms at a time lets cancellation be noticed within about half a
                    // second; the auto-reset event clears itself on each wake, so one signal shows
                    // the window once.
                    if (_showEvent != null && _showEvent.WaitOne(500)) {
                        Dispatcher.Invoke(ShowMain);
                    }
                } catch (ObjectDisposedException) {
                    // OnExit may dispose the event while the loop is waiting, and the resulting
                    // exception ends the loop.
                    break;
                }
            }
        }
    }
}

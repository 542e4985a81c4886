using EvtaNia;
using EvtaNia.Resources;
using EvtaNia.Shared;
using EvtaNia.Shared.Handlers;
using EvtaNia.Shared.Helpers;
using EvtaNia.Shared.Settings;
using EvtaNia.ViewModels;
using EvtaNia.Views;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace EvtaNia
{
    public partial class App : Application
    {
        /// <summary>
        /// Set in OnStartup and used by the pipe listener and CheckAndLoadUrl; it stays null in a
        /// process that exits early as a second instance.
        /// </summary>
        private MainView _mainView = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="App"/> class.
        /// </summary>
        public App() : base()
        {
            // Logging is configured first so that the start line and the printer list below reach
            // the configured appenders.
            DI.Instance.Log.Configure();
            DI.Instance.Log.Info(string.Format(UI.Log_ApplicationStart, $"{SettingsManager.Instance.Version} ({RuntimeInformation.ProcessArchitecture})", OperatingSystemHelper.GetInfoString()));

            // Write to log list of printers installed localy
            DI.Instance.Log.Info("Loading printers...");
            foreach (var printer in PrinterHelper.GetPrinters())
                DI.Instance.Log.Info(printer.Name);

            new GlobalExceptionHandler(DI.Instance.Log);
            LocalizationHelper.SetLanguage(SettingsManager.Instance.LanguageCode);
        }

        /// <summary>
        /// Raises the <see cref="Application.Startup"/> event.
        /// </summary>
        /// <param name="e">A <see cref="StartupEventArgs"/> that contains the event data.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Check if there are multiple instances
            Process proc = Process.GetCurrentProcess();
            // The count includes this process, so a second instance sees 2 or more. Any process
            // with the same name counts, whatever executable it runs.
            int count = Process.GetProcesses().Where(p => p.ProcessName == proc.ProcessName).Count();
            // A start made through Restart is let through even while another process of this name
            // is still listed. The flag is cleared just below, so later starts are checked again.
            if (count > 1 && !SettingsManager.Instance.IsRestarting)
            {
                // Only the first argument is forwarded. The running instance asks the user before
                // loading it, and this process exits without showing a window.
                if (e.Args.Length > 0 && !string.IsNullOrEmpty(e.Args[0])) // Handle URL from another instance
                {
                    SendUrlToRunningInstance(e.Args[0]);
                    Current.Shutdown();
                }
                else // Notify user and exit
                {
                    DI.Instance.Navigation.ShowMessageDialog(new Models.MessageDialogModel() { Title = UI.App_Title, Message = UI.App_AlreadyRunning, IsCritical = false });
                    Current.Shutdown();
                }
                // Returning here skips the pipe listener and browser setup in a process that is
                // shutting down.
                return;
            }

            // Start normally
            SettingsManager.Instance.IsRestarting = false;

            // Start listening for incoming URLs
            Task.Run(() => ListenForUrls());

            // Browser setup runs before MainView is created and before any URL is loaded into it.
            DI.Instance.Browser.Configure();

            _mainView = new MainView() { DataContext = new MainViewModel() };
            // With OnMainWindowClose, closing _mainView ends the application even while other
            // windows are still open.
            base.ShutdownMode = ShutdownMode.OnMainWindowClose;
            Current.MainWindow = _mainView;
            _mainView.Show();

            // Automatically select the text of a textbox on focus
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TextBox), UIElement.PreviewMouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler(SelectivelyIgnoreMouseButton));
            // Select-all runs on keyboard focus and on double-click. Together with the
            // PreviewMouseLeftButtonDown handler, the first click into an unfocused box selects
            // its whole text instead of placing the caret.
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TextBox), UIElement.GotKeyboardFocusEvent, new System.Windows.RoutedEventHandler(SelectAllText));
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TextBox), System.Windows.Controls.Control.MouseDoubleClickEvent, new System.Windows.RoutedEventHandler(SelectAllText));

            base.OnStartup(e);

            // This runs after the window is shown, so LoadUrl acts on a view that already exists.
            CheckAndLoadUrl(e.Args);
        }

        #region SelectAllTextOnFocus

        /// <summary>
        /// The first click on an unfocused TextBox is consumed after focusing it. Otherwise the
        /// click would place the caret and undo the selection made on GotKeyboardFocus.
        /// </summary>
        private void SelectivelyIgnoreMouseButton(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Find the TextBox
            DependencyObject parent = e.OriginalSource as UIElement;
            // OriginalSource is usually an element inside the TextBox template, so the loop climbs
            // the visual tree until it reaches the TextBox or runs out of parents.
            while (parent != null && !(parent is System.Windows.Controls.TextBox))
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);

            if (parent != null)
            {
                System.Windows.Controls.TextBox? textBox = (System.Windows.Controls.TextBox)parent;
                if (!textBox.IsKeyboardFocusWithin)
                {
                    // If the text box is not focused, give it focus and
                    // stop further processing of this click event.
                    textBox.Focus();
                    e.Handled = true;
                }
            }
        }

        private void SelectAllText(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is System.Windows.Controls.TextBox textBox)
                textBox.SelectAll();
        }

        #endregion // SelectAllTextOnFocus

        /// <summary>
        /// cmd waits about one second (choice defaults to Y after /T 1) and then starts the entry
        /// assembly again. The current process is killed right after Process.Start, so normal
        /// shutdown handlers do not run.
        /// </summary>
        public static void Restart()
        {
            SettingsManager.Instance.IsRestarting = true;
            var startInfo = new ProcessStartInfo();
            startInfo.Arguments = $"/C choice /C Y /N /D Y /T 1 & START \"\" \"{System.Reflection.Assembly.GetEntryAssembly().Location}\"";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.CreateNoWindow = true;
            startInfo.FileName = "cmd.exe";
            Process.Start(startInfo);
            Process.GetCurrentProcess().Kill();
        }

        #region Incoming URLs

        /// <summary>
        /// This is the sending side of the pipe. Connect gives up after 1000 ms when no instance is
        /// listening, and any failure is only logged.
        /// </summary>
        private void SendUrlToRunningInstance(string url)
        {
            try
            {
                using (var client = new System.IO.Pipes.NamedPipeClientStream(".", "EvtaNiaPipe", System.IO.Pipes.PipeDirection.Out))
                {
                    client.Connect(1000); // Timeout 1 second

                    using (var writer = new System.IO.StreamWriter(client))
                    {
                        writer.WriteLine(url);
                        writer.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                DI.Instance.Log.Error("Error sending URL to running instance: " + ex.Message);
            }
        }

        /// <summary>
        /// This loop runs on a pool thread for the life of the process. Each pass serves one
        /// client, reads a single line, then disposes the server and creates a new one. Errors are
        /// logged and the loop continues.
        /// </summary>
        private void ListenForUrls()
        {
            while (true)
            {
                try
                {
                    using (var server = new System.IO.Pipes.NamedPipeServerStream("EvtaNiaPipe", System.IO.Pipes.PipeDirection.In))
                    {
                        server.WaitForConnection();

                        using (var reader = new System.IO.StreamReader(server))
                        {
                            string? url = reader.ReadLine();
                            if (!string.IsNullOrEmpty(url))
                            {
                                // Dispatcher.Invoke blocks this thread until the confirm dialog is
                                // answered. During that time no pipe server exists, so another
                                // sender's one-second Connect can time out.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    Window mainWindow = Application.Current.MainWindow;
                                    if (mainWindow.WindowState == WindowState.Minimized)
                                    {
                                        mainWindow.WindowState = WindowState.Normal;
                                    }
                                    mainWindow.Activate();

                                    // The resource text may contain a literal backslash-n
                                    // sequence, which is turned into a real line break here.
                                    var result = DI.Instance.Navigation.ShowConfirmDialog(new Models.MessageDialogModel() { Title = UI.App_Title, Message = string.Format(UI.App_OpenUrl, url).Replace("\\n", Environment.NewLine), IsCritical = false });
                                    if (result.HasValue && result.Value)
                                        _mainView.LoadUrl(url);
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DI.Instance.Log.Error("Named pipe error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// An empty argument list or an empty first argument loads nothing.
        /// </summary>
        private void CheckAndLoadUrl(string[] args)
        {
            if (args.Length > 0)
            {
                string? url = args[0];
                if (!string.IsNullOrEmpty(url))
                {
                    _mainView.LoadUrl(url);
                }
            }
        }

        #endregion
    }
}

using System.Windows;
using ImageBanUploader.Services;

namespace ImageBanUploader
{
    public partial class App : Application
    {
        /// <summary>
        /// Both names are machine-wide and must match in every running copy, or a second launch
        /// will not find the first.
        /// </summary>
        private const string SingleInstanceMutexName = "ImageBanUploader_SingleInstance_9F3D2A1B-4C7E-4E2A-9B1F-2D6E7A8C0F31";
        private const string ShowRequestEventName = "ImageBanUploader_ShowRequest_9F3D2A1B-4C7E-4E2A-9B1F-2D6E7A8C0F31";

        private System.Threading.Mutex? _singleInstanceMutex;
        private System.Threading.EventWaitHandle? _showRequestEvent;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherUnhandledException += OnDispatcherUnhandledException;

            // Single-instance guard: only one process may own the tray.
            var instanceMutex = new System.Threading.Mutex(true, SingleInstanceMutexName, out bool createdNew);
            if (!createdNew)
            {
                // Another instance is already running — ask it to surface and exit.
                try
                {
                    // The first instance creates this event only after taking the mutex, so in
                    // that gap this throws and the show request is dropped.
                    using var showEvent = System.Threading.EventWaitHandle.OpenExisting(ShowRequestEventName);
                    showEvent.Set();
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException)
                {
                }
                // Disposed without ReleaseMutex because this process never acquired ownership.
                instanceMutex.Dispose();
                Shutdown();
                return;
            }
            _singleInstanceMutex = instanceMutex;

            // We own the instance — create the event the tray window will listen to.
            _showRequestEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowRequestEventName);

            ServiceLocator.Initialize();

            // One-time default: start with Windows enabled, exactly once per install.
            if (!AppConfig.Instance.StartupDefaultApplied)
            {
                StartupService.SetEnabled(true, out _);
                // Set even if enabling failed, so the default is never retried and a later user
                // choice is not overridden.
                AppConfig.Instance.StartupDefaultApplied = true;
                AppConfig.Instance.Save();
            }

            // Create the window WITHOUT showing it.
            var mainWindow = new MainWindow();

            // Ensure the WPF window handle exists before any show request is handled.
            new System.Windows.Interop.WindowInteropHelper(mainWindow).EnsureHandle();

            // Listen for "show window" requests from second instances.
            var thread = new System.Threading.Thread(() => ListenForShowRequests(mainWindow)) { IsBackground = true };
            thread.Start();
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(
                "Произошла непредвиденная ошибка:\n" + e.Exception.Message + "\n\nПрограмма продолжит работу.",
                "ImageBan Uploader",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marks the exception handled so the app keeps running.
            e.Handled = true;
        }

        private void ListenForShowRequests(MainWindow mainWindow)
        {
            while (true)
            {
                _showRequestEvent!.WaitOne();
                // The listener runs off the UI thread, so the window is shown through the
                // dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    mainWindow.RequestShow(null);
                }));
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_singleInstanceMutex != null)
            {
                // ReleaseMutex must run on the thread that took the mutex in OnStartup, otherwise
                // it throws.
                _singleInstanceMutex.ReleaseMutex();
                _singleInstanceMutex.Dispose();
            }
            base.OnExit(e);
        }
    }
}

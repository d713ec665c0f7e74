/*
 * Only one copy runs per machine, enforced by a named Global mutex: the copy that creates it loads
 * the window from embedded XAML and runs the WPF app, while a later launch signals a per-user
 * named event and exits. The running copy waits on that event from the thread pool and marshals
 * each signal to the UI thread to show the tray window.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Quiet start applies only when the sole argument is exactly this flag.
        var startup = args.Length == 1 && args[0] == "--startup";
        bool ownsInstance;
        Mutex instance;
        try
        {
            instance = new Mutex(true, @"Global\CalneRio.Active", out ownsInstance);
        }
        catch (UnauthorizedAccessException)
        {
            // Opening the Global mutex is refused when another account holds it; a quiet start
            // exits without a message.
            if (!startup)
                MessageBox.Show("سكانوكس مفتوح بحساب Windows آخر على هذا اللابتوب.");
            return;
        }

        using (instance)
        using (var identity = WindowsIdentity.GetCurrent())
        using (var showWindow = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Scanox.ShowWindow." + identity.User.Value))
        {
            if (ownsInstance)
                RunWindow(args, startup, showWindow);
            else if (!startup)
                showWindow.Set();
        }
    }

    private static void RunWindow(string[] args, bool startup, EventWaitHandle showWindow)
    {
        // Closing the window does not end Run; only an explicit shutdown does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Window window;
        using (var stream = typeof(Program).Assembly.GetManifestResourceStream("MainWindow.xaml"))
        {
            window = (Window)XamlReader.Load(stream);
        }
        app.MainWindow = window;
        using (var tray = new TrayWindow(window))
        {
            var reader = new ReaderWindow(window, null);
            if (args.Length == 1 && args[0] == "--restore-scan" && Console.IsInputRedirected)
            {
                using (var input = new BinaryReader(Console.OpenStandardInput()))
                {
                    // Reading one byte past the limit exposes oversized input: 8193 bytes returned
                    // means too big, so it is ignored, as is empty input.
                    var payload = input.ReadBytes(8 * 1024 + 1);
                    if (payload.Length > 0 && payload.Length <= 8 * 1024)
                        reader.RestoreScan(payload);
                }
            }

            // Queued now, it runs once Run starts the dispatcher.
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!startup)
                    tray.Show();
                reader.Start(tray.Exit);
            }));
            // Not executing only once, and the event auto-resets, so every later launch shows the
            // window again.
            var registration = ThreadPool.RegisterWaitForSingleObject(
                showWindow,
                (_, timedOut) => window.Dispatcher.BeginInvoke(new Action(tray.Show)),
                null,
                Timeout.Infinite,
                false);
            try
            {
                app.Run();
            }
            finally
            {
                // Stops callbacks before the event handle is disposed.
                registration.Unregister(null);
            }
        }
    }
}

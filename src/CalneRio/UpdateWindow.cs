/*
 * Runs a bundled update engine as a child process and drives the panel's status text and single
 * action button from the engine's replies. Start copies the engine to a per-user folder, launches
 * it with redirected pipes and runs a fixed startup sequence of requests. Request writes one JSON
 * line per call and parks a completion source under a fresh id. Receive, on the UI thread,
 * resolves that source and renders any newer state. Render, UpdateButton, RunAction and the
 * Closing handler all read the shared phase, busy and closing flags, and StopEngine fails every
 * outstanding request before killing and deleting the copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace CalneRio
{
    internal sealed class UpdateWindow
    {
        private readonly Window window;
        private readonly Button action;
        private readonly TextBlock status;
        private readonly TextBlock version;
        private readonly TabItem tab;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Maps request id to the awaiting caller. It is touched only on the UI thread, which is
        /// why it needs no lock.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly string installDirectory;
        private Process engine;
        private string stagedEngine;
        private string phase;
        private int requestId;
        /// <summary>
        /// Starts at -1 so that the first snapshot is accepted even when its revision is 0.
        /// </summary>
        private int lastRevision = -1;
        private bool busy;
        private bool closing;
        private bool canDownload;
        private bool checkingStartup;
        private bool mandatory;
        private Action exit;
        /// <summary>
        /// True while the startup check is still running or while the last known state demands an
        /// update before further use.
        /// </summary>
        internal bool BlocksReading { get { return checkingStartup || mandatory; } }

        internal UpdateWindow(Window window)
        {
            this.window = window;
            tab = (TabItem)window.FindName("UpdatesTab");
            action = (Button)window.FindName("UpdateAction");
            status = (TextBlock)window.FindName("UpdateStatus");
            version = (TextBlock)window.FindName("InstalledVersion");
            // Removing a trailing separator keeps the path from ending in a backslash, which would
            // escape the closing quote when the path is passed quoted on the command line in
            // Start.
            installDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName.TrimEnd(Path.DirectorySeparatorChar);
            // The startup check counts as pending only when the engine file ships beside the app.
            // Without it, Start shows a notice and reading is never blocked.
            checkingStartup = File.Exists(Path.Combine(installDirectory, "upd_engine.exe"));
            action.Click += RunAction;
            window.Closing += Close;
            // Runs after the Closing handler has let the window close, and releases the process
            // and the copied executable.
            window.Closed += delegate { StopEngine(); };
        }

        internal async void Start(Action exit)
        {
            this.exit = exit;
            if (!checkingStartup)
            {
                status.Text = "خدمة التحديث غير مضمّنة في هذه النسخة.";
                return;
            }
            busy = true;
            status.Text = "جارٍ التحقق من التحديثات…";
            try
            {
                // The engine runs from a copy under local application data, so the file in the
                // install directory is not held open by the running process.
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalneRio", "update-engine");
                Directory.CreateDirectory(directory);
                // The GUID in N format gives each run its own file name, so a copy left behind by
                // an earlier run never collides with this one.
                stagedEngine = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Path.Combine(installDirectory, "upd_engine.exe"), stagedEngine);
                using (Process app = Process.GetCurrentProcess())
                {
                    ProcessStartInfo start = new ProcessStartInfo(stagedEngine, "\"" + installDirectory + "\" " + app.Id.ToString(CultureInfo.InvariantCulture))
                    {
                        WorkingDirectory = directory,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    engine = new Process { StartInfo = start, EnableRaisingEvents = true };
                    // Output events arrive on a pool thread and are marshalled to the dispatcher
                    // because Receive touches controls and pending. Null data marks the end of the
                    // stream and is dropped.
                    engine.OutputDataReceived += (process, data) => { if (data.Data != null) window.Dispatcher.BeginInvoke(new Action(delegate { Receive(data.Data); })); };
                    engine.Exited += (process, args) => window.Dispatcher.BeginInvoke(new Action(EngineExited));
                    engine.Start();
                    engine.BeginOutputReadLine();
                    // Standard error is read but never handled, which keeps its pipe drained so
                    // the engine does not stall on a full buffer.
                    engine.BeginErrorReadLine();
                }
                Task snapshot = Request("getStatus");
                Task completed = await Task.WhenAny(snapshot, Task.Delay(15000));
                // If no reply arrives within 15 seconds, StopEngine fails the pending request, so
                // the following await throws IOException and lands in the catch.
                if (!ReferenceEquals(completed, snapshot)) StopEngine();
                await snapshot;
                // phase was set by Render while the getStatus reply was being received.
                if (phase == "awaitingHealthConfirmation") await Request("confirmHealthy");
                Dictionary<string, object> startup = await Request("evaluateStartupGate");
                Dictionary<string, object> result = Object(startup, "result");
                // Render may change this again later, from the blocksApplication field of any
                // newer snapshot.
                mandatory = BooleanValue(result, "blocked");
                if (mandatory) ((TabControl)window.FindName("MainTabs")).SelectedItem = tab;
                await Request("initialize");
            }
            catch (Exception ex)
            {
                // Only I/O, process and access failures are shown to the user. Any other exception
                // is rethrown from this async void method.
                if (!(ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is Win32Exception)) throw;
                status.Text = "تعذّر بدء التحقق من التحديثات.";
                // An engine that is still running is kept so the button can retry. Otherwise the
                // process and its copy are cleaned up.
                if (engine == null || !EngineRunning()) StopEngine();
            }
            finally
            {
                // Clearing this flag means BlocksReading depends on mandatory alone from now on.
                checkingStartup = false;
                busy = false;
                UpdateButton();
            }
        }

        private async void RunAction(object sender, RoutedEventArgs e)
        {
            // Ignores the click while another action is in flight, while the window is closing, or
            // when there is no live engine.
            if (busy || closing || !EngineRunning()) return;
            busy = true;
            UpdateButton();
            try
            {
                if (phase == "readyToInstall")
                {
                    Dictionary<string, object> result = await Request("install");
                    // A started install marks the window as closing before exit is invoked, so the
                    // Closing handler will not ask the engine again. A superseded result only
                    // leaves the status that the latest snapshot already rendered.
                    if (Text(result, "result") == "started") { closing = true; exit(); }
                    else if (Text(result, "result") != "superseded") status.Text = "تعذّر تثبيت التحديث. حاول مجدداً.";
                }
                else if (canDownload) await Request("startDownload");
                else await Request("checkForUpdates");
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is InvalidOperationException)) throw;
                status.Text = "تعذّر إكمال التحديث. حاول مجدداً.";
            }
            finally
            {
                busy = false;
                UpdateButton();
            }
        }

        private async void Close(object sender, CancelEventArgs e)
        {
            // Runs the shutdown notice only on the first close attempt. The second call to
            // window.Close below arrives with closing already true and goes through.
            if (e.Cancel || closing || !EngineRunning()) return;
            e.Cancel = true;
            closing = true;
            try
            {
                Task<Dictionary<string, object>> shutdown = Request("onAppClosing");
                // Waits at most 1.5 seconds for the engine to acknowledge. After a timeout the
                // reply is no longer awaited.
                if (ReferenceEquals(await Task.WhenAny(shutdown, Task.Delay(1500)), shutdown)) await shutdown;
            }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            window.Close();
        }

        private bool EngineRunning()
        {
            // HasExited throws InvalidOperationException when no process is associated with the
            // object, and that case counts as not running.
            try { return engine != null && !engine.HasExited; }
            catch (InvalidOperationException) { return false; }
        }

        private async Task<Dictionary<string, object>> Request(string method)
        {
            if (!EngineRunning()) throw new IOException("Update engine is unavailable.");
            // Ids increase from 1 for each request. For example, the first call writes the line
            // {"id":1,"method":"getStatus"}.
            int id = ++requestId;
            // Running continuations asynchronously keeps a completing caller from removing its
            // entry from pending while EngineExited or StopEngine is still enumerating that
            // dictionary.
            TaskCompletionSource<Dictionary<string, object>> response = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending.Add(id, response);
            try
            {
                engine.StandardInput.WriteLine(json.Serialize(new { id, method }));
                return await response.Task;
            }
            finally
            {
                // The entry is removed whether the request succeeded, failed or the write threw.
                pending.Remove(id);
            }
        }

        private void Receive(string line)
        {
            // Lines longer than 2,097,152 characters are dropped without being parsed.
            if (line.Length > 1024 * 1024 * 2) return;
            Dictionary<string, object> message;
            try { message = json.Deserialize<Dictionary<string, object>>(line); }
            catch (ArgumentException) { return; }
            catch (InvalidOperationException) { return; }
            Dictionary<string, object> snapshot = Object(message, "snapshot");
            object revision;
            // Only integer revisions at least as new as the last one are rendered, so an
            // out-of-order older snapshot cannot roll the display back. An equal revision renders
            // again.
            if (snapshot != null && snapshot.TryGetValue("revision", out revision) && revision is int && (int)revision >= lastRevision)
            {
                lastRevision = (int)revision;
                Render(Object(snapshot, "status"));
            }
            object idValue;
            TaskCompletionSource<Dictionary<string, object>> source;
            // Messages without a known integer id, such as unsolicited state pushes, only update
            // the display.
            if (message != null && message.TryGetValue("id", out idValue) && idValue is int && pending.TryGetValue((int)idValue, out source))
            {
                // A reply that carries no snapshot object fails the request. Otherwise the caller
                // receives the snapshot, and callers read their result field from it.
                if (snapshot == null) source.TrySetException(new IOException("Update engine request failed.")); else source.TrySetResult(snapshot);
            }
        }

        private void Render(Dictionary<string, object> state)
        {
            phase = Text(state, "phase");
            // Download is offered only when the state names a target version and the phase is one
            // from which a download can start or resume.
            canDownload = Object(state, "target") != null && (phase == "updateAvailable" || phase == "paused" || phase == "mandatoryUpdateRequired" || phase == "waitingForNetwork" || phase == "waitingForWifi");
            mandatory = BooleanValue(state, "blocksApplication");
            string installed = Text(state, "installedVersion");
            version.Text = installed == null ? "" : "النسخة الحالية " + installed;
            switch (phase)
            {
                case "checking": status.Text = "جارٍ التحقق من التحديثات…"; break;
                case "upToDate": status.Text = "النسخة الحالية محدّثة."; break;
                case "mandatoryUpdateRequired": status.Text = "يلزم تثبيت التحديث لمتابعة استخدام القارئ."; break;
                case "updateAvailable": status.Text = "يتوفر تحديث " + Text(Object(state, "target"), "versionName"); break;
                case "downloading": status.Text = "جارٍ تنزيل التحديث…"; break;
                case "verifying":
                case "reconstructing": status.Text = "جارٍ التحقق من ملفات التحديث…"; break;
                case "readyToInstall": status.Text = "التحديث جاهز للتثبيت."; break;
                case "installing":
                case "awaitingRestart": status.Text = "جارٍ تثبيت التحديث…"; break;
                case "waitingForNetwork":
                case "waitingForWifi": status.Text = "بانتظار الاتصال بالشبكة."; break;
                case "failed":
                case "releaseRevoked":
                case "recoveryRequired": status.Text = "تعذّر إكمال التحديث. تحقق من توفر إصدار آخر."; break;
                default: status.Text = "يمكنك التحقق من توفر تحديث."; break;
            }
            UpdateButton();
        }

        private void UpdateButton()
        {
            // Install takes precedence over download, and download takes precedence over check.
            action.Content = phase == "readyToInstall" ? "تثبيت وإعادة التشغيل" : canDownload ? "تنزيل التحديث" : "التحقق من التحديثات";
            // The button stays disabled during every phase in which the engine is already working.
            action.IsEnabled = EngineRunning() && !busy && !closing && phase != "checking" && phase != "downloading" && phase != "verifying" && phase != "reconstructing" && phase != "revalidating" && phase != "installing" && phase != "awaitingRestart";
        }

        private void EngineExited()
        {
            // Fails every outstanding request, so awaiting code in Start, RunAction or Close sees
            // an IOException.
            foreach (TaskCompletionSource<Dictionary<string, object>> source in pending.Values)
                source.TrySetException(new IOException("Update engine exited."));
            if (!closing)
            {
                status.Text = "توقّفت خدمة التحديث. أعد فتح التطبيق للمحاولة.";
                UpdateButton();
            }
        }

        private void StopEngine()
        {
            foreach (TaskCompletionSource<Dictionary<string, object>> source in pending.Values)
                source.TrySetException(new IOException("Update engine is stopping."));
            if (engine != null)
            {
                try
                {
                    if (EngineRunning())
                    {
                        // Closing standard input lets the engine see end of input. It then gets
                        // 300 ms to exit before it is killed, with another 300 ms wait after the
                        // kill.
                        engine.StandardInput.Close();
                        if (!engine.WaitForExit(300)) { engine.Kill(); engine.WaitForExit(300); }
                    }
                }
                catch (IOException) { }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
                engine.Dispose();
                // Setting the field to null makes later calls, such as the Closed handler after a
                // startup timeout, skip the process block.
                engine = null;
            }
            if (stagedEngine != null)
            {
                // A copy that cannot be deleted is simply left in place. Each run writes a new
                // name, so the leftover does not interfere.
                try { File.Delete(stagedEngine); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static Dictionary<string, object> Object(Dictionary<string, object> source, string key)
        {
            object value;
            // Returns null when the source is null, the key is missing, or the value is not a
            // nested JSON object.
            return source != null && source.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        private static string Text(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value as string : null;
        }

        private static bool BooleanValue(Dictionary<string, object> source, string key)
        {
            object value;
            // Returns true only for a JSON true. A missing key, a null value or any non-boolean
            // value yields false.
            return source != null && source.TryGetValue(key, out value) && value is bool && (bool)value;
        }
    }
}

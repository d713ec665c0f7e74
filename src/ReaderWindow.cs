/*
 * Runs the scanner window: it connects to a USB serial reader, turns the bytes or typed text it
 * receives into readings, and shows, records, copies and types them into the window that was
 * active when each scan began. Reading is gated by a laptop license that is loaded from a session
 * file next to the settings file and refreshed online. A 2-second timer reconnects the reader and
 * refreshes the license, while a 30 ms timer drains the open port into SerialScanBuffer. That
 * buffer calls back into ShowReading, ShowDocument or ShowBinaryReading. The flags opening,
 * changingSession and closed keep the async handlers from overlapping or acting after the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;
using CalneRio;

internal sealed class ReaderWindow
{
    readonly Window window;
    readonly ObservableCollection<Reading> readings = new ObservableCollection<Reading>();
    readonly SerialScanBuffer serialBuffer = new SerialScanBuffer();
    /// <summary>
    /// Reused read buffer; each tick reads at most 4096 bytes per call, so larger backlogs are
    /// drained in several passes of the loop in ReceiveSerial.
    /// </summary>
    readonly byte[] serialChunk = new byte[4096];
    readonly ComboBox portPicker;
    readonly ComboBox baudPicker;
    readonly Button connectionButton;
    readonly Button copyButton;
    readonly TextBlock status;
    readonly TextBlock waiting;
    readonly TextBlock inputHint;
    readonly TextBlock emptyHistory;
    readonly TextBlock resultTitle;
    readonly Grid resultBody;
    readonly ScrollViewer fieldScroll;
    readonly ItemsControl fields;
    readonly TextBox latest;
    readonly TextBox scanInput;
    readonly TabControl mainTabs;
    readonly TabItem activationTab;
    readonly TextBox scannerKey;
    readonly Button activateLaptop;
    readonly Button signOutLaptop;
    readonly TextBlock activationStatus;
    readonly string activationPath;
    readonly FillEditor fillEditor;
    readonly UpdateWindow updater;
    readonly DispatcherTimer receiveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
    readonly DispatcherTimer reconnectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
    SerialPort serial;
    EvnevioStartup.UsbReader connectedReader;
    ScannerLicense license;
    /// <summary>
    /// Data handed over by RestoreScan; it is held until the next successful OpenPort, which
    /// dispatches it once and clears it.
    /// </summary>
    byte[] pendingRestore;
    /// <summary>
    /// copyValue and binaryReading are never both set by the Show methods; CopyReading uses
    /// whichever one is non-null.
    /// </summary>
    string copyValue;
    byte[] binaryReading;
    /// <summary>
    /// Window that was active when the first bytes of the current serial scan arrived; FillAsync
    /// types the result there.
    /// </summary>
    IntPtr scanTarget;
    bool closed;
    bool opening;
    bool autoReconnect;
    /// <summary>
    /// True while an activation or sign-out request is in flight; OpenPort, the reconnect tick and
    /// CanRead all back off while it is set.
    /// </summary>
    bool changingSession;

    public ReaderWindow(Window window, string settingsPath = null)
    {
        this.window = window;
        portPicker = (ComboBox)window.FindName("Port");
        baudPicker = (ComboBox)window.FindName("Baud");
        connectionButton = (Button)window.FindName("Connection");
        copyButton = (Button)window.FindName("Copy");
        status = (TextBlock)window.FindName("Status");
        waiting = (TextBlock)window.FindName("Waiting");
        inputHint = (TextBlock)window.FindName("InputHint");
        emptyHistory = (TextBlock)window.FindName("EmptyHistory");
        resultTitle = (TextBlock)window.FindName("ResultTitle");
        resultBody = (Grid)window.FindName("ResultBody");
        fieldScroll = (ScrollViewer)window.FindName("FieldScroll");
        fields = (ItemsControl)window.FindName("Fields");
        latest = (TextBox)window.FindName("Latest");
        scanInput = (TextBox)window.FindName("ScanInput");
        mainTabs = (TabControl)window.FindName("MainTabs");
        activationTab = (TabItem)window.FindName("ActivationTab");
        scannerKey = (TextBox)window.FindName("ScannerKey");
        activationStatus = (TextBlock)window.FindName("ActivationStatus");
        activateLaptop = (Button)window.FindName("ActivateLaptop");
        signOutLaptop = (Button)window.FindName("SignOutLaptop");
        ((TextBlock)window.FindName("LaptopName")).Text = Environment.MachineName;
        ((DataGrid)window.FindName("History")).ItemsSource = readings;

        // The session file is stored in the same folder as the fill settings, whether a custom
        // settingsPath was passed or the default per-user path is used.
        string defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalneRio", "fill-settings.xml");
        fillEditor = new FillEditor(window, settingsPath ?? defaultPath);
        updater = new UpdateWindow(window);
        activationPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsPath ?? defaultPath)), "laptop-dev.session");
        string activationMessage = null;
        // A load failure leaves license null and only sets a message; ActivateLaptop then refuses
        // to create a new session while the unreadable file still exists.
        try { license = ScannerLicense.Load(activationPath); }
        catch (Exception error) when (SessionFileError(error)) { activationMessage = "تعذّرت قراءة جلسة التفعيل المحفوظة."; }
        // An inactive or missing license opens the activation tab, because reading is blocked
        // until activation completes.
        if (license == null || !license.IsActive) mainTabs.SelectedItem = activationTab;
        SetActivationState(activationMessage ?? (
            !ScannerLicense.IsConfigured ? "هذه النسخة بحاجة إلى إعداد مفتاح التحقق من BELVONEX." :
            license == null ? "أدخل رمز التفعيل الذي استلمته." :
            license.IsSigningOut ? "أعد محاولة تسجيل الخروج لتحرير الرخصة." :
            license.IsActive ? "الجلسة محفوظة لهذا اللابتوب." : "أعد محاولة التفعيل أو ألغِ الطلب."));
        activateLaptop.Click += ActivateLaptop;
        signOutLaptop.Click += SignOutLaptop;

        var bauds = new[] { 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        baudPicker.ItemsSource = bauds;
        // A saved baud rate outside the fixed list falls back to 9600.
        baudPicker.SelectedItem = bauds.Contains(fillEditor.SavedBaud) ? fillEditor.SavedBaud : 9600;
        portPicker.Text = fillEditor.SavedPort ?? string.Empty;
        RefreshPorts();
        portPicker.DropDownOpened += (sender, e) => RefreshPorts();
        connectionButton.Click += ToggleConnection;
        receiveTimer.Tick += ReceiveSerial;
        reconnectTimer.Tick += TryAutomaticConnection;
        fillEditor.StartupChanged += ApplyStartupConnection;
        copyButton.Click += CopyReading;
        scanInput.PreviewKeyDown += SubmitKeyboardScan;
        scanInput.TextChanged += (sender, e) => inputHint.Visibility = scanInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        window.ContentRendered += (sender, e) => FocusScanInput();
        // closed is set first so that async continuations still pending in OpenPort,
        // ActivateLaptop and SignOutLaptop see it and stop touching the port and UI.
        window.Closed += (sender, e) => { closed = true; reconnectTimer.Stop(); CloseSerial(); };
    }

    internal void Start(Action exit)
    {
        // ApplyStartupConnection reads fillEditor's startup settings, so it runs last.
        fillEditor.InitializeStartup();
        updater.Start(exit);
        ApplyStartupConnection();
    }

    void RefreshPorts()
    {
        string current = portPicker.Text.Trim();
        // Sorting by length first gives numeric order for COM names: COM2 comes before COM10
        // instead of after it.
        string[] names = SerialPort.GetPortNames().OrderBy(name => name.Length).ThenBy(name => name).ToArray();
        portPicker.ItemsSource = names;
        // Text the user typed is kept; otherwise COM3 is preferred if present, then the first
        // port, else empty.
        portPicker.Text = current.Length > 0 ? current
            : names.FirstOrDefault(name => name == "COM3") ?? names.FirstOrDefault() ?? string.Empty;
        if (portPicker.Text.Length == 0) SetStatus("اكتب رقم المنفذ أو وصّل القارئ");
    }

    async void ToggleConnection(object sender, RoutedEventArgs e)
    {
        // A second click disconnects and turns off autoReconnect, so the 2-second timer will not
        // reopen the port.
        if (serial != null)
        {
            autoReconnect = false;
            CloseSerial();
            SetStatus("بانتظار الاتصال");
            FocusScanInput();
            return;
        }
        string portName = NormalizePort(portPicker.Text);
        if (portName == null)
        {
            SetStatus("أدخل منفذاً مثل 3 أو COM3");
            portPicker.Focus();
            return;
        }
        await OpenPort(portName, true);
        // After a manual connect succeeds, the reconnect policy is recomputed and the timer
        // restarted.
        if (serial != null) ApplyStartupConnection();
    }

    static string NormalizePort(string value)
    {
        // Accepts an optional COM prefix with optional spaces and 1–4 digits: "3" → COM3, "com 12"
        // → COM12. "COM0" and non-matching text give null. Four digits cannot overflow int.Parse.
        Match match = Regex.Match(value.Trim(), @"\A(?:COM\s*)?([0-9]{1,4})\z", RegexOptions.IgnoreCase);
        int number = match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        return number == 0 ? null : "COM" + number.ToString(CultureInfo.InvariantCulture);
    }

    void ApplyStartupConnection()
    {
        // Automatic reconnect is on when starting with Windows, when no port was saved yet, or
        // when a saved device identity can be used to find the reader again.
        autoReconnect = fillEditor.StartWithWindows || string.IsNullOrEmpty(fillEditor.SavedPort) ||
            !string.IsNullOrEmpty(fillEditor.SavedDevice);
        reconnectTimer.Start();
        // Runs once immediately rather than waiting for the first 2-second tick.
        TryAutomaticConnection(this, EventArgs.Empty);
    }

    async void TryAutomaticConnection(object sender, EventArgs e)
    {
        if (changingSession) return;
        // While connected, each tick only refreshes the license; CanRead then sees any loss of the
        // license on the next receive tick and closes the port.
        if (serial != null && license != null && !closed)
        {
            if (!await license.Refresh()) return;
        }
        else if (autoReconnect && !opening && !closed && serial == null)
        {
            string port;
            try { port = EvnevioStartup.FindPort(fillEditor.SavedPort, fillEditor.SavedDevice); }
            catch (UnauthorizedAccessException error) { SetStatus("تعذّر التعرّف على القارئ", error.Message); return; }
            catch (System.Security.SecurityException error) { SetStatus("تعذّر التعرّف على القارئ", error.Message); return; }
            catch (IOException error) { SetStatus("تعذّر التعرّف على القارئ", error.Message); return; }
            // No matching port means the reader is unplugged; the next tick tries again.
            if (port == null) { SetStatus("بانتظار توصيل القارئ"); return; }
            // Without an active license the found port is only shown in the picker, so the user
            // can connect after activating.
            if (license != null && license.IsActive) await OpenPort(port, false);
            else
            {
                portPicker.Text = port;
                SetStatus("فعّل هذا اللابتوب للبدء بالمسح");
            }
        }
    }

    EvnevioStartup.UsbReader FindReader(string port)
    {
        if (port == null) return null;
        // Access and I/O errors during device lookup are treated as "no reader", which OpenPort
        // reports as a missing reader.
        try { return EvnevioStartup.FindDevice(port); }
        catch (UnauthorizedAccessException) { return null; }
        catch (System.Security.SecurityException) { return null; }
        catch (IOException) { return null; }
    }

    static bool SessionFileError(Exception error)
    {
        // Used as an exception filter so only file, invalid-session, crypto, argument and state
        // errors from session handling are caught. Anything else still propagates.
        return error is IOException || error is UnauthorizedAccessException ||
            error is InvalidDataException || error is System.Security.SecurityException ||
            error is System.Security.Cryptography.CryptographicException ||
            error is ArgumentException || error is InvalidOperationException;
    }

    void SetActivationState(string message)
    {
        // Activation is allowed for a brand-new code (no license) or to retry a pending request.
        // It is not allowed while signing out, while a request runs, or when no verification key
        // is configured.
        bool canActivate = ScannerLicense.IsConfigured && !changingSession &&
            (license == null || (license.PendingCode != null && !license.IsSigningOut));
        activateLaptop.IsEnabled = canActivate;
        scannerKey.IsEnabled = canActivate;
        // Once a license exists, its pending code is kept there, so the key box becomes read-only.
        scannerKey.IsReadOnly = license != null;
        signOutLaptop.IsEnabled = !changingSession && license != null;
        signOutLaptop.Visibility = license == null ? Visibility.Collapsed : Visibility.Visible;
        // A license that is neither active nor signing out is a pending request, so the button
        // cancels it instead of signing out.
        signOutLaptop.Content = license != null && !license.IsActive && !license.IsSigningOut ?
            "إلغاء طلب التفعيل" : "تسجيل الخروج";
        activationStatus.Text = message;
    }

    async void ActivateLaptop(object sender, RoutedEventArgs e)
    {
        // Already active or mid sign-out: there is nothing to activate.
        if (changingSession || (license != null && (license.IsActive || license.IsSigningOut))) return;
        changingSession = true;
        SetActivationState("جارٍ التحقق من رمز التفعيل لدى BELVONEX…");
        string message = "تعذّر تفعيل اللابتوب. تحقق من اتصال BELVONEX ومن صلاحية الاشتراك.";
        try
        {
            ScannerLicense prepared = license;
            if (prepared == null)
            {
                // No license in memory but a file on disk means the earlier load failed; writing a
                // new session here would overwrite it, so this stops.
                if (File.Exists(activationPath))
                {
                    message = "تعذّرت قراءة الجلسة المحفوظة. أعد فتح التطبيق بحساب Windows المستخدم عند التفعيل.";
                    return;
                }
                prepared = ScannerLicense.Prepare(scannerKey.Text);
                if (prepared == null) { message = "أدخل رمز تفعيل لابتوب صالحاً من BELVONEX."; return; }
                // The prepared request is saved before contacting the server, so a pending
                // activation survives a crash or restart and can be retried.
                prepared.Save(activationPath);
                license = prepared;
                scannerKey.Clear();
            }
            // When an existing pending license is retried, prepared and license are the same
            // object, so CompleteActivation below acts on it.
            ScannerLicense.ActivationResult result = await prepared.Activate();
            if (result.Accepted)
            {
                license.CompleteActivation(activationPath);
                message = "تم تفعيل هذا اللابتوب.";
                autoReconnect = true;
            }
            else if (result.DeviceName != null)
                message = "هناك جلسة نشطة على اللابتوب «" + result.DeviceName +
                    "». سجّل الخروج من سكانوكس على ذلك الجهاز، ثم أعد محاولة التفعيل هنا.";
        }
        catch (Exception error) when (SessionFileError(error))
        {
            message = "تعذّر حفظ جلسة التفعيل أو التحقق منها. أعد المحاولة.";
        }
        finally
        {
            changingSession = false;
            if (!closed)
            {
                SetActivationState(message);
                // Successful activation immediately attempts to connect instead of waiting for the
                // next timer tick.
                if (license != null && license.IsActive) TryAutomaticConnection(this, EventArgs.Empty);
            }
        }
    }

    async void SignOutLaptop(object sender, RoutedEventArgs e)
    {
        if (changingSession || license == null) return;
        changingSession = true;
        // The port is closed and auto-reconnect turned off before the request, so no reading
        // happens during sign-out.
        autoReconnect = false;
        CloseSerial();
        SetStatus("بانتظار الاتصال");
        scannerKey.Clear();
        SetActivationState("جارٍ إنهاء الجلسة لدى BELVONEX…");
        string message = "تعذّر إنهاء الجلسة لدى BELVONEX. تحقق من الاتصال واضغط «تسجيل الخروج» مرة أخرى.";
        try
        {
            // The signing-out state is persisted before the network call, so a failure leaves the
            // session marked as signing out and the retry path stays available.
            license.BeginSignOut(activationPath);
            if (await license.SignOut())
            {
                // The file and in-memory license are removed only after the server confirms. A
                // false result keeps both, so the user can retry.
                File.Delete(activationPath);
                license = null;
                message = "انتهت هذه الجلسة. يمكن استخدام رمز التفعيل على لابتوب آخر.";
            }
        }
        catch (Exception error) when (SessionFileError(error))
        {
            message = "تعذّر إكمال تسجيل الخروج. أعد المحاولة من هذا اللابتوب.";
        }
        finally
        {
            changingSession = false;
            if (!closed) SetActivationState(message);
        }
    }

    async Task OpenPort(string portName, bool manual)
    {
        // opening stops a timer tick from starting a second open while this one awaits the license
        // refresh or Task.Run.
        if (opening || serial != null || closed || changingSession) return;
        if (updater.BlocksReading)
        {
            SetStatus("راجع حالة التحديث قبل استخدام القارئ");
            return;
        }
        if (license == null || !license.IsActive)
        {
            SetStatus("فعّل هذا اللابتوب للبدء بالمسح");
            if (manual) mainTabs.SelectedItem = activationTab;
            return;
        }
        EvnevioStartup.UsbReader candidateDevice = FindReader(portName);
        if (candidateDevice == null)
        {
            SetStatus("وصّل قارئ الباركود في وضع USB Serial واختر منفذه");
            return;
        }
        opening = true;
        portPicker.Text = portName;
        // Read timeout of 30 ms matches the receive timer interval, so a blocked Read cannot stall
        // the UI thread for long.
        var candidate = new SerialPort(portName, (int)baudPicker.SelectedItem, Parity.None, 8, StopBits.One)
        {
            DtrEnable = true,
            ReadTimeout = 30
        };
        connectionButton.IsEnabled = false;
        portPicker.IsEnabled = false;
        baudPicker.IsEnabled = false;
        SetStatus("جارٍ الاتصال…");
        try
        {
            ScannerLicense openLicense = license;
            // The license is captured so that a sign-out or new activation during the await is
            // detected by reference comparison.
            if (!await openLicense.Refresh() || closed || license != openLicense)
            {
                SetStatus("تعذّر التحقق من الاشتراك لدى BELVONEX");
                return;
            }
            await Task.Run(() => candidate.Open());
            // The user or a sign-out may have disabled reconnecting while the port was opening;
            // the unused port is then disposed in finally.
            if (closed || (!manual && !autoReconnect)) return;
            // Conditions are checked again after the await because the reader, license or update
            // state may have changed meanwhile.
            if (!candidateDevice.IsPresent() || license != openLicense || !license.CanRead || updater.BlocksReading)
            {
                SetStatus("أُزيل القارئ أو توقّف تصريح اللابتوب");
                return;
            }
            connectedReader = candidateDevice;
            serial = candidate;
            connectionButton.Content = "قطع الاتصال";
            SetStatus("متصل بـ " + portName);
            receiveTimer.Start();
            fillEditor.RememberPort(portName, candidate.BaudRate, candidateDevice.Model);
            if (pendingRestore != null)
            {
                byte[] data = pendingRestore;
                pendingRestore = null;
                // Restored data goes through the non-serial callbacks, so it is shown and recorded
                // but not typed into another window.
                SerialScanBuffer.Dispatch(data, ShowRestoredReading, ShowBinaryReading, ShowRestoredDocument);
            }
        }
        catch (UnauthorizedAccessException error) { SetStatus("المنفذ مشغول أو الوصول مرفوض", error.Message); }
        catch (IOException error) { SetStatus("تعذّر فتح المنفذ", error.Message); }
        catch (InvalidOperationException error) { SetStatus("تعذّر فتح المنفذ", error.Message); }
        finally
        {
            // Any path that did not adopt the candidate (early return or exception) disposes it
            // and re-enables the pickers.
            if (!ReferenceEquals(serial, candidate))
            {
                candidate.Dispose();
                portPicker.IsEnabled = true;
                baudPicker.IsEnabled = true;
            }
            connectionButton.IsEnabled = true;
            opening = false;
            if (!closed && manual) FocusScanInput();
        }
    }

    bool CanRead()
    {
        if (closed || changingSession || updater.BlocksReading || serial == null || license == null ||
            !license.CanRead) return false;
        // Checked on every receive tick, so unplugging the reader closes the connection within
        // about 30 ms.
        return connectedReader.IsPresent();
    }

    void ReceiveSerial(object sender, EventArgs e)
    {
        if (!CanRead())
        {
            CloseSerial();
            SetStatus(updater.BlocksReading ? "يلزم التحديث لمتابعة القراءة" : "أُزيل القارئ أو توقّف تصريح اللابتوب");
            return;
        }
        try
        {
            int available = serial.BytesToRead;
            // The target window is captured only when a new scan starts (no pending bytes). This
            // way the whole scan is typed where the user was working when it began.
            if (available > 0 && !serialBuffer.HasPending) scanTarget = FillKeyboard.GetTarget();
            while (available > 0)
            {
                int read = serial.Read(serialChunk, 0, Math.Min(available, serialChunk.Length));
                if (read == 0) break;
                serialBuffer.Receive(serialChunk, read);
                available -= read;
            }
            // Called on every tick, even without new bytes, so that a scan is completed once the
            // line goes idle.
            serialBuffer.FlushAfterIdle(
                value => ShowReading(value, true),
                ShowBinaryReading,
                (fields, title) => ShowDocument(fields, title, true));
        }
        catch (TimeoutException) { }
        catch (IOException error) { LoseConnection(error); }
        catch (InvalidOperationException error) { LoseConnection(error); }
    }

    void LoseConnection(Exception error)
    {
        CloseSerial();
        SetStatus("انقطع الاتصال بالمنفذ", error.Message);
    }

    void CloseSerial()
    {
        receiveTimer.Stop();
        // Resetting drops any partial scan, so bytes from the old connection are never joined with
        // new ones.
        serialBuffer.Reset();
        // serial is cleared before disposing, so any code reached during disposal already sees the
        // connection as closed.
        SerialPort port = serial;
        serial = null;
        connectedReader = null;
        if (port != null)
        {
            try { port.Dispose(); }
            catch (IOException) { }
        }
        portPicker.IsEnabled = true;
        baudPicker.IsEnabled = true;
        connectionButton.Content = "اتصال";
    }

    void SetStatus(string message, string details = null)
    {
        status.Text = message;
        status.ToolTip = details;
    }

    void FocusScanInput()
    {
        if (mainTabs.SelectedIndex == 0 && scanInput.IsEnabled) scanInput.Focus();
    }

    void SubmitKeyboardScan(object sender, KeyEventArgs e)
    {
        // A scanner in keyboard mode ends a scan with Enter or Tab. Modifier combinations and
        // empty input are left to normal handling.
        if ((e.Key != Key.Return && e.Key != Key.Tab) || Keyboard.Modifiers != ModifierKeys.None || scanInput.Text.Length == 0) return;
        e.Handled = true;
        // Keyboard scans also require an active license and a connected reader; otherwise the
        // input is discarded and activation is shown.
        if (!CanRead()) { scanInput.Clear(); mainTabs.SelectedItem = activationTab; return; }
        ShowReading(scanInput.Text);
        scanInput.Clear();
    }

    void ShowReading(string value, bool fromSerial = false)
    {
        // The passport format is tried first, then generic ID fields; only text matching neither
        // is treated as a plain barcode.
        List<IdentityFields.Field> passport = IdentityFields.ReadSyrianPassport(value);
        if (passport != null)
        {
            ShowDocument(passport, "بيانات جواز السفر", fromSerial);
            return;
        }
        List<IdentityFields.Field> fieldsToShow = IdentityFields.Read(value);
        if (fieldsToShow.Count > 0)
        {
            ShowDocument(fieldsToShow, "بيانات الهوية", fromSerial);
            return;
        }
        binaryReading = null;
        copyValue = value;
        SetDocumentFields(null);
        // Shorter values get larger text: a 10-character code shows at 54, a 30-character one at
        // 32 and a 60-character one at 20.
        latest.FontSize = value.Length <= 15 ? 54 : value.Length <= 45 ? 32 : 20;
        latest.Text = value;
        latest.ScrollToHome();
        RecordReading(value);
        // Only serial scans are typed into another window; keyboard scans were already typed into
        // this one.
        if (fromSerial)
        {
            SendToActiveWindow(null, false, value);
        }
    }

    void ShowDocument(List<IdentityFields.Field> document, string title, bool fromSerial = false)
    {
        binaryReading = null;
        // Copy text has one "Label: Value" line per field, while the history row joins only the
        // values with " · ".
        copyValue = string.Join(Environment.NewLine, document.Select(field => field.Label + ": " + field.Value));
        latest.Text = string.Empty;
        SetDocumentFields(document, title);
        fieldScroll.ScrollToTop();
        RecordReading(string.Join(" · ", document.Select(field => field.Value)));
        // The passport flag is derived by comparing the title, so it depends on ShowReading
        // passing exactly this title for passports.
        if (fromSerial) SendToActiveWindow(document, title == "بيانات جواز السفر", null);
    }

    async void SendToActiveWindow(List<IdentityFields.Field> document, bool passport, string barcode)
    {
        // The connection is captured so FillAsync can stop typing if the port is replaced or
        // closed, or reading is no longer allowed.
        SerialPort connection = serial;
        await fillEditor.FillAsync(document, passport, barcode, scanTarget, () => ReferenceEquals(serial, connection) && CanRead());
    }

    void SetDocumentFields(List<IdentityFields.Field> fieldsToShow, string title = "آخر باركود")
    {
        bool hasFields = fieldsToShow != null;
        resultTitle.Text = title;
        // The result area and window minimum height grow for the field list: 177 and 685 with
        // fields, 86 and 650 for a single barcode.
        resultBody.Height = hasFields ? 177 : 86;
        window.MinHeight = hasFields ? 685 : 650;
        fields.ItemsSource = fieldsToShow;
        AutomationProperties.SetName(fields, title);
        fieldScroll.Visibility = hasFields ? Visibility.Visible : Visibility.Collapsed;
        latest.Visibility = hasFields ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Not shown immediately; OpenPort dispatches it after the next successful connection.
    /// </summary>
    public void RestoreScan(byte[] data) { pendingRestore = data; }

    void ShowBinaryReading(byte[] data)
    {
        binaryReading = data;
        copyValue = null;
        // SetDocumentFields makes latest visible, so it is hidden again below because binary data
        // has no text to show.
        SetDocumentFields(null);
        latest.Text = string.Empty;
        latest.Visibility = Visibility.Collapsed;
        // RecordReading resets the copy button label, so the binary-specific label is set after
        // it.
        RecordReading("بيانات ثنائية · " + data.Length + " بايت");
        waiting.Text = "تمت القراءة. يلزم مفكّك لصيغة البطاقة لعرض الحقول.";
        waiting.Visibility = Visibility.Visible;
        copyButton.Content = "نسخ البيانات";
    }

    void RecordReading(string value)
    {
        waiting.Visibility = Visibility.Collapsed;
        emptyHistory.Visibility = Visibility.Collapsed;
        copyButton.IsEnabled = true;
        copyButton.Content = "نسخ";
        // Newest reading is inserted at index 0 so the history grid lists it first; the time is
        // formatted invariantly as HH:mm:ss.
        readings.Insert(0, new Reading { Value = value, Time = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) });
    }

    void CopyReading(object sender, RoutedEventArgs e)
    {
        try
        {
            // Binary data is copied as Base64 text; the clipboard can be held by another process,
            // which raises ExternalException.
            Clipboard.SetText(binaryReading == null ? copyValue : Convert.ToBase64String(binaryReading));
            copyButton.Content = "تم النسخ";
        }
        catch (System.Runtime.InteropServices.ExternalException) { copyButton.Content = "أعد النسخ"; }
        FocusScanInput();
    }

    /// <summary>
    /// Adapters that call the display methods without the serial flag, so restored data is never
    /// typed into another window.
    /// </summary>
    void ShowRestoredReading(string value) { ShowReading(value); }
    void ShowRestoredDocument(List<IdentityFields.Field> fields, string title) { ShowDocument(fields, title); }

    /// <summary>
    /// Row type bound to the History grid; both values are plain strings already formatted for
    /// display.
    /// </summary>
    public sealed class Reading
    {
        public string Value { get; set; }
        public string Time { get; set; }
    }
}

/*
 * Drives the fill-order editor window and the typing run that follows each scan. The constructor
 * loads the settings once, looks up the named controls and wires every handler. Choosing a
 * document type runs ShowProfile, which copies that profile's steps into an observable list shown
 * by the recipe list. Every edit then goes through UpdateProfile, which writes the list back to
 * the current profile, refreshes the preview and buttons, and saves. FillAsync reads the same
 * settings to turn a scan into steps and types them into the target window. The flags
 * switchingProfile and syncingStartup mute handlers while code itself changes controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalneRio;

/// <summary>
/// Controls are found by name, so a control missing from the window leaves its field null and fails
/// at first use rather than here.
/// </summary>
internal sealed class FillEditor
{
    private readonly string settingsPath;
    private readonly FillSettings settings;
    private readonly ComboBox documentType, dateFormat, dateSource, paletteGroup;
    private readonly ListBox palette, recipe;
    private readonly Button addStep, moveUp, moveDown, removeStep, editText;
    private readonly TextBox literal;
    private readonly TextBlock preview, status;
    private readonly Window window;
    private readonly CheckBox startup;
    /// <summary>
    /// Replaced on every profile switch and bound to the recipe list; edits go to this collection
    /// and reach the profile only through UpdateProfile.
    /// </summary>
    private ObservableCollection<FillStep> steps;
    /// <summary>
    /// switchingProfile mutes the date-format and palette handlers during ShowProfile,
    /// syncingStartup mutes ToggleStartup while code sets the box, and filling marks a typing run
    /// in progress.
    /// </summary>
    private bool switchingProfile, syncingStartup, filling;

    internal FillEditor(Window window, string settingsPath)
    {
        this.window = window;
        this.settingsPath = settingsPath;
        string settingsStatus;
        // A load problem is reported through settingsStatus and shown only at the end, because the
        // status block is not looked up yet.
        settings = FillSettings.Load(settingsPath, out settingsStatus);
        documentType = (ComboBox)window.FindName("DocumentType");
        dateFormat = (ComboBox)window.FindName("DateFormat");
        dateSource = (ComboBox)window.FindName("DateSource");
        paletteGroup = (ComboBox)window.FindName("PaletteGroup");
        palette = (ListBox)window.FindName("Palette");
        recipe = (ListBox)window.FindName("Recipe");
        addStep = (Button)window.FindName("AddStep");
        moveUp = (Button)window.FindName("MoveUp");
        moveDown = (Button)window.FindName("MoveDown");
        removeStep = (Button)window.FindName("RemoveStep");
        editText = (Button)window.FindName("EditText");
        literal = (TextBox)window.FindName("LiteralText");
        preview = (TextBlock)window.FindName("Preview");
        status = (TextBlock)window.FindName("FillStatus");
        CheckBox enabled = (CheckBox)window.FindName("AutoFill");
        CheckBox regular = (CheckBox)window.FindName("RegularBarcodes");
        startup = (CheckBox)window.FindName("StartWithWindows");
        startup.Checked += ToggleStartup;
        startup.Unchecked += ToggleStartup;
        ((Button)window.FindName("ExportProfiles")).Click += delegate { ExportProfiles(); };
        ((Button)window.FindName("ImportProfiles")).Click += delegate { ImportProfiles(); };
        // The initial check states are set before the handlers are attached, so loading neither
        // saves nor changes the status.
        enabled.IsChecked = settings.Enabled;
        regular.IsChecked = settings.RegularBarcodes;
        // The plain-barcode option only matters while filling is on, so its box follows the
        // enabled box.
        regular.IsEnabled = settings.Enabled;
        RoutedEventHandler changeSettings = delegate
        {
            settings.Enabled = enabled.IsChecked == true;
            regular.IsEnabled = settings.Enabled;
            SetStatus(settings.Enabled ? "التعبئة التلقائية مفعّلة" : "التعبئة التلقائية متوقفة");
            Save();
        };
        enabled.Checked += changeSettings;
        enabled.Unchecked += changeSettings;
        RoutedEventHandler changeRegularBarcodes = delegate
        {
            settings.RegularBarcodes = regular.IsChecked == true;
            Save();
        };
        regular.Checked += changeRegularBarcodes;
        regular.Unchecked += changeRegularBarcodes;

        dateFormat.ItemsSource = FillCatalog.DateFormats;
        dateFormat.SelectionChanged += delegate
        {
            // ShowProfile sets this selection itself; without the guard, a stored format missing
            // from the catalog would be overwritten and saved with the first entry.
            if (switchingProfile || dateFormat.SelectedItem == null) return;
            CurrentProfile.DateFormat = (string)dateFormat.SelectedItem;
            Save();
        };
        paletteGroup.SelectedIndex = 0;
        paletteGroup.SelectionChanged += delegate { RefreshPalette(); };
        dateSource.DisplayMemberPath = "Content";
        dateSource.SelectionChanged += delegate { RefreshPalette(); };
        palette.SelectionChanged += delegate { RefreshButtons(); };
        palette.MouseDoubleClick += delegate(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click that lands on an item container adds a step; empty space does
            // nothing, and addStep's state repeats the add rules such as non-empty text.
            if (e.OriginalSource is DependencyObject
                && ItemsControl.ContainerFromElement(palette, (DependencyObject)e.OriginalSource) != null
                && addStep.IsEnabled)
                AddSelected();
        };
        recipe.SelectionChanged += delegate
        {
            FillStep selected = recipe.SelectedItem as FillStep;
            // Loading a text step's text into the box lets the edit button overwrite it.
            if (selected != null && selected.Action == FillAction.Text) literal.Text = selected.Text;
            RefreshButtons();
        };
        literal.TextChanged += delegate { RefreshButtons(); };
        literal.KeyDown += delegate(object sender, KeyEventArgs e)
        {
            // Enter adds only when the palette choice is a text step, so typing in the box never
            // adds other kinds of steps.
            if (e.Key == Key.Return && IsTextChoice && addStep.IsEnabled)
            {
                AddSelected();
                e.Handled = true;
            }
        };
        addStep.Click += delegate { AddSelected(); };
        moveUp.Click += delegate { MoveSelected(-1); };
        moveDown.Click += delegate { MoveSelected(1); };
        removeStep.Click += delegate
        {
            // The remove button is enabled only with a selection, so previous is at least 0;
            // afterwards the same position stays selected, or the new last item, or none (-1) when
            // the list empties.
            int previous = recipe.SelectedIndex;
            steps.RemoveAt(previous);
            recipe.SelectedIndex = Math.Min(previous, steps.Count - 1);
            UpdateProfile();
        };
        editText.Click += delegate
        {
            int selected = recipe.SelectedIndex;
            // The item is replaced rather than changed so the collection raises a change and the
            // caption redraws; replacing drops the selection, hence the reselect.
            steps[selected] = new FillStep
            {
                Action = FillAction.Text,
                Text = literal.Text
            };
            recipe.SelectedIndex = selected;
            UpdateProfile();
        };
        documentType.SelectionChanged += delegate { ShowProfile(); };
        // The profile handler is attached first so that this assignment runs ShowProfile and fills
        // every list.
        documentType.SelectedIndex = 0;
        // A load failure takes precedence over the enabled notice.
        if (settingsStatus != null) SetStatus("تعذّر تحميل ترتيب التعبئة", settingsStatus);
        else if (settings.Enabled && string.IsNullOrEmpty(status.Text)) SetStatus("التعبئة التلقائية مفعّلة");
    }

    /// <summary>
    /// Index 1 is the passport; any other index, including -1, means the identity card.
    /// </summary>
    private bool PassportSelected { get { return documentType.SelectedIndex == 1; } }
    private FillProfile CurrentProfile { get { return PassportSelected ? settings.Passport : settings.Identity; } }
    private bool IsTextChoice { get { return palette.SelectedItem is FillStep && ((FillStep)palette.SelectedItem).Action == FillAction.Text; } }
    internal string SavedPort { get { return settings.Port; } }
    internal string SavedDevice { get { return settings.UsbDevice; } }
    internal int SavedBaud { get { return settings.Baud; } }
    internal bool StartWithWindows { get { return startup.IsChecked == true; } }
    internal event Action StartupChanged;

    /// <summary>
    /// Unchanged connection details skip the save, so reconnecting does not rewrite the settings
    /// file.
    /// </summary>
    internal void RememberPort(string port, int baud, string usbDevice)
    {
        if (settings.Port == port && settings.Baud == baud && settings.UsbDevice == usbDevice) return;
        settings.Port = port;
        settings.Baud = baud;
        settings.UsbDevice = usbDevice;
        Save();
    }

    internal async Task FillAsync(List<IdentityFields.Field> fields, bool passport,
        string barcode, IntPtr target, Func<bool> connected)
    {
        // Nothing happens while filling is off, or for a plain barcode (fields null) while plain
        // barcodes are off.
        if (!settings.Enabled || fields == null && !settings.RegularBarcodes) return;
        // A scan during a run is dropped with a status message, not queued, so two runs never
        // interleave keystrokes.
        if (filling)
        {
            SetStatus("تمت القراءة أثناء تعبئة المسحة السابقة"); return;
        }
        List<FillStep> resolved;
        if (fields == null)
        {
            // A barcode with control characters is refused instead of typed; otherwise it becomes
            // a single literal text step.
            if (barcode.Any(Char.IsControl)) { SetStatus("تمت القراءة. الباركود يحتوي محارف تحكم"); return; }
            resolved = new List<FillStep>
            {
                new FillStep { Action = FillAction.Text, Text = barcode }
            };
        }
        else
        {
            FillProfile profile = passport ? settings.Passport : settings.Identity;
            string missing;
            // A null result means a field the profile needs was absent from the scan, named in
            // missing; an empty list means the profile has no steps.
            resolved = FillCatalog.Resolve(profile, fields, out missing);
            if (resolved == null)
            {
                SetStatus("الحقل غير موجود في القراءة: " + missing); return;
            }
            if (resolved.Count == 0)
            {
                SetStatus(passport ? "أضف ترتيب تعبئة لجواز السفر" : "أضف ترتيب تعبئة للهوية"); return;
            }
        }
        // Set only after every check passes and cleared in finally, so a failed send cannot block
        // later scans.
        filling = true;
        try
        {
            // The condition is passed as a delegate so it is evaluated whenever the sender calls
            // it, not once; it turns false when filling is switched off or connected reports
            // false. The returned text becomes the status.
            SetStatus(await FillKeyboard.SendAsync(target, resolved,
                delegate { return settings.Enabled && connected(); }));
        }
        finally { filling = false; }
    }

    private void ShowProfile()
    {
        // While set, the date-format and palette handlers ignore the changes below; RefreshPalette
        // runs once explicitly after the flag clears.
        switchingProfile = true;
        // A stored format not in the catalog shows the first entry, but the profile keeps its
        // stored value until the user picks one.
        dateFormat.SelectedItem = FillCatalog.DateFormats.Contains(CurrentProfile.DateFormat)
            ? CurrentProfile.DateFormat : FillCatalog.DateFormats[0];
        // Only the date fields of the current document type are offered; each item's Tag carries
        // the field that RefreshPalette reads.
        dateSource.ItemsSource = FillCatalog.Fields(PassportSelected)
            .Where(delegate(FillStep step) { return FillCatalog.IsDate(step.Field); })
            .Select(delegate(FillStep step)
            {
                return new ComboBoxItem { Content = step.Caption, Tag = step.Field };
            }).ToArray();
        dateSource.SelectedIndex = 0;
        literal.Clear();
        // A copy, so the profile's own list changes only when UpdateProfile replaces it.
        steps = new ObservableCollection<FillStep>(CurrentProfile.Steps);
        recipe.ItemsSource = steps;
        if (steps.Count > 0) recipe.ScrollIntoView(steps[0]);
        switchingProfile = false;
        RefreshPalette();
        RefreshPreview();
        RefreshButtons();
    }

    private void RefreshPalette()
    {
        if (switchingProfile) return;
        // Group 0 shows all three sets; 1, 2 and 3 show only fields, date parts of the chosen
        // source, or actions.
        int group = paletteGroup.SelectedIndex;
        ComboBoxItem selectedDate = dateSource.SelectedItem as ComboBoxItem;
        // With no date source selected, the parts are built from BirthDate.
        FillField sourceField = selectedDate == null ? FillField.BirthDate : (FillField)selectedDate.Tag;
        List<FillStep> models = new List<FillStep>();
        if (group == 0 || group == 1) models.AddRange(FillCatalog.Fields(PassportSelected));
        if (group == 0 || group == 2) models.AddRange(FillCatalog.Parts(sourceField));
        if (group == 0 || group == 3) models.AddRange(FillCatalog.Actions());
        // The source picker appears only for passports while parts are listed; for identity cards
        // it stays hidden and the parts use the entry ShowProfile selected.
        dateSource.Visibility = PassportSelected && (group == 0 || group == 2)
            ? Visibility.Visible : Visibility.Collapsed;
        palette.ItemsSource = models;
        // Preselecting the first model makes Add usable at once.
        palette.SelectedIndex = 0;
    }

    private void RefreshButtons()
    {
        int index = recipe.SelectedIndex;
        FillStep selected = recipe.SelectedItem as FillStep;
        bool isText = selected != null && selected.Action == FillAction.Text;
        // Literal text counts as ready only when non-empty and free of control characters, the
        // same rule FillAsync applies to plain barcodes.
        bool literalReady = literal.Text.Length > 0 && !literal.Text.Any(Char.IsControl);
        addStep.IsEnabled = palette.SelectedItem != null && (!IsTextChoice || literalReady);
        moveUp.IsEnabled = index > 0;
        // With 3 steps, index 0 disables up and index 2 disables down; -1 disables both.
        moveDown.IsEnabled = index >= 0 && index < recipe.Items.Count - 1;
        removeStep.IsEnabled = index >= 0;
        editText.IsEnabled = isText && literalReady;
    }

    private void AddSelected()
    {
        FillStep model = (FillStep)palette.SelectedItem;
        // A fresh step copied from the palette model keeps recipe entries independent of the
        // palette; the text is taken from the box.
        FillStep added = new FillStep
        {
            Action = model.Action,
            Field = model.Field,
            Format = model.Format,
            Text = model.Action == FillAction.Text ? literal.Text : null
        };
        steps.Add(added);
        recipe.SelectedItem = added;
        recipe.ScrollIntoView(added);
        UpdateProfile();
    }

    private void MoveSelected(int direction)
    {
        int index = recipe.SelectedIndex;
        // The buttons are enabled only when index + direction stays in range, so Move gets a valid
        // target.
        steps.Move(index, index + direction);
        recipe.SelectedIndex = index + direction;
        recipe.ScrollIntoView(recipe.SelectedItem);
        UpdateProfile();
    }

    private void UpdateProfile()
    {
        // The profile receives a new list, so later edits to steps stay separate until the next
        // update.
        CurrentProfile.Steps = steps.ToList();
        RefreshPreview();
        RefreshButtons();
        Save();
    }

    private void RefreshPreview()
    {
        // Captions are joined with an arrow in recipe order, the order in which steps are typed.
        preview.Text = steps.Count == 0
            ? "أضف حقلاً أو خطوة"
            : string.Join("  ←  ", steps.Select(delegate(FillStep step) { return step.Caption; }));
        preview.ToolTip = preview.Text;
    }

    /// <summary>
    /// File errors show a status message and return false, which ImportProfiles uses to roll back;
    /// other exceptions propagate.
    /// </summary>
    private bool Save()
    {
        try { settings.Save(settingsPath); return true; }
        catch (System.IO.IOException ex) { SetStatus("تعذّر حفظ ترتيب التعبئة", ex.Message); }
        catch (UnauthorizedAccessException ex) { SetStatus("تعذّر حفظ ترتيب التعبئة", ex.Message); }
        catch (InvalidOperationException ex) { SetStatus("تعذّر حفظ ترتيب التعبئة", ex.Message); }
        return false;
    }

    internal void InitializeStartup()
    {
        // The result is applied through ResetStartupCheck so setting the box does not run
        // ToggleStartup again.
        try { ResetStartupCheck(EvnevioStartup.Configure()); }
        catch (UnauthorizedAccessException ex) { SetStatus("تعذّر تسجيل التشغيل مع Windows", ex.Message); }
        catch (System.Security.SecurityException ex) { SetStatus("تعذّر تسجيل التشغيل مع Windows", ex.Message); }
        catch (System.IO.IOException ex) { SetStatus("تعذّر تسجيل التشغيل مع Windows", ex.Message); }
    }

    private void ToggleStartup(object sender, RoutedEventArgs e)
    {
        if (syncingStartup) return;
        bool enabled = StartWithWindows;
        try
        {
            EvnevioStartup.SetEnabled(enabled);
            SetStatus(enabled ? "التشغيل مع Windows مفعّل" : "التشغيل مع Windows متوقف");
        }
        catch (Exception ex)
        {
            // Only these three exception kinds are handled here; anything else is rethrown
            // unchanged.
            if (!(ex is UnauthorizedAccessException) && !(ex is System.Security.SecurityException)
                && !(ex is System.IO.IOException)) throw;
            // The box returns to its previous state without re-entering this handler.
            ResetStartupCheck(!enabled);
            SetStatus("تعذّر تغيير إعداد بدء Windows", ex.Message); return;
        }
        // Raised only after the startup setting actually changed.
        if (StartupChanged != null) StartupChanged();
    }

    private void ResetStartupCheck(bool value)
    {
        syncingStartup = true;
        startup.IsChecked = value;
        syncingStartup = false;
    }

    private void ExportProfiles()
    {
        Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "ترتيب تعبئة Evnevio (*.xml)|*.xml",
            DefaultExt = ".xml",
            FileName = "Evnevio-Fill-Profiles.xml"
        };
        if (dialog.ShowDialog(window) != true) return;
        try
        {
            // The backup refers to the live profile objects and is written with Version 1.
            FillBackup backup = new FillBackup { Version = 1, Identity = settings.Identity, Passport = settings.Passport };
            backup.Write(dialog.FileName);
            SetStatus("تم تصدير ترتيب الهوية والجواز");
        }
        catch (System.IO.IOException ex) { SetStatus("تعذّر تصدير الترتيب", ex.Message); }
        catch (UnauthorizedAccessException ex) { SetStatus("تعذّر تصدير الترتيب", ex.Message); }
        catch (InvalidOperationException ex) { SetStatus("تعذّر تصدير الترتيب", ex.Message); }
    }

    private void ImportProfiles()
    {
        Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "ترتيب تعبئة Evnevio (*.xml)|*.xml"
        };
        if (dialog.ShowDialog(window) != true) return;
        FillBackup backup;
        try { backup = FillBackup.Read(dialog.FileName); }
        catch (System.IO.InvalidDataException ex) { SetStatus("ملف ترتيب Evnevio غير صالح", ex.Message); return; }
        catch (System.IO.IOException ex) { SetStatus("تعذّر فتح ملف الترتيب", ex.Message); return; }
        catch (UnauthorizedAccessException ex) { SetStatus("تعذّر فتح ملف الترتيب", ex.Message); return; }
        catch (InvalidOperationException ex) { SetStatus("ملف ترتيب Evnevio غير صالح", ex.Message); return; }
        catch (System.Xml.XmlException ex) { SetStatus("ملف ترتيب Evnevio غير صالح", ex.Message); return; }
        // Confirmation is asked only when existing steps would be overwritten, with No as the
        // default.
        if ((settings.Identity.Steps.Count > 0 || settings.Passport.Steps.Count > 0)
            && MessageBox.Show(window, "استبدال ترتيب الهوية والجواز بالنسخة المستوردة؟", "استيراد الترتيب",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != MessageBoxResult.Yes)
            return;
        // The old profiles are kept so a failed save restores memory to match the file.
        FillProfile oldIdentity = settings.Identity, oldPassport = settings.Passport;
        settings.Identity = backup.Identity;
        settings.Passport = backup.Passport;
        if (Save())
        {
            // ShowProfile rebuilds the view from the imported profiles.
            ShowProfile();
            SetStatus("تم استيراد ترتيب الهوية والجواز");
        }
        else
        {
            settings.Identity = oldIdentity;
            settings.Passport = oldPassport;
        }
    }

    /// <summary>
    /// Details go into the tooltip; passing none clears a previous tooltip.
    /// </summary>
    private void SetStatus(string message, string details = null)
    {
        status.Text = message;
        status.ToolTip = details;
    }
}

/// <summary>
/// One typed step; Action decides which of Field, Format and Text is used.
/// </summary>
public sealed class FillStep
{
    public FillAction Action { get; set; }
    public FillField Field { get; set; }
    public string Format { get; set; }
    public string Text { get; set; }

    /// <summary>
    /// XmlIgnore keeps the serializer from writing this computed caption.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string Caption
    {
        get
        {
            // A field step with a Format shows the part name, a dot, then the field name; without
            // one, just the field name.
            if (Action == FillAction.Field)
                return string.IsNullOrEmpty(Format)
                    ? FillCatalog.FieldName(Field)
                    : FillCatalog.PartName(Format) + " · " + FillCatalog.FieldName(Field);
            // Non-text actions, and text steps with empty Text, show the action name.
            if (Action != FillAction.Text || string.IsNullOrEmpty(Text))
                return FillCatalog.ActionName(Action);
            return "نص · " + Text;
        }
    }
}

public sealed class FillProfile
{
    public string DateFormat { get; set; }
    public List<FillStep> Steps { get; set; }
    public FillProfile()
    {
        // A new profile starts with this format and an empty step list.
        DateFormat = "dd/MM/yyyy";
        Steps = new List<FillStep>();
    }
}

/*
 * Lets the user edit keyboard shortcuts, start-with-Windows, update-check frequency and license
 * seats, writing shortcut changes straight into the shared AppConfig as they are recorded. A
 * record button arms one text box, ShortcutBox_PreviewKeyDown turns the next non-modifier key into
 * a "Ctrl+Alt+Shift+Win+Key" string, and SetShortcut stores it on the config object. Save_Click
 * persists that object and the Run registry entry, while Cancel_Click reloads the saved file and
 * copies its shortcuts and frequency back over the live object. The Account tab loads license data
 * lazily on first selection, and Refresh or a successful remote deactivation loads it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using App.Licensing;
using PhotoshopSlider.Config;
using PhotoshopSlider.Updates;

namespace PhotoshopSlider.Settings;

public partial class SettingsWindow : Window
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "Blask";
    private const string LegacyAppName = "PainterHUD";   // removed on save
    private const string NoneLabel = "(none)";

    private readonly AppConfig _config;
    /// <summary>
    /// Always set or cleared together with _recordingFor, which holds the property key that
    /// CurrentShortcut and SetShortcut switch on.
    /// </summary>
    private TextBox? _recordingBox;     // currently recording, or null
    private string _recordingFor       = "";
    private bool   _licenseLoaded;      // fetched the Account tab once (re-fetchable via Refresh)
    private string? _licenseCode;       // the local key, used for Refresh / Deactivate
    /// <summary>
    /// Computed once when the window is built and compared case-insensitively against server
    /// machine ids to mark the current computer.
    /// </summary>
    private readonly string _thisMachineId = MachineIdProvider.GetMachineId();

    public SettingsWindow(AppConfig config)
    {
        InitializeComponent();
        _config = config;

        // Display turns an empty shortcut into "(none)", so unset shortcuts never show as blank
        // boxes.
        OpacityBox.Text       = Display(_config.OpacityShortcut);
        FlowBox.Text          = Display(_config.FlowShortcut);
        LabBox.Text           = Display(_config.LabShortcut);
        WheelBox.Text         = Display(_config.WheelShortcut);
        VariationBox.Text     = Display(_config.VariationShortcut);
        VariationToggleBox.Text = Display(_config.VariationToggleShortcut);
        StartupCheck.IsChecked = IsStartupEnabled();

        CurrentVersionText.Text        = AppInfo.Version;
        // Unknown frequency strings map to index 1 (weekly), so the combo always has a selection.
        UpdateFrequencyCombo.SelectedIndex = FrequencyToIndex(_config.UpdateCheckFrequency);
    }

    // ── Record buttons ────────────────────────────────────────────────────────

    private void RecordOpacity_Click  (object s, RoutedEventArgs e) => StartRecording(OpacityBox,       "opacity");
    private void RecordFlow_Click     (object s, RoutedEventArgs e) => StartRecording(FlowBox,          "flow");
    private void RecordLab_Click      (object s, RoutedEventArgs e) => StartRecording(LabBox,           "lab");
    private void RecordWheel_Click    (object s, RoutedEventArgs e) => StartRecording(WheelBox,         "wheel");
    private void RecordVariation_Click(object s, RoutedEventArgs e) => StartRecording(VariationBox,      "variation");
    private void RecordVariationToggle_Click(object s, RoutedEventArgs e) => StartRecording(VariationToggleBox, "variationToggle");

    /// <summary>
    /// Any box already recording is cancelled first, so only one box is armed and the previous box
    /// gets its stored value back.
    /// </summary>
    private void StartRecording(TextBox box, string property)
    {
        if (_recordingBox != null) CancelRecording();
        _recordingBox = box;
        _recordingFor = property;
        box.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF5, 0xCC));
        box.Text       = "Press shortcut…";
        box.Focus();
    }

    private void CancelRecording()
    {
        // Restores the stored value rather than keeping "Press shortcut…"; only an unknown
        // property key, where CurrentShortcut returns null, leaves the placeholder text in place.
        if (_recordingBox == null) return;
        _recordingBox.Background = SystemColors.WindowBrush;
        var current = CurrentShortcut(_recordingFor);
        _recordingBox.Text = current != null ? Display(current) : _recordingBox.Text;
        _recordingBox      = null;
        _recordingFor      = "";
    }

    // ── Clear buttons ─────────────────────────────────────────────────────────

    private void ClearOpacity_Click  (object s, RoutedEventArgs e) => ClearShortcut(OpacityBox,       "opacity");
    private void ClearFlow_Click     (object s, RoutedEventArgs e) => ClearShortcut(FlowBox,          "flow");
    private void ClearLab_Click      (object s, RoutedEventArgs e) => ClearShortcut(LabBox,           "lab");
    private void ClearWheel_Click    (object s, RoutedEventArgs e) => ClearShortcut(WheelBox,         "wheel");
    private void ClearVariation_Click(object s, RoutedEventArgs e) => ClearShortcut(VariationBox,      "variation");
    private void ClearVariationToggle_Click(object s, RoutedEventArgs e) => ClearShortcut(VariationToggleBox, "variationToggle");

    private void ClearShortcut(TextBox box, string property)
    {
        if (_recordingBox != null) CancelRecording();
        // The empty string is the "no shortcut" value, which Display renders as "(none)" after a
        // cancel or reopen.
        SetShortcut(property, "");
        box.Background = SystemColors.WindowBrush;
        box.Text       = NoneLabel;
    }

    // ── PreviewKeyDown — captures the combo ───────────────────────────────────

    private void ShortcutBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Key presses are swallowed only while the box that raised them is the one being recorded;
        // other boxes behave normally.
        if (_recordingBox == null || sender != _recordingBox) return;
        e.Handled = true;

        // When Alt is held WPF reports Key.System and puts the real key in SystemKey, so without
        // this Alt combos would be recorded as "System".
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifier-only presses are ignored so the user can hold Ctrl or Shift before pressing the
        // main key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;

        // Escape cancels instead of being recorded, so it can never be bound as a shortcut.
        if (key == Key.Escape)  { CancelRecording(); return; }

        var parts = new List<string>();
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))     parts.Add("Alt");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))   parts.Add("Shift");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        // Uses the Key enum name, so Ctrl plus Shift plus F5 gives "Ctrl+Shift+F5", and Ctrl plus
        // the 1 key gives "Ctrl+D1".
        parts.Add(key.ToString());

        var combo = string.Join("+", parts);
        _recordingBox.Text = combo;
        // Writes only to the in-memory config; nothing reaches disk until Save_Click.
        SetShortcut(_recordingFor, combo);

        _recordingBox.Background = SystemColors.WindowBrush;
        _recordingBox = null;
        _recordingFor = "";
    }

    private void ShortcutBox_GotFocus(object sender, RoutedEventArgs e) { }

    private void ShortcutBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Leaving the armed box without pressing a key restores its stored value.
        if (_recordingBox == sender) CancelRecording();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string Display(string shortcut)
        => string.IsNullOrEmpty(shortcut) ? NoneLabel : shortcut;

    private string? CurrentShortcut(string property) => property switch
    {
        "opacity"        => _config.OpacityShortcut,
        "flow"           => _config.FlowShortcut,
        "lab"            => _config.LabShortcut,
        "wheel"          => _config.WheelShortcut,
        "variation"      => _config.VariationShortcut,
        "variationToggle"=> _config.VariationToggleShortcut,
        _                => null
    };

    /// <summary>
    /// Unknown property keys fall through without changing anything.
    /// </summary>
    private void SetShortcut(string property, string value)
    {
        switch (property)
        {
            case "opacity":         _config.OpacityShortcut        = value; break;
            case "flow":            _config.FlowShortcut           = value; break;
            case "lab":             _config.LabShortcut            = value; break;
            case "wheel":           _config.WheelShortcut          = value; break;
            case "variation":       _config.VariationShortcut      = value; break;
            case "variationToggle": _config.VariationToggleShortcut = value; break;
        }
    }

    // ── Save / Cancel ─────────────────────────────────────────────────────────

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A SelectedIndex of -1 or anything outside 0, 2 and 3 is saved as "weekly".
        _config.UpdateCheckFrequency = IndexToFrequency(UpdateFrequencyCombo.SelectedIndex);
        _config.Save();
        // Runs after the config save; if the registry write throws, the config is already on disk
        // and the dialog stays open.
        ApplyStartup(StartupCheck.IsChecked == true);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Shortcuts were written into _config while recording, so they are reverted from the saved
        // file. LastUpdateCheckUtc is not in this list and keeps any value set by CheckNow_Click.
        var saved = AppConfig.Load();
        _config.OpacityShortcut    = saved.OpacityShortcut;
        _config.FlowShortcut       = saved.FlowShortcut;
        _config.LabShortcut        = saved.LabShortcut;
        _config.WheelShortcut      = saved.WheelShortcut;
        _config.VariationShortcut  = saved.VariationShortcut;
        _config.VariationToggleShortcut = saved.VariationToggleShortcut;
        _config.UpdateCheckFrequency    = saved.UpdateCheckFrequency;
        DialogResult = false;
    }

    // ── About (update settings) ───────────────────────────────────────────────

    private static int FrequencyToIndex(string frequency) => frequency switch
    {
        "daily"   => 0,
        "monthly" => 2,
        "never"   => 3,
        _         => 1,   // weekly
    };

    private static string IndexToFrequency(int index) => index switch
    {
        0 => "daily",
        2 => "monthly",
        3 => "never",
        _ => "weekly",
    };

    /// <summary>
    /// async void handler: every exception from the check is caught below, and the button is
    /// re-enabled in finally whatever the outcome.
    /// </summary>
    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        CheckNowButton.IsEnabled = false;
        UpdateStatusText.Text    = "Checking…";
        try
        {
            var info = await UpdateChecker.CheckAsync();
            // Stored in round-trip "o" format, only after the check returns without throwing, and
            // only on the in-memory config until Save.
            _config.LastUpdateCheckUtc = DateTimeOffset.UtcNow.ToString("o");
            if (info == null)
            {
                UpdateStatusText.Text = "You have the latest version.";
            }
            else
            {
                UpdateStatusText.Text = $"Version {info.Version} is available.";
                // Modal with this window as owner, so the settings window waits until the prompt
                // closes.
                new UpdatePromptWindow(info) { Owner = this }.ShowDialog();
            }
        }
        catch
        {
            UpdateStatusText.Text = "Could not check for updates. Please check your internet connection and try again.";
        }
        finally
        {
            CheckNowButton.IsEnabled = true;
        }
    }

    // ── Account (license) ─────────────────────────────────────────────────────

    // Only react to tab switches at the TabControl level itself — not to selection
    // changes bubbling up from any nested Selector (e.g. the update frequency ComboBox
    // on the About tab), which would re-trigger this handler and re-fetch license info.
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource != sender) return;
        // Index 1 is the tab that LoadLicenseAsync fills. The load is fire-and-forget; the
        // _licenseLoaded flag stops repeated fetches on later tab switches.
        if (sender is TabControl tabs && tabs.SelectedIndex == 1 && !_licenseLoaded)
            _ = LoadLicenseAsync();
    }

    private async void RefreshLicense_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the flag first means a failed refresh leaves it false, so switching back to the
        // tab retries.
        _licenseLoaded = false;
        await LoadLicenseAsync();
    }

    /// <summary>
    /// Picks one of three paths: no cached key, trial lease, or a server fetch of seats and
    /// machines. _licenseLoaded is set on every path except a failed fetch, so a failure can be
    /// retried.
    /// </summary>
    private async Task LoadLicenseAsync()
    {
        var lic  = ActivationGate.LoadCachedLicense();
        // The cached code is also kept for Deactivate_Click, which refuses to run without it.
        _licenseCode = lic?.Code;

        LicenseKeyText.Text = _licenseCode ?? "(not activated)";

        if (string.IsNullOrEmpty(_licenseCode))
        {
            LicenseStatusText.Text = "Blask is not activated on this computer.";
            SeatsText.Text = "—";
            MachinesList.ItemsSource = null;
            _licenseLoaded = true;
            return;
        }

        // Trial: there's no seat/machine info to fetch — use the cached lease's own ExpiresAt
        // to show days left instead.
        if (_licenseCode == LicenseClient.TrialCode && lic != null)
        {
            LicenseKeyText.Text = "Free trial";
            SeatsText.Text = "—";
            MachinesList.ItemsSource = null;
            // Ceiling rounds part-days up: 2.3 days left shows 3, 0.2 shows 1, and anything at or
            // past expiry gives 0 or less, which shows the expired text.
            var daysLeft = (int)Math.Ceiling((lic.ExpiresAt - DateTimeOffset.UtcNow).TotalDays);
            LicenseStatusText.Text = daysLeft <= 0
                ? "Trial expired. Purchase a license to keep using Blask."
                : $"Trial — expires {lic.ExpiresAt.LocalDateTime:yyyy-MM-dd} ({daysLeft} day{(daysLeft == 1 ? "" : "s")} left). Purchase a license to keep using Blask afterwards.";
            _licenseLoaded = true;
            return;
        }

        LicenseStatusText.Text   = "Loading…";
        MachinesList.ItemsSource = null;

        // Returns a success flag, the activation data and an error message instead of throwing on
        // failure.
        var (ok, info, error) = await LicenseClient.GetActivationsAsync(_licenseCode);
        if (!ok || info == null)
        {
            LicenseStatusText.Text = "Could not load license info: " + (error ?? "unknown error");
            SeatsText.Text = "—";
            return;
        }

        _licenseLoaded = true;
        SeatsText.Text = $"{info.Used} / {info.Max}";
        LicenseStatusText.Text = info.Status == "active"
            ? "License active."
            : "License status: " + info.Status + ".";

        // Each server machine becomes a row; a blank name shows as "Unknown computer", and the
        // current machine gets a "(this computer)" suffix.
        var rows = info.Machines.Select(m => new SeatRow
        {
            MachineId = m.MachineId,
            Title     = (string.IsNullOrWhiteSpace(m.MachineName) ? "Unknown computer" : m.MachineName)
                         + (IsThisMachine(m.MachineId) ? "   (this computer)" : ""),
            Subtitle  = $"Activated {m.ActivatedAt.LocalDateTime:yyyy-MM-dd}",
        }).ToList();
        MachinesList.ItemsSource = rows;
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // Expects the clicked button's Tag to hold the machine id of its row; anything else, or no
        // local key, does nothing.
        if (sender is not Button { Tag: string machineId } btn ||
            string.IsNullOrEmpty(_licenseCode)) return;

        bool isThis = IsThisMachine(machineId);
        string prompt = isThis
            ? "Deactivate this computer? Blask will close, and you'll need to activate again to use it here."
            : "Deactivate this computer? This frees a seat so you can activate Blask on another computer.";

        if (MessageBox.Show(prompt, AppName, MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;

        // Disabled during the server call so the same seat can't be deactivated twice; it is
        // re-enabled only on failure, because success either exits or rebuilds the list.
        btn.IsEnabled = false;
        var (ok, error) = await LicenseClient.DeactivateAsync(_licenseCode, machineId);
        if (!ok)
        {
            MessageBox.Show("Could not deactivate: " + (error ?? "unknown error"),
                AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            btn.IsEnabled = true;
            return;
        }

        if (isThis)
        {
            // After deactivating the local machine, the cached license is removed and the app
            // shuts down, since it can no longer run here.
            LicenseStore.Clear();
            MessageBox.Show("This computer has been deactivated. Blask will now close.",
                AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            Application.Current.Shutdown();
            return;
        }

        _licenseLoaded = false;                 // force a re-fetch to show the new seat count
        await LoadLicenseAsync();
    }

    private bool IsThisMachine(string machineId)
        => string.Equals(machineId, _thisMachineId, StringComparison.OrdinalIgnoreCase);

    private static bool IsStartupEnabled()
    {
        // Reads the per-user Run key, where each value name maps to a command line run at sign-in.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Accept either the current or the legacy entry name.
        return key?.GetValue(AppName) != null || key?.GetValue(LegacyAppName) != null;
    }

    private static void ApplyStartup(bool enable)
    {
        // If the Run key can't be opened, nothing is written and no error is raised.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        if (key == null) return;
        // The legacy entry is always deleted, so enabling leaves only the current name and
        // disabling clears both.
        key.DeleteValue(LegacyAppName, throwOnMissingValue: false);
        if (enable)
        {
            // If the main module path is unavailable, an empty command line is written.
            var exe = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            key.SetValue(AppName, exe);
        }
        else
        {
            key.DeleteValue(AppName, throwOnMissingValue: false);
        }
    }

    /// <summary>
    /// Row model for the machines list; public settable properties let XAML bindings read
    /// MachineId, Title and Subtitle.
    /// </summary>
    private class SeatRow
    {
        public string MachineId { get; set; } = "";
        public string Title     { get; set; } = "";
        public string Subtitle  { get; set; } = "";
    }
}

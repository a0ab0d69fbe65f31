/*
 * Presents an available update and, on Install, downloads its installer into the temp folder, runs
 * it and shuts the app down, while Later only closes the window. The _downloading flag and the
 * disabled buttons keep another click from starting a second download, and a failed download
 * restores both so the user can retry or dismiss.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;

namespace PhotoshopSlider.Updates;

public partial class UpdatePromptWindow : Window
{
    private readonly UpdateInfo _update;
    private bool _downloading;

    public UpdatePromptWindow(UpdateInfo update)
    {
        InitializeComponent();
        _update = update;
        VersionText.Text = $"Installed version: {AppInfo.Version}      New version: {update.Version}";
        NotesText.Text = update.Notes;
        NotesText.Visibility = string.IsNullOrWhiteSpace(update.Notes)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so a click that arrives while the download is awaited reaches
        // this guard.
        if (_downloading) return;
        _downloading = true;
        InstallButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        StatusText.Text = "Downloading…";

        // For version 2.1.0 this is Blask_Setup_2.1.0.exe, and File.Create overwrites any earlier
        // copy of that file.
        var dest = Path.Combine(Path.GetTempPath(), $"Blask_Setup_{_update.Version}.exe");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            await using var src = await http.GetStreamAsync(_update.Url);
            // These using declarations end with the try block, so the file is closed before the
            // installer starts.
            await using var dst = File.Create(dest);
            await src.CopyToAsync(dst);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Download failed: " + ex.Message;
            InstallButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
            _downloading = false;
            return;
        }

        // Launch the downloaded installer and quit this instance.
        Process.Start(new ProcessStartInfo(dest) { UseShellExecute = true });
        Application.Current.Shutdown();
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Mirrors the update service in the window. Fill reads State, Available, Progress, Error and
 * ManualOnly and sets every label and button from them. It runs once at construction and again on
 * each Changed event. Opening the window starts a check only from the Idle, UpToDate or Failed
 * states. Install awaits PrepareAsync, hands the manifest and the app folder to UpdateInstaller,
 * then shuts the app down. When the update is manual-only, Download opens the download page
 * through the shell instead.
 */
using System.Diagnostics;
using System.Windows;
using Torvono.Licensing;
using Torvono.Updates;

namespace Torvono;

/// <summary>
///     Shows whether a newer Torvono exists, downloads it and hands the package to the updater when
///     the user chooses to install it.
/// </summary>
public partial class UpdateWindow
{
    private readonly UpdateService _updates;
    private readonly string _downloadPageUrl;

    public UpdateWindow(UpdateService updates, LicenseConfig config)
    {
        InitializeComponent();
        _updates = updates;
        // Trimming the trailing slash keeps a base that ends in '/' from producing a doubled slash
        // before "download".
        _downloadPageUrl = config.LicenseUrl.TrimEnd('/') + "/download/latest?platform=windows";
        
        // Changed may be raised off the UI thread, so Fill is queued on the dispatcher. The
        // service outlives the window, so the handler goes when the window closes.
        Action changed = () => Dispatcher.BeginInvoke(Fill);
        updates.Changed += changed;
        Closed += (_, _) => updates.Changed -= changed;
        
        // Called directly so the window shows the current state before any Changed event arrives.
        Fill();
        
        if (updates.State is UpdateState.Idle or UpdateState.UpToDate or UpdateState.Failed)
            updates.CheckAsync();
    }

    private void Fill()
    {
        var item = _updates.Available;
        var state = _updates.State;
        
        // Notes show only when the available item has non-empty notes and the state is Available
        // or Downloading.
        NotesBox.Visibility = item?.Notes is { Length: > 0 } && state is
            UpdateState.Available or UpdateState.Downloading
            ? Visibility.Visible
            : Visibility.Collapsed;
        
        Notes.Text = item?.Notes ?? "";
        
        Bar.Visibility = state == UpdateState.Downloading ? Visibility.Visible : Visibility.Collapsed;
        Bar.Value = _updates.Progress;
        
        ErrorText.Text = _updates.Error ?? "";
        // Check is disabled while a check or download runs and once an update is ready.
        CheckButton.IsEnabled = state is not (UpdateState.Checking or UpdateState.Downloading or UpdateState.Ready);
        
        // ManualOnly picks which of Install and Download appears, so in the Available state
        // exactly one of them is visible.
        InstallButton.Visibility = state == UpdateState.Available && !_updates.ManualOnly
            ? Visibility.Visible
            : Visibility.Collapsed;
        
        DownloadButton.Visibility = state == UpdateState.Available && _updates.ManualOnly
            ? Visibility.Visible
            : Visibility.Collapsed;
        
        CloseButton.Content = state == UpdateState.Available ? "Later" : "Close";
        
        (Heading.Text, Detail.Text) = state switch
        {
            UpdateState.Checking => ("Checking for updates…", "You have Torvono " + AppVersion.Version + "."),
            
            UpdateState.UpToDate => ("Torvono is up to date", "You have the newest version, " + AppVersion.Version + "."),
            
            UpdateState.Available when _updates.ManualOnly =>
            (
                "Torvono " + item!.Version + " is available",
                "This update changes how Torvono updates itself, so it has to be installed by hand. Download it and install it over this version."
            ),
            
            UpdateState.Available =>
            (
                "Torvono " + item!.Version + " is available",
                "You have " + AppVersion.Version + ". The update is downloaded and checked before anything is replaced."
            ),
            
            UpdateState.Downloading => ("Downloading the update…", "Torvono checks the download is genuine before it installs it."),
            
            UpdateState.Ready => ("Restarting…", "Torvono is installing the update and will open again in a moment."),
            
            UpdateState.Failed => ("The update did not work", "Nothing was changed. You can try again."),
            
            _ => ("Software update", "")
        };
    }

    private async void Check_Click(object sender, RoutedEventArgs e) => await _updates.CheckAsync();

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // A null manifest ends the click without any hand-over.
        var manifest = await _updates.PrepareAsync();
        if (manifest is null) return;
        
        try
        {
            // The base directory is passed without its trailing separator as the folder for the
            // updater.
            UpdateInstaller.HandOver(manifest, AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only these two exception types are caught here; the app stays open and shows the
            // message instead of shutting down.
            ErrorText.Text = "The updater could not be started: " + ex.Message;
            return;
        }
        
        // Shutdown is reached only after HandOver returned without throwing.
        System.Windows.Application.Current.Shutdown();
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute makes the shell open the URL with its registered handler instead of
            // treating it as a program to run.
            Process.Start(new ProcessStartInfo(_downloadPageUrl) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No program is registered to open the page.
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

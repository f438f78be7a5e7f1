/*
 * Settings dialog that copies values from the passed AppConfig into its controls and writes them
 * back only when Save is clicked, then persists them with Save(). Port changes, the
 * shutdown-when-done choice and speed tests are handed to the owner when it is a MainWindow;
 * without one, the port is just stored in the config. The port panel shows Reachability.Last and
 * follows Reachability.Updated until the window closes. The update button checks the configured
 * update host first and the website second, then downloads, applies the archive and asks the main
 * window to quit.
 */
global using System;
global using System.Collections.Generic;
global using System.ComponentModel;
global using System.Diagnostics;
global using System.IO;
global using System.Linq;
global using System.Net;
global using System.Net.Sockets;
global using System.Runtime.InteropServices;
global using System.Security.Cryptography;
global using System.Security.Principal;
global using System.Text;
global using System.Text.Json;
global using System.Text.Json.Serialization;
global using System.Threading;
global using System.Threading.Tasks;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Input;
global using System.Windows.Media;
global using System.Windows.Threading;
#pragma warning disable IDE0130

namespace FastShare;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The caller's config object, read by the constructor and changed in place by OnSaveClick.
    /// </summary>
    readonly AppConfig _config;

    public SettingsWindow(Window owner, AppConfig config)
    {
        InitializeComponent();
        Owner = owner;
        _config = config;
        // Keeps the window no taller than the desktop work area.
        MaxHeight = SystemParameters.WorkArea.Height;
        // A null Username shows the machine name. On save, a blank box goes back to null.
        UsernameBox.Text = config.Username ?? Environment.MachineName;
        VersionText.Text = $"Version: {AppVersion.Text}";
        PortBox.Text = config.Port.ToString();
        AutoExcludeBox.IsChecked = config.KeepDefenderExcluded;
        TrayBox.IsChecked = config.CloseToTray;
        DevBox.IsChecked = config.DevMode;
        // "MB" selects the second item and any other value the first. Saving reads the selected
        // item's Tag, not this index.
        SpeedUnitBox.SelectedIndex = config.SpeedUnit == "MB" ? 1 : 0;
        VerifyBox.IsChecked = config.CheckFiles;
        if (owner is MainWindow main)
        {
            ShutdownBox.IsChecked = main.ShutdownWhenDone;
            // Enabled while work is pending, or when shutdown is already on so it can still be
            // turned off.
            ShutdownBox.IsEnabled = main.HasWorkPending || main.ShutdownWhenDone;
            if (!ShutdownBox.IsEnabled)
                ShutdownNote.Text = $"Available while a transfer is running. {ShutdownNote.Text}";
        }
        ShowPortState();
    }

    // Keeps the panel current with the port check.
    void ShowPortState()
    {
        // The handler is removed on Closed, so later checks never update a closed window.
        Reachability.Updated += OnPortChecked;
        Closed += (_, _) => Reachability.Updated -= OnPortChecked;
        // No result yet means a check is still running.
        if (Reachability.Last is not { } last)
        {
            ShowChecking();                  // still running - the event above arrives when it finishes
            return;
        }
        PortStatus.Text = last.Headline;
        PortStatus.SetResourceReference(Control.ForegroundProperty, last.Brush);
        PortStatus.ToolTip = last.Explanation;
        PortNote.Text = last.Detail;
    }

    /// <summary>
    /// Marshals onto this window's dispatcher so the event may arrive from any thread. It is also
    /// called directly to restore the last result.
    /// </summary>
    void OnPortChecked(Reachability.Result result) =>
        Dispatcher.Invoke(() =>
        {
            PortStatus.Text = result.Headline;
            PortStatus.SetResourceReference(Control.ForegroundProperty, result.Brush);
            PortStatus.ToolTip = result.Explanation;
            PortNote.Text = result.Detail;
        });

    void ShowChecking()
    {
        PortStatus.Text = "Checking…";
        PortStatus.SetResourceReference(Control.ForegroundProperty, "Subtle");
        PortStatus.ToolTip = null;
        PortNote.Text = "Testing the port and trying UPnP…";
    }

    int? ReadPort()
    {
        // Surrounding spaces are ignored. "0", "70000" and "abc" all fail, show the warning and
        // return null.
        if (int.TryParse(PortBox.Text.Trim(), out var port) && port is > 0 and <= 65535)
            return port;
        MessageBox.Show(this, "Port must be a number between 1 and 65535.", "Invalid port",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        PortBox.Focus();
        return null;
    }

    /// <summary>
    /// True only when the user picks "Change port"; closing the dialog counts as a no.
    /// </summary>
    bool ConfirmPortChange(int port)
    {
        var detail =
            $"Your code includes your port, so changing it from {_config.Port} to {port} gives you a new code.\n\n" +
            "• Anyone with your old code - including PCs you already approved - will need the new one.\n" +
            $"• Port {port} must be forwarded on your router, or people outside your network cannot reach you.\n" +
            "• Anyone connected to you now will be disconnected while sharing restarts.";
        var dlg = new ConfirmDialog(this, "Change sharing port", "Changing the port changes your code",
            detail, "Change port", "Cancel");
        return dlg.ShowDialog() == true;
    }

    async void OnSavePortClick(object sender, RoutedEventArgs e)
    {
        // An invalid port has already been reported by ReadPort. Without a MainWindow owner,
        // nothing happens.
        if (ReadPort() is not { } port || Owner is not MainWindow main) return;
        // Blocks a second click during the await. The finally re-enables it on every path,
        // including the early returns.
        SavePortButton.IsEnabled = false;
        try
        {
            if (port == _config.Port)                        // already the port in effect: just report what is there
            {
                ShowChecking();
                await main.RecheckPortAsync();
                return;
            }
            if (!ConfirmPortChange(port)) return;
            ShowChecking();
            // On failure, put the old port back in the box and replace the "Checking…" text with
            // the last known result.
            if (!await main.ChangePortAsync(port, this))
            {
                PortBox.Text = _config.Port.ToString();      // the old one stands, shown as such
                if (Reachability.Last is { } last) OnPortChecked(last);
            }
        }
        finally { SavePortButton.IsEnabled = true; }
    }

    async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (ReadPort() is not { } port) return;
        // The port is handled before anything else, so a cancelled or failed change leaves the
        // other settings unsaved and the dialog open.
        if (port != _config.Port)
        {
            if (!ConfirmPortChange(port)) return;
            if (Owner is MainWindow main)
            {
                // Disables the whole window so nothing can be edited or saved again while the port
                // changes.
                IsEnabled = false;
                var changed = await main.ChangePortAsync(port, this);
                IsEnabled = true;
                if (!changed) return;
            }
            else _config.Port = port;
        }

        var username = UsernameBox.Text.Trim();
        _config.Username = string.IsNullOrWhiteSpace(username) ? null : username;
        _config.KeepDefenderExcluded = AutoExcludeBox.IsChecked == true;
        _config.CloseToTray = TrayBox.IsChecked == true;
        _config.DevMode = DevBox.IsChecked == true;
        // Falls back to "Mbit" when nothing is selected or the Tag is not a string.
        _config.SpeedUnit = (SpeedUnitBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Mbit";
        // Applies the unit to shared formatting at once, not only after a restart.
        Format.Megabytes = _config.SpeedUnit == "MB";
        _config.CheckFiles = VerifyBox.IsChecked == true;
        // A disabled box is skipped, so it cannot turn off the owner's setting.
        if (Owner is MainWindow owner && ShutdownBox.IsEnabled)
            owner.SetShutdownWhenDone(ShutdownBox.IsChecked == true);
        _config.Save();
        // Setting DialogResult closes the dialog, and ShowDialog returns true.
        DialogResult = true;
    }

    void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    void OnSpeedTestClick(object sender, RoutedEventArgs e)
    {
        if (Owner is not MainWindow main) return;
        SpeedTestStatus.Text = main.StartSpeedTests();
    }

    /// <summary>
    /// Lets other code run the update flow as if the button had been clicked.
    /// </summary>
    public void StartUpdate() => OnUpdateClick(this, new RoutedEventArgs());

    async void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        UpdateStatus.Visibility = Visibility.Visible;
        UpdateProgress.Visibility = Visibility.Collapsed;
        UpdateStatus.Text = "Checking for a newer build…";

        // Refuses to update mid-transfer, because installing closes the app.
        if (Owner is MainWindow busy && busy.IsTransferring)
        {
            UpdateStatus.Text = "A transfer is in progress. Check for updates again once it has finished.";
            UpdateButton.IsEnabled = true;
            return;
        }

        // The same value goes to both the check and the download from the update host.
        var fingerprint = "09e3255421fbf10e2aa7cc9bec0072b0beccc370ff8128682669e1c61029f84a";
        // A null result means the update host gave no build, so the website is tried next.
        var build = await Updater.CheckAsync(_config.UpdateHost, _config.UpdatePort, fingerprint);
        WebUpdate.Build? web = null;
        if (build is null)
        {
            UpdateStatus.Text = "Checking the website for a newer build…";
            web = await WebUpdate.CheckAsync();
            if (web is null)
            {
                UpdateStatus.Text =
                    "Couldn't check for updates: the maintainer's update server isn't open and the website couldn't be reached. Try again later.";
                UpdateButton.IsEnabled = true;
                return;
            }
        }
        // When build is null, web was assigned and checked for null above, so the ! cannot fail
        // here.
        var offered = build?.Version ?? web!.Version;
        var size = build?.Bytes ?? web!.Bytes;
        // Names the site by the host part of the address WebUpdate used.
        var source = build is not null ? "the maintainer's PC" : new Uri(WebUpdate.Used).Authority;
        // Nothing is downloaded unless the offered version is newer than the running one.
        if (!Updater.IsNewer(offered))
        {
            UpdateStatus.Text = $"You're up to date (v{AppVersion.Text}).";
            UpdateButton.IsEnabled = true;
            return;
        }

        var confirm = new ConfirmDialog(this, "Update available", $"FastShare {offered} is available",
            $"You have {AppVersion.Text}. The download is {(size > 0 ? Format.Bytes(size) : "about 70 MB")}, from {source}.\n\n" +
            "FastShare will close, install the update in the same folder and open again by itself. " +
            "Anyone connected to you will be told you are restarting.",
            "Download", "No thanks");

        if (confirm.ShowDialog() != true)
        {
            UpdateStatus.Text = $"v{offered} is available whenever you want it.";
            UpdateButton.IsEnabled = true;
            return;
        }

        UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.Value = 0;
        // Progress callback. BeginInvoke posts the UI update without blocking the download. For
        // example, 35,000,000 of 70,000,000 bytes sets the bar to 50. An unknown total leaves the
        // bar at 0 and shows only the bytes received.
        void Show(long received, long total) =>
            Dispatcher.BeginInvoke(() =>
            {
                UpdateProgress.Value = total > 0 ? received * 100.0 / total : 0;
                UpdateStatus.Text = total > 0
                    ? $"Downloading v{offered}… {Format.Bytes(received)} of {Format.Bytes(total)}"
                    : $"Downloading v{offered}… {Format.Bytes(received)}";
            });
        try
        {
            // Downloads from whichever source answered the check.
            var archive = build is not null
                ? await Updater.DownloadAsync(_config.UpdateHost, _config.UpdatePort, fingerprint, Show, CancellationToken.None)
                : await WebUpdate.DownloadAsync(web!, Show, CancellationToken.None);

            UpdateStatus.Text = "Installing and restarting…";
            // After applying, the window closes and QuitApp is queued on the application
            // dispatcher, so it runs after this handler returns.
            Updater.Apply(archive);
            Close();
            Application.Current.Dispatcher.BeginInvoke(() => (Application.Current.MainWindow as MainWindow)?.QuitApp());
        }
        catch (Exception ex)
        {
            // Any failure in the download or apply lands here and is logged. The button comes back
            // so the user can retry.
            Diagnostics.Log("update", "failed to apply", ex);
            UpdateProgress.Visibility = Visibility.Collapsed;
            UpdateStatus.Text = $"Update failed: {ex.Message}";
            UpdateButton.IsEnabled = true;
        }
    }

    void OnOpenLogClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Explorer's /select switch opens the containing folder with the log file highlighted.
            if (File.Exists(Diagnostics.FilePath))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{Diagnostics.FilePath}\"") { UseShellExecute = true });
            else
                MessageBox.Show(this, "Nothing has been logged yet.", "No log", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // A failure to start Explorer is shown as a warning, not thrown.
            MessageBox.Show(this, ex.Message, "Could not open the log", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

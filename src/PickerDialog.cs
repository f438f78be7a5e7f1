/*
 * Lets the user browse folders and gather paths into a basket before confirming an upload. The
 * constructor fills the places list and opens a start folder through Navigate, which rebuilds the
 * file list and records the current folder in _current. Up, Go, places and double-clicks all move
 * by calling Navigate again. Files and selected rows reach the Chosen list only through AddPaths,
 * and RefreshBasket then updates the summary text and the Upload button. Upload closes with a true
 * result only when Chosen is non-empty, so the caller reads Chosen after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FastShare;

/// <summary>
/// A small in-app file browser: places, a file list and a basket.
/// Double-click (or Add) files, navigate into folders, then Upload.
/// </summary>
public partial class PickerDialog : Window
{
    /// <summary>
    /// Can hold folder paths as well as files, because Add takes every selected row, folders
    /// included.
    /// </summary>
    public List<string> Chosen { get; } = new();
    private string _current = "";

    public PickerDialog(Window owner, string startIn)
    {
        InitializeComponent();
        Owner = owner;
        Places.ItemsSource = BuildPlaces();
        // A missing or unusable start folder falls back to the user profile.
        var start = Directory.Exists(startIn) ? startIn : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Navigate(start);
    }

    private sealed record Place(string Name, string Path);

    private static List<Place> BuildPlaces()
    {
        var places = new List<Place>();
        // Skips special folders that do not resolve to an existing directory, so no place button
        // leads to a missing path.
        void Add(string name, Environment.SpecialFolder folder)
        {
            var p = Environment.GetFolderPath(folder);
            if (Directory.Exists(p)) places.Add(new Place(name, p));
        }
        Add("Desktop", Environment.SpecialFolder.DesktopDirectory);
        Add("Documents", Environment.SpecialFolder.MyDocuments);
        Add("Pictures", Environment.SpecialFolder.MyPictures);
        Add("Videos", Environment.SpecialFolder.MyVideos);
        // Downloads is built as a subfolder of the user profile and only listed if it exists
        // there.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads)) places.Add(new Place("Downloads", downloads));
        // Only ready drives are listed; for a drive named "C:\" the label is "C:" and the target
        // is its root.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            places.Add(new Place(drive.Name.TrimEnd(Path.DirectorySeparatorChar), drive.RootDirectory.FullName));
        return places;
    }

    private sealed record Row(string Name, string FullPath, bool IsFolder, long Size, DateTime Modified)
    {
        public string Glyph => IsFolder ? "\uE8B7" : "\uE7C3";
        public string SizeText => IsFolder ? "" : Format.Bytes(Size);
        public string ModifiedText => Modified.ToString("g");
    }

    private void Navigate(string path)
    {
        try
        {
            var rows = new List<Row>();
            // The rows are built in full before the list is replaced, so an exception leaves the
            // previous listing and _current untouched.
            foreach (var d in Directory.EnumerateDirectories(path))
            {
                var info = new DirectoryInfo(d);
                if (!Hidden(info)) rows.Add(new Row(info.Name, info.FullName, true, 0, info.LastWriteTime));
            }
            foreach (var f in Directory.EnumerateFiles(path))
            {
                var info = new FileInfo(f);
                if (!Hidden(info)) rows.Add(new Row(info.Name, info.FullName, false, info.Length, info.LastWriteTime));
            }
            // Folders sort ahead of files, and each group is in case-insensitive name order.
            Items.ItemsSource = rows.OrderByDescending(r => r.IsFolder)
                                    .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
            _current = path;
            PathBox.Text = path;
            // GetParent returns null at a drive root, which disables Up there.
            UpButton.IsEnabled = Directory.GetParent(path) != null;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Cannot open that folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// An entry counts as hidden if it has either the Hidden or the System attribute.
    /// </summary>
    private static bool Hidden(FileSystemInfo info) => (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;

    private void OnUpClick(object sender, RoutedEventArgs e)
    {
        var parent = Directory.GetParent(_current);
        if (parent != null) Navigate(parent.FullName);
    }

    private void OnGoClick(object sender, RoutedEventArgs e)
    {
        // Surrounding quotes are stripped so a pasted quoted path still resolves.
        var path = PathBox.Text.Trim().Trim('"');
        if (Directory.Exists(path)) { Navigate(path); return; }
        // Typing a file path adds it to the basket and puts the current folder back in the box,
        // since the view did not move.
        if (File.Exists(path)) { AddPaths([path]); PathBox.Text = _current; return; }
        MessageBox.Show(this, "That path does not exist.", "Not found", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnPathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnGoClick(sender, e);
    }

    private void OnPlaceClick(object sender, RoutedEventArgs e)
    {
        // Each place button carries its target path in Tag.
        if (sender is Button { Tag: string path }) Navigate(path);
    }

    private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Uses the selected row, since the double-click itself does not say which row it hit.
        if (Items.SelectedItem is not Row row) return;
        if (row.IsFolder) Navigate(row.FullPath);
        else AddPaths([row.FullPath]);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AddButton.IsEnabled = Items.SelectedItems.Count > 0;
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        AddPaths(Items.SelectedItems.Cast<Row>().Select(r => r.FullPath));
    }

    /// <summary>Adds files to the basket, skipping duplicates (case-insensitive on the path).</summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        foreach (var p in paths)
            if (!Chosen.Contains(p, StringComparer.OrdinalIgnoreCase))
                Chosen.Add(p);
        RefreshBasket();
    }

    private void OnClearBasketClick(object sender, RoutedEventArgs e)
    {
        Chosen.Clear();
        RefreshBasket();
    }

    private void RefreshBasket()
    {
        // Upload stays disabled while the basket is empty.
        UploadButton.IsEnabled = Chosen.Count > 0;
        if (Chosen.Count == 0)
        {
            BasketText.Text = "Nothing chosen yet.";
            return;
        }
        // Counts folders by checking the disk, so a path that no longer exists counts as a file.
        var folders = Chosen.Count(Directory.Exists);
        var files = Chosen.Count - folders;
        var parts = new List<string>();
        if (files > 0) parts.Add($"{files:N0} file{(files == 1 ? "" : "s")}");
        if (folders > 0) parts.Add($"{folders:N0} folder{(folders == 1 ? "" : "s")}");
        // At most six names are shown; with seven files and one folder the text reads "7 files, 1
        // folder — " followed by six names and ", and 2 more".
        BasketText.Text = string.Join(", ", parts) + " — "
            + string.Join(", ", Chosen.Select(Path.GetFileName).Take(6))
            + (Chosen.Count > 6 ? $", and {Chosen.Count - 6:N0} more" : "");
    }

    private void OnUploadClick(object sender, RoutedEventArgs e)
    {
        // Empty basket but rows selected in the list — upload that selection directly.
        if (Chosen.Count == 0 && Items.SelectedItems.Count > 0) OnAddClick(sender, e);
        if (Chosen.Count == 0) return;
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;

namespace FastShare
{
    /// <summary>
    /// Resolves a screen position to the folder a drop there would land in:
    /// the desktop or the folder an Explorer window shows, narrowed to a
    /// folder icon when the pointer sits on one.
    ///
    /// The pointer position is read with GetCursorPos and resolved through the
    /// window under it, UI Automation and the Shell's window list. Nothing is
    /// intercepted: no hook, no write.
    ///
    /// Returns null over anything that names no folder, including this
    /// program's own window.
    /// </summary>
    public static class ShellDrop
    {
        /// <summary>Where the resolver pointed: a folder path and its display label.</summary>
        public sealed record Target(string Path, string Label);

        // ---- Shell knowledge -------------------------------------------------

        private const uint GaRoot = 2;  // GA_ROOT: the top-level window

        [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }

        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]      private static extern int GetClassName(IntPtr hwnd, StringBuilder text, int max);

        /// <summary>The pointer's screen position, or (0, 0) if it cannot be read.</summary>
        public static (int x, int y) CursorPosition =>
            GetCursorPos(out var point) ? (point.X, point.Y) : (0, 0);

        private static string ClassOf(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            // GetClassName returns 0 on failure, and the empty string then matches no known class.
            return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        // ---- Resolution ------------------------------------------------------

        /// <summary>
        /// The destination the pointer is over: a folder icon under the pointer,
        /// else the desktop or the folder the Explorer window shows; null over
        /// anything that names no folder. ownWindow is this program's own HWND —
        /// returning null over it keeps a hover on the program's window from
        /// ever becoming a destination.
        /// </summary>
        public static Target Resolve(int x, int y, IntPtr ownWindow)
        {
            try
            {
                var under = WindowFromPoint(new Point { X = x, Y = y });
                if (under == IntPtr.Zero) return null;
                // GA_ROOT lifts a child control, such as the list view inside Explorer, to the
                // frame window whose handle the Shell window list reports.
                var topLevel = GetAncestor(under, GaRoot);
                if (topLevel == IntPtr.Zero) topLevel = under;
                // This is compared after the lift to the root window, so a child control of this
                // program's own window is also refused.
                if (topLevel == ownWindow) return null;

                var cls = ClassOf(topLevel);
                // Progman and WorkerW are the desktop's window classes.
                if (cls is "Progman" or "WorkerW")
                {
                    // The desktop — possibly over an icon, whose own folder is
                    // then the target.
                    var folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    if (!Directory.Exists(folder)) return null;
                    // An icon under the pointer takes precedence over the desktop itself.
                    return Refine(folder, x, y) ?? new Target(folder, "Desktop");
                }

                var path = FolderOfExplorerWindow(topLevel);
                if (path != null && Directory.Exists(path))
                {
                    return Refine(path, x, y) ?? new Target(path, FriendlyName(path));
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>The name of the list, data or tree item under the pointer —
        /// an icon in a list, or a row in the navigation pane — or null.</summary>
        private static string ItemNameUnderPointer(int x, int y)
        {
            var pos = (x, y);

            // The same point asked again within 80 ms reuses the last answer.
            var now = Environment.TickCount64;
            // The cache is keyed on both the time and the point. _lastProbePoint starts at
            // int.MinValue so the first call never matches it.
            if (now - _lastProbeAt < ProbeIntervalMs && pos == _lastProbePoint) {
                return _lastProbeName;
            }
            
            _lastProbeAt = now;
            _lastProbePoint = pos;
            // The name is cleared before probing, so a failed or itemless probe caches null for
            // the next 80 ms.
            _lastProbeName = null;

            try
            {
                var element = AutomationElement.FromPoint(new System.Windows.Point(x, y));
                var walker = TreeWalker.ControlViewWalker;
                // Walk up no further than six levels from the element under the pointer.
                for (var steps = 0; element != null && steps < 6; steps++)
                {
                    var control = element.Current.ControlType;
                    // The first list, data or tree item found on the way up wins, even if a closer
                    // ancestor of another type was passed.
                    if (control == ControlType.ListItem || control == ControlType.DataItem || control == ControlType.TreeItem)
                    {
                        _lastProbeName = element.Current.Name;
                        break;
                    }

                    element = walker.GetParent(element);
                }
            }
            catch { /* element gone between the point query and the walk */ }

            return _lastProbeName;
        }

        /// <summary>If the pointer sits on an item naming an existing folder inside
        /// <paramref name="folder"/>, that folder; otherwise null. A name with
        /// invalid file name characters, or one leading outside the folder, is
        /// rejected.</summary>
        private static Target Refine(string folder, int x, int y)
        {
            var name = ItemNameUnderPointer(x, y);
            // Path separators are invalid file name characters, so a name like ..\x never reaches
            // Combine.
            if (string.IsNullOrWhiteSpace(name) || name.AsSpan().ContainsAny(Path.GetInvalidFileNameChars()))
                return null;
            string candidate, root;
            try
            {
                // GetFullPath throws on some malformed paths, and that case counts as no
                // refinement.
                candidate = Path.GetFullPath(Path.Combine(folder, name));
            }
            catch { return null; }
            // A trailing separator is removed first so that appending one below does not double
            // it. For example, C:\Data\ becomes C:\Data; a drive root such as C:\ keeps its own.
            root = Path.TrimEndingDirectorySeparator(folder);
            // The separator is appended so a sibling sharing the prefix fails: with folder
            // C:\Data, the candidate C:\Data2 is rejected. A name of ".." or "." resolves to the
            // parent or to the folder itself, and both fail this check too.
            if (!candidate.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            if (!Directory.Exists(candidate)) return null;
            return new Target(candidate, FriendlyName(candidate));
        }

        private static long _lastProbeAt;
        private static (int, int) _lastProbePoint = (int.MinValue, int.MinValue);
        private static string _lastProbeName;
        private const int ProbeIntervalMs = 80;

        /// <summary>The folder an Explorer window shows, or null.</summary>
        private static string FolderOfExplorerWindow(IntPtr hwnd)
        {
            dynamic app;
            try
            {
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null) return null;
                object instance = Activator.CreateInstance(shellType);
                if (instance == null) return null;
                app = instance;
            }
            catch { return null; }

            dynamic windows;
            int count;
            try { windows = app.Windows(); count = windows.Count; }
            catch { return null; }

            for (var i = 0; i < count; i++)
            {
                dynamic window;
                try { window = windows.Item(i); }
                catch { continue; }
                if (window == null) continue;
                long handle;
                try { handle = (long)window.HWND; }
                catch { continue; }
                // The Shell reports HWND as a number, so it is widened to long before being
                // compared as a handle.
                if ((IntPtr)handle != hwnd) continue;
                // Only Explorer's own windows are trusted to show a folder.
                try { if (!((string)window.FullName).EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase)) return null; }
                catch { }
                try
                {
                    // The folder object's path is tried before the location URL.
                    var folder = window.Document?.Folder?.Self?.Path;
                    if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)) return folder;
                }
                catch { }
                try
                {
                    var url = (string)window.LocationURL;
                    if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
                        return uri.LocalPath;
                }
                catch { }
                // A handle matches at most one Shell window, so a match with no readable folder
                // ends the search.
                return null;
            }
            return null;
        }

        /// <summary>The last segment of a folder path, or the path itself for a
        /// drive root.</summary>
        private static string FriendlyName(string path)
        {
            // For C:\, trimming leaves C:, whose file name is empty, so the full path is shown
            // instead.
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            return string.IsNullOrEmpty(name) ? path : name;
        }
    }
}

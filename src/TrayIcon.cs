using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace FastShare;

/// <summary>
/// The icon in the notification area. A click brings the window back, a right-click opens its
/// menu, and the notifications shown while the window is away come from it.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon;

    public TrayIcon(Action onClick, Action onRightClick)
    {
        _icon = new Forms.NotifyIcon
        {
            // The program's own icon; without one the shell shows an empty space.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "FastShare",
            Visible = true
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Right) onRightClick();
            else if (e.Button == Forms.MouseButtons.Left) onClick();
        };
        // Clicking a notification means the same as clicking the icon.
        _icon.BalloonTipClicked += (_, _) => onClick();
    }

    /// <summary>
    /// Shows a notification from the icon. A balloon carries the information sign; otherwise only
    /// the title and the text are shown.
    /// </summary>
    public void Notify(string title, string text, bool balloon) =>
        _icon.ShowBalloonTip(5000, title, text, balloon ? Forms.ToolTipIcon.Info : Forms.ToolTipIcon.None);

    /// <summary>Takes the icon out of the notification area at once, rather than when the mouse next passes.</summary>
    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>Flashes the window's taskbar button until the window comes to the front.</summary>
    public static void FlashTaskbar(Window window)
    {
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = new WindowInteropHelper(window).Handle,
            Flags = FlashTray | FlashUntilForeground,
            Count = uint.MaxValue
        };
        FlashWindowEx(ref info);
    }

    private const uint FlashTray = 2, FlashUntilForeground = 12;

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}

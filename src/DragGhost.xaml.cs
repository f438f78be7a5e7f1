using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FastShare;

/// <summary>
/// The drag ghost shown under the cursor: a click-through, non-activating
/// tool window that shows the item count and where a drop would copy them.
/// </summary>
public partial class DragGhost : Window
{
    /// <summary>
    /// Index of the extended window style, as used by GetWindowLong and SetWindowLong.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    public DragGhost()
    {
        InitializeComponent();
        // Click-through: WS_EX_TRANSPARENT lets hit-testing pass the ghost by;
        // TOOLWINDOW keeps the task switcher clean; NOACTIVATE keeps focus where it was.
        SourceInitialized += (_, _) =>
        {
            // The window handle only exists once SourceInitialized fires, so the styles can't be
            // set in the constructor.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // The new flags are ORed in, so the styles WPF already set stay in place.
            SetWindowLong(hwnd, GwlExStyle, GetWindowLong(hwnd, GwlExStyle) | WsExTransparent | WsExToolWindow | WsExNoActivate);
        };
    }

    /// <summary>Apply the current prediction — the item count and the target's name;
    /// a null target asks for a drop on a folder or the desktop.</summary>
    public void Describe(int itemCount, string? target)
    {
        // Example: 1234 shows as "1,234 items" in an en-US culture.
        string count = itemCount == 1 ? "1 item" : $"{itemCount:N0} items";
        if (target is null)
        {
            Glyph.Text = "\uE711";   // add
            Caption.Text = count + " — drop on a folder or the desktop";
            return;
        }
        Glyph.Text = "\uE896";       // copy
        Caption.Text = "Copy " + count + " to " + target;
    }

    /// <summary>Place the chip 18 px below-right of a screen (device pixel) position,
    /// converted to DIPs.</summary>
    public void MoveTo(int screenX, int screenY)
    {
        // Before the window has a presentation source, the identity matrix treats device pixels as
        // DIPs.
        Matrix device =
            PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
            ?? Matrix.Identity;
        // The 18 px are added in device pixels before the conversion, so at 150% scaling the
        // offset comes to 12 DIPs.
        var dip = device.Transform(new Point(screenX + 18, screenY + 18));
        Left = dip.X;
        Top = dip.Y;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TalbeLor.Desktop.Services;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// "Pick from screen": takes one colour from anywhere on the screen. On Windows every screen is
/// frozen under a still picture of itself, one borderless window per screen, with the magnifier
/// beside the pointer; a click takes the pixel, Escape takes none. On the Mac the system's own
/// colour sampler does the picking. Other systems offer no way to read the screen, so
/// <see cref="IsAvailable"/> is false there and nothing is opened.
/// </summary>
public sealed class ScreenEyedropper
{
    private readonly List<Window> _overlays = [];
    private readonly TaskCompletionSource<string?> _picked = new();
    private ColorLoupe.Magnifier? _magnifier;

    public static bool IsAvailable => OperatingSystem.IsWindows() || OperatingSystem.IsMacOSVersionAtLeast(10, 15);

    /// <summary>
    /// Starts the pick. With <paramref name="stills"/> the screens are frozen under their still
    /// pictures (Windows); without, the magnifier follows the pointer over the live screen and the
    /// keys pick. Cancelling <paramref name="session"/> ends the pick with no colour.
    /// </summary>
    public ScreenEyedropper(TopLevel owner, bool stills, CancellationToken session)
    {
        session.Register(() => Dispatcher.UIThread.Post(Close));
        if (OperatingSystem.IsMacOS())
        {
            MacSampler.Sample(hex => Dispatcher.UIThread.Post(() => Finish(hex)));
            return;
        }
        if (!OperatingSystem.IsWindows()) { Finish(null); return; }
        if (stills)
        {
            foreach (var screen in owner.Screens?.All ?? []) _overlays.Add(Still(screen));
            foreach (var overlay in _overlays) overlay.Show();
        }
        var at = TryCursor(out var cursor) ? cursor : owner.PointToScreen(default);
        _magnifier = ColorLoupe.OpenMagnifier(at.X, at.Y, true, null, () => Picked.IsCompleted,
            () => Finish(ColorLoupe.ColourHere()), () => { });
        _magnifier.Present();
    }

    /// <summary>The colour taken as "#RRGGBB", or null when the pick ended without one.</summary>
    public Task<string?> Picked => _picked.Task;

    /// <summary>The system pointer's place in screen pixels (Windows).</summary>
    public static bool TryCursor(out PixelPoint at)
    {
        at = default;
        if (!OperatingSystem.IsWindows() || !GetCursorPos(out var point)) return false;
        at = new PixelPoint(point.X, point.Y);
        return true;
    }

    /// <summary>Ends the pick with the colour under the loupe.</summary>
    public void Take() => Finish(ColorLoupe.ColourHere());

    /// <summary>Ends the pick with no colour and gives the screen back.</summary>
    public void Close() => Finish(null);

    private void Finish(string? hex)
    {
        foreach (var overlay in _overlays.Where(o => o.IsVisible)) overlay.Close();
        _magnifier?.Close();
        _magnifier = null;
        _picked.TrySetResult(hex);
    }

    /// <summary>One screen, read and laid over itself exactly, so what is clicked holds still.</summary>
    private Window Still(Avalonia.Platform.Screen screen)
    {
        var shot = ColorLoupe.CaptureScreen(screen.Bounds, screen.Scaling);
        using var bitmap = shot.ToBitmap();
        var overlay = new Window
        {
            WindowDecorations = WindowDecorations.None,
            Topmost = true,
            ShowInTaskbar = false,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = screen.Bounds.Position,
            Width = screen.Bounds.Width / screen.Scaling,
            Height = screen.Bounds.Height / screen.Scaling,
            Cursor = new Cursor(StandardCursorType.Cross),
            Content = new Image { Source = BitmapBridge.ToAvalonia(bitmap), Stretch = Stretch.Fill },
        };
        overlay.PointerMoved += (_, e) =>
        {
            var p = overlay.PointToScreen(e.GetPosition(overlay));
            ColorLoupe.MoveTo(p.X, p.Y);
        };
        overlay.PointerPressed += (_, e) =>
        {
            // The still picture's own pixel, so a screen that changed meanwhile does not matter.
            var p = e.GetPosition(overlay);
            int x = Math.Clamp((int)(p.X * screen.Scaling), 0, shot.Width - 1);
            int y = Math.Clamp((int)(p.Y * screen.Scaling), 0, shot.Height - 1);
            Finish(shot.Hex(x, y));
        };
        overlay.KeyDown += (_, e) =>
        {
            if (ColorLoupe.Route(e.Key)) e.Handled = true;
            else if (e.Key == Key.Escape) Close();
        };
        return overlay;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Win32Point { public int X, Y; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Win32Point point);

    /// <summary>The Mac's NSColorSampler, called through the Objective-C runtime.</summary>
    private static class MacSampler
    {
        private const string ObjC = "/usr/lib/libobjc.dylib";
        private delegate void Handler(IntPtr block, IntPtr colour);
        private static readonly Handler Callback = Sampled;
        private static IntPtr _block;
        private static Action<string?>? _done;

        [StructLayout(LayoutKind.Sequential)]
        private struct BlockLiteral { public IntPtr Isa; public int Flags, Reserved; public IntPtr Invoke, Descriptor; }

        [DllImport(ObjC)] private static extern IntPtr objc_getClass(string name);
        [DllImport(ObjC)] private static extern IntPtr sel_registerName(string name);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr target, IntPtr selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr target, IntPtr selector, IntPtr argument);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern double SendDouble(IntPtr target, IntPtr selector);

        public static void Sample(Action<string?> done)
        {
            _done = done;
            if (_block == IntPtr.Zero)
            {
                // One global block for the life of the program: global blocks are never copied or freed.
                var descriptor = Marshal.AllocHGlobal(16);
                Marshal.WriteInt64(descriptor, 0);
                Marshal.WriteInt64(descriptor, 8, Marshal.SizeOf<BlockLiteral>());
                var system = NativeLibrary.Load("/usr/lib/libSystem.dylib");
                var literal = new BlockLiteral
                {
                    Isa = NativeLibrary.GetExport(system, "_NSConcreteGlobalBlock"),
                    Flags = 1 << 28,
                    Invoke = Marshal.GetFunctionPointerForDelegate(Callback),
                    Descriptor = descriptor,
                };
                _block = Marshal.AllocHGlobal(Marshal.SizeOf<BlockLiteral>());
                Marshal.StructureToPtr(literal, _block, false);
            }
            var sampler = Send(Send(objc_getClass("NSColorSampler"), sel_registerName("alloc")), sel_registerName("init"));
            Send(sampler, sel_registerName("showSamplerWithSelectionHandler:"), _block);
        }

        private static void Sampled(IntPtr block, IntPtr colour)
        {
            string? hex = null;
            if (colour != IntPtr.Zero)
            {
                var srgb = Send(colour, sel_registerName("colorUsingColorSpace:"),
                    Send(objc_getClass("NSColorSpace"), sel_registerName("sRGBColorSpace")));
                if (srgb != IntPtr.Zero)
                {
                    byte Channel(string name) => (byte)Math.Round(Math.Clamp(SendDouble(srgb, sel_registerName(name)), 0, 1) * 255);
                    hex = $"#{Channel("redComponent"):X2}{Channel("greenComponent"):X2}{Channel("blueComponent"):X2}";
                }
            }
            _done?.Invoke(hex);
        }
    }
}

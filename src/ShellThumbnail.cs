/*
 * Asks the Windows shell for a thumbnail of any file it has a handler for and returns it as a
 * frozen WPF bitmap. It returns null when the shell item, the image or the conversion fails. Once
 * obtained, the GDI bitmap and the COM factory are released on every path.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DropToPhone;

/// <summary>Office, PDF, and other handler previews via the Windows shell (no extra installs).</summary>
internal static class ShellThumbnail
{
    private const int ResizeToFit = 0;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
        IntPtr pbc,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    public static BitmapSource? ForFile(string path, int edge = 900)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        var hr = SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory);
        if (hr != 0 || factory == null)
        {
            return null;
        }

        try
        {
            // GetImage is declared without a return code, so a failing result is thrown as an
            // exception and ends in the catch that returns null.
            factory.GetImage(new Size { cx = edge, cy = edge }, ResizeToFit, out var hbitmap);
            if (hbitmap == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var image = Imaging.CreateBitmapSourceFromHBitmap(
                    hbitmap,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing lets the bitmap be used from threads other than the one that created
                // it.
                image.Freeze();
                return image;
            }
            finally
            {
                DeleteObject(hbitmap);
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            // Runs after the early null return for an empty handle as well.
            Marshal.ReleaseComObject(factory);
        }
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        void GetImage(
            [In] Size size,
            [In] int flags,
            out IntPtr phbm);
    }

    private struct Size
    {
        public int cx;
        public int cy;
    }
}

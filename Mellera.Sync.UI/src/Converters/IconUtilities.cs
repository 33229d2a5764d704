/*
 * Turns a GDI+ Icon into a WPF ImageSource by way of an unmanaged bitmap handle, which is freed
 * once WPF has copied its pixels.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Mellera.Sync.UI.Converters
{
    public static class IconUtilities
    {
        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteObject", SetLastError = true)]
        [return:
            MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(System.IntPtr hObject);

        public static ImageSource ToImageSource(this Icon icon)
        {
            var bitmap = icon.ToBitmap();
            // GetHbitmap allocates a GDI object the caller must free; the managed Bitmap is no
            // longer needed once the handle exists.
            IntPtr bitmapData = bitmap.GetHbitmap();
            bitmap.Dispose();
            ImageSource imageSource = Imaging.CreateBitmapSourceFromHBitmap(bitmapData, IntPtr.Zero,
                Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

            // SetLastError = true lets Win32Exception pick up the error code when freeing the
            // handle fails.
            if (!DeleteObject(bitmapData))
            {
                throw new Win32Exception();
            }

            return imageSource;
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace ZalveLix.Utility
{
    /// <summary>
    /// Native calls and window helpers.
    /// </summary>
    public static class WinAPI
    {
        /// <summary>
        /// Frees a GDI object, such as the HBITMAP that DoseItem makes for its thumbnail.
        /// </summary>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Restores a minimised window and brings it to the front.
        /// </summary>
        public static void ActivateWindow(Window window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
        }
    }
}

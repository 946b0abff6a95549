using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VideoConverterUI
{
    /// <summary>
    /// What Windows tells of a monitor, for the start-up log: its name and the scale its DPI sets.
    /// </summary>
    public static class ScreenInterrogatory
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(Point pt, uint dwFlags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// The monitor's name, as the display settings show it; the device name when Windows gives
        /// none.
        /// </summary>
        public static string DeviceFriendlyName(Screen screen)
        {
            DISPLAY_DEVICE device = new DISPLAY_DEVICE();
            device.cb = Marshal.SizeOf(device);
            try
            {
                if (EnumDisplayDevices(screen.DeviceName, 0, ref device, 0) && !string.IsNullOrEmpty(device.DeviceString))
                    return device.DeviceString;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }
            return screen.DeviceName;
        }

        /// <summary>
        /// The monitor's effective DPI over 96: 1.5 at 150 %; 1 when Windows does not tell.
        /// </summary>
        public static double GetScale(Screen screen)
        {
            try
            {
                // MONITOR_DEFAULTTONEAREST, MDT_EFFECTIVE_DPI
                IntPtr monitor = MonitorFromPoint(new Point(screen.Bounds.Left + 1, screen.Bounds.Top + 1), 2);
                if (GetDpiForMonitor(monitor, 0, out uint dpiX, out uint dpiY) == 0)
                    return dpiX / 96.0;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }
            return 1.0;
        }
    }
}

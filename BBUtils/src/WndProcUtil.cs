using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using BBLogLibraryCore;

namespace PrideVex
{
    /// <summary>
    /// The WTS session change codes (lock, unlock, logon, …) of WM_WTSSESSION_CHANGE.
    /// </summary>
    public enum SessionNotification
    {
        ConsoleConnect = 1, ConsoleDisconnect, RemoteConnect, RemoteDisconnect, Logon, Logoff, Lock, Unlock, RemoteControl
    }

    public class SessionNotificationEventArgs : EventArgs
    {
        public SessionNotificationEventArgs(SessionNotification notification)
        {
            Notification = notification;
        }

        public SessionNotification Notification { get; }
    }

    /// <summary>
    /// Watches a window's messages and raises SessionChanged when the user's session changes.
    /// </summary>
    public class WndProcUtil
    {
        const int WM_WTSSESSION_CHANGE = 0x02B1;
        const int NOTIFY_FOR_THIS_SESSION = 0;

        public event EventHandler<SessionNotificationEventArgs> SessionChanged;

        public WndProcUtil(Window window)
        {
            // The window is built before it has a handle, so the hook waits until it gets one.
            window.SourceInitialized += (sender, e) =>
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                HwndSource.FromHwnd(hwnd).AddHook(WndProc);
                if (!WTSRegisterSessionNotification(hwnd, NOTIFY_FOR_THIS_SESSION))
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed WTSRegisterSessionNotification");
            };
            window.Closed += (sender, e) => WTSUnRegisterSessionNotification(new WindowInteropHelper(window).Handle);
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_WTSSESSION_CHANGE)
                SessionChanged?.Invoke(this, new SessionNotificationEventArgs((SessionNotification)wParam.ToInt32()));
            return IntPtr.Zero;
        }

        [DllImport("wtsapi32.dll")]
        static extern bool WTSRegisterSessionNotification(IntPtr hwnd, int flags);
        [DllImport("wtsapi32.dll")]
        static extern bool WTSUnRegisterSessionNotification(IntPtr hwnd);
    }
}

using System;
using System.Reflection;
using BBLogLibraryCore;

namespace VideoLibrary
{
    /// <summary>
    /// Logs "Enter" when made and "Exit" when disposed, so a using block logs both ends of the
    /// method it wraps.
    /// </summary>
    public sealed class LogAuto : IDisposable
    {
        readonly MethodBase method;

        public LogAuto(MethodBase method)
        {
            this.method = method;
            BBLog.Info(method, "Enter");
        }

        public void Dispose()
        {
            BBLog.Info(method, "Exit");
        }
    }
}

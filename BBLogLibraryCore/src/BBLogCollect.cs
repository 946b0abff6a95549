using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
namespace BBLogLibraryCore {
	public enum BBLogMode { SubSessionManual, SubSessionPerProcess };
	public enum BBLogCollect {
		/// <summary>
		/// Last2Sessions is pinned to 0, so it is the default value of an unset BBLogCollect field.
		/// </summary>
		Last2Sessions = 0,
		Today,
		Last2Days,
		Last5Days,
		PrevSession,
		Prev2Sessions,
		Prev3Sessions,
		Prev4Sessions,
	};
	public enum BBLogLevel {
		Info = 0, Debug, Verbose
	};
    public enum BBLogNotify {
        /// <summary>
        /// Fixed at 9 and 10: the host sends the number to the log server.
        /// </summary>
        ServerStop = 9, ServerSendLog = 10,
        /// <summary>
        /// Asks the running server for its send-report dialog, like ServerSendLog with no message.
        /// </summary>
        Refresh,
        /// <summary>
        /// The host failed to start; the server writes it into the host's log.
        /// </summary>
        FatalError,
    };

	public enum BBLogLibState {
		ReadThreadExited, SendReport
	};
}

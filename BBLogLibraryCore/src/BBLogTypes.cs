using System;

namespace BBLogLibraryCore
{
    /// <summary>
    /// A send-report request. The host writes it as JSON into a ServerSendLog notification and
    /// the log server reads it back; every member defaults to false or null.
    /// </summary>
    public class BBSendLogParams
    {
        public bool Silent { get; set; }
        public bool NoDialog { get; set; }
        public bool NoProgress { get; set; }
        public bool ErrorsOnly { get; set; }
        public string Email { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public string TextBottom { get; set; }
        public BBLogCollect? LogCollect { get; set; }
        public string[] AttachedFiles { get; set; }
    }

    /// <summary>
    /// Raised by the log server's read thread through BBLog.StateChanged. Msg is the JSON of a
    /// BBSendLogParams for SendReport, or null.
    /// </summary>
    public class BBLogLibStateEventArgs : EventArgs
    {
        public BBLogLibState State { get; set; }
        public string Msg { get; set; }
    }

    /// <summary>
    /// One log session: a sub-folder of the log folder that holds the session's files.
    /// </summary>
    public class BBLogSessionInfo
    {
        public string path;
        internal DateTime time;
    }
}

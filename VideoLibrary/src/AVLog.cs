/*
 * Routes FFmpeg's native log output into BBLog and, between EnableLog and DisableLog, also
 * collects it as one string. SetFFMPEGLogCallback must be called first so that FFmpeg calls
 * FFMPEGLogCallBack. That callback drops all but info and error messages, and it does nothing
 * while collection is off. The log buffer doubles as the lock object shared by the callback and
 * the two switch methods. Lines from several threads are therefore formatted one at a time, and
 * the flag and the text change together.
 */
using BBLogLibraryCore;
using FFmpeg.AutoGen;
using System;
using System.Text;

namespace VideoLibrary
{
    public class AVLog
    {
        private static byte[] aFFMPEGLogBuffer = new byte[8192];
        private static bool bFFMPEGLogToString = false;
        private static String sFFMPEGLogString = "";
        /// <summary>
        /// Holds the delegate passed to native code so that it stays reachable and is not collected
        /// while FFmpeg can still call it.
        /// </summary>
        static private av_log_set_callback_callback pLogCallback = null;

        public static String GetFFMPEGErrorString(int iError)
        {
            byte[] aErrorBuffer = new byte[8192];

            // The array is pinned so the native writer gets a stable address, and the handle is
            // freed as soon as the call returns.
            var buffer_handle = System.Runtime.InteropServices.GCHandle.Alloc(aErrorBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            unsafe
            {
                ffmpeg.av_make_error_string((byte*)buffer_handle.AddrOfPinnedObject(), (ulong)aErrorBuffer.Length, iError);
            }
            buffer_handle.Free();

            int iStrLen = 0;
            // The message ends at the first zero byte; if none is found, the whole buffer is
            // decoded.
            for (iStrLen = 0; iStrLen < aErrorBuffer.Length; iStrLen++)
            {
                if (aErrorBuffer[iStrLen] == 0)
                {
                    break;
                }
            }
            return Encoding.ASCII.GetString(aErrorBuffer, 0, iStrLen);
        }

        public static unsafe void FFMPEGLogCallBack(void* pAVClass, int iLevel, string sFormat, byte* pArgs)
        {
            if ((iLevel != ffmpeg.AV_LOG_INFO) && (iLevel != ffmpeg.AV_LOG_ERROR))
            {
                return;
            }

            lock (aFFMPEGLogBuffer)
            {
                if (bFFMPEGLogToString)
                {
                    Array.Clear(aFFMPEGLogBuffer, 0, aFFMPEGLogBuffer.Length);

                    var buffer_handle = System.Runtime.InteropServices.GCHandle.Alloc(aFFMPEGLogBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
                    // Set to 1 for every line, this in/out flag asks the formatter to put the
                    // context prefix in front of the message.
                    int iPrintNewLine = 1;

                    ffmpeg.av_log_format_line(pAVClass, iLevel, sFormat, pArgs, (byte*)buffer_handle.AddrOfPinnedObject(), aFFMPEGLogBuffer.Length, &iPrintNewLine);
                    buffer_handle.Free();

                    int iStrLen = 0;
                    for (iStrLen = 0; iStrLen < aFFMPEGLogBuffer.Length; iStrLen++)
                    {
                        if (aFFMPEGLogBuffer[iStrLen] == 0)
                        {
                            break;
                        }
                    }

                    String sNewLine = Encoding.ASCII.GetString(aFFMPEGLogBuffer, 0, iStrLen);

                    if (iLevel == ffmpeg.AV_LOG_ERROR)
                    {
                        BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "{0}", sNewLine);
                    }
                    else
                    {
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "{0}", sNewLine);
                    }

                    sFFMPEGLogString += sNewLine;
                }
            }
        }

        public static unsafe void SetFFMPEGLogCallback()
        {
            pLogCallback = new av_log_set_callback_callback(FFMPEGLogCallBack);
            ffmpeg.av_log_set_callback(pLogCallback);
        }

        public static void EnableLog()
        {
            lock (aFFMPEGLogBuffer)
            {
                bFFMPEGLogToString = true;
                // Each enable starts a fresh collection; DisableLog leaves the text in place, so
                // it is only dropped here.
                sFFMPEGLogString = "";
            }
        }

        public static String DisableLog()
        {
            lock (aFFMPEGLogBuffer)
            {
                bFFMPEGLogToString = false;
                return sFFMPEGLogString;
            }
        }
    }
}

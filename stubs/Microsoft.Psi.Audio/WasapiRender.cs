// Stand-in for the audio device of Microsoft.Psi.Audio, which no registry serves: the members
// VideoLibrary's TAudioPlayer calls, with one default output device that takes the audio it is
// given and plays nothing.
using System;
using System.Collections.Generic;

namespace Microsoft.Psi.Audio
{
    public class TDeviceDescr
    {
        public string sDescription;
        public string sID;
        public bool bDefault;
    }

    public static class DeviceUtil
    {
        public static IEnumerable<TDeviceDescr> GetDevices()
        {
            yield return new TDeviceDescr() { sDescription = "Default output", sID = "", bDefault = true };
        }
    }

    public class WaveFormat
    {
        public int SampleRate { get; private set; }
        public int Channels { get; private set; }
        public int BitsPerSample { get; private set; }

        /// <summary>
        /// Interleaved 32-bit float samples.
        /// </summary>
        public static WaveFormat CreateIeeeFloat(int sampleRate, int channels)
        {
            return new WaveFormat() { SampleRate = sampleRate, Channels = channels, BitsPerSample = 32 };
        }
    }

    public class WasapiRender : IDisposable
    {
        WaveFormat format;

        public void Initialize(object audioLevelCallback, string deviceId)
        {
        }

        public void StartRendering(int bufferLength, int targetLatencyMs, int gain, WaveFormat format)
        {
            this.format = format;
        }

        public void StopRendering()
        {
            format = null;
        }

        public void Reset()
        {
        }

        public void AppendAudio(byte[] audioBuffer, bool overwritePending)
        {
            if (format == null)
                throw new InvalidOperationException("Not rendering");
        }

        public void Dispose()
        {
            format = null;
        }
    }
}

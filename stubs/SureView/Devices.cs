// Stand-in for the host's device SDK (namespace SureView.Devices): the interfaces a device
// plug-in implements and the types they use, with only the members the plug-in calls.
using System;
using System.Diagnostics;

namespace SureView.Devices
{
    #region Interfaces
    public interface IDevice { }
    public interface ITelemetry { }
    public interface IAudio { }

    public interface IDeviceConnectDisconnect
    {
        ServerDetails Server { get; set; }
        void DeviceConnect();
        void DeviceDisconnect();
    }

    public interface IDeviceConnectTimeout { int DeviceConnectTimeout { get; set; } }
    public interface ICamera { byte[] CameraDataGetStartCode(); }

    public interface ICameraMultiple
    {
        void CameraStartLive();
        void CameraStop();
    }

    public interface ICameraMultipleNumbers
    {
        int CameraNumber { get; set; }
        int[] CameraNumbers { get; set; }
    }

    public interface ICameraBackInTime { void CameraStartPlayback(DateTime start); }
    public interface ICameraQuality { Quality CameraQuality { get; set; } }
    public interface ICameraNewImageEvent { event EventHandler<NewImageEventArgs> CameraNewImage; }
    public interface ICameraSave { void CameraSaveImage(string fileName); }
    public interface ICameraDataInfo { DeviceDataFormat CameraDataFormat { get; } }
    public interface ICameraDataEvent { event EventHandler<DeviceDataEventArgs> CameraDataReceived; }
    public interface ITelemetryMove { void TelemetryMove(Direction direction); }
    public interface ITelemetryMoveContinuous { void TelemetryMoveStop(); }
    public interface ITelemetrySpeed { Speed TelemetrySpeed { get; set; } }

    public interface ITelemetryZoom
    {
        void TelemetryZoomTele();
        void TelemetryZoomWide();
    }

    public interface ITelemetryZoomContinuous { void TelemetryZoomStop(); }
    public interface ITelemetryPresetGoTo { void TelemetryPresetGoTo(int presetNumber); }
    public interface IAudioMultipleNumbers { int AudioNumber { get; set; } }

    public interface IAudioReceive
    {
        void AudioReceiveOn();
        void AudioReceiveOff();
        int NumListenAudioBuffers { get; }
        int AudioListenBufferSize { get; }
    }

    public interface IAudioReceiveDataEvent { event EventHandler<DeviceDataEventArgs> AudioDataReceived; }
    #endregion

    #region Types
    /// <summary>
    /// Address and credentials of a camera server.
    /// </summary>
    public class ServerDetails
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public enum Quality { Quality1, Quality2, Quality3, Quality4, Quality5 }

    public enum Speed { Speed1, Speed2, Speed3, Speed4, Speed5 }

    public enum Direction { Up = 1, Down, Left, Right, UpLeft, UpRight, DownLeft, DownRight }

    public enum DeviceDataFormat { DEVICE_DATA_FORMAT_YUV420, DEVICE_DATA_FORMAT_AUDIO_PCM }

    /// <summary>
    /// Media data handed from a device to the host.
    /// </summary>
    public class DeviceDataEventArgs : EventArgs
    {
        public byte[] Data { get; }
        public DeviceDataFormat Format { get; }
        public int Channel { get; }
        public int Offset { get; }
        public int Length { get; }
        public int Width { get; }
        public int Height { get; }

        public DeviceDataEventArgs(byte[] data, DeviceDataFormat format, int channel)
            : this(data, format, channel, 0, data.Length, 0, 0) { }

        public DeviceDataEventArgs(byte[] data, DeviceDataFormat format, int channel, int offset, int length, int width, int height)
        {
            Data = data; Format = format; Channel = channel;
            Offset = offset; Length = length; Width = width; Height = height;
        }
    }

    public class NewImageEventArgs : EventArgs { }
    #endregion

    #region Audio device
    public class WaveFormat
    {
        public short FormatTag, Channels, BitsPerSample;
        public int SamplesPerSec;

        public WaveFormat(short formatTag, short channels, int samplesPerSec, short bitsPerSample)
        {
            FormatTag = formatTag; Channels = channels; SamplesPerSec = samplesPerSec; BitsPerSample = bitsPerSample;
        }
    }

    /// <summary>
    /// Stand-in for the host's wave output: one device, which traces what it is given.
    /// </summary>
    public class WaveAudio
    {
        /// <summary>
        /// Always one device here, whatever outputs the machine has; the constructor ignores
        /// deviceId and recording.
        /// </summary>
        public static int WaveOutDevices => 1;

        readonly WaveFormat format;

        public WaveAudio(int deviceId, WaveFormat format, bool recording)
        {
            this.format = format;
        }

        public void Start(int bufferCount, int bufferSize)
        {
            Trace.WriteLine("WaveAudio start: " + bufferCount + " buffers of " + bufferSize + " bytes, " + format.SamplesPerSec + " Hz " + format.BitsPerSample + "-bit.");
        }

        public void Play(byte[] data, int length)
        {
            Trace.WriteLine("WaveAudio play: " + length + " bytes.");
        }

        public void Stop()
        {
            Trace.WriteLine("WaveAudio stop.");
        }
    }
    #endregion
}

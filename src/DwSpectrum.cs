/*
 * Wraps a native camera-server adaptor library in a Windows Forms control that implements the
 * host's device, camera, PTZ and audio interfaces. Construction creates one native adaptor per
 * instance and registers the instance in a static map keyed by a fresh UUID. The native callbacks
 * use that map to send replies, video frames and audio frames back to the right instance.
 * DeviceConnect uses a SpectrumAgent to log in and load the camera list, and CameraStart then
 * opens one native client for each selected channel, using interface ids issued by the agent.
 * Frames are raised as events when the process is the proxy worker; otherwise video is converted
 * and drawn and audio is played here. PTZ calls need a connection, and audio needs live channels
 * to be open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;

using SureView.Devices;
using SureView.Media.Renderer;
using Spectrum.API;

namespace DevDwSpectrum
{
    public delegate void BufferReadyEvent(byte[] data);

    /// <summary>
    /// Integer error codes: -1 and 0 for the generic cases, and 16 to 18 for connection-related
    /// failures.
    /// </summary>
    enum AppErrorCode
    {
        eAppError_Nok = -1,
        eAppError_No = 0,

        eAppError_FailedToConnect=16,
        eAppError_Disconnect=17,
        eAppError_FailedToLogin=18,

    }

	/// <summary>
	/// Summary description for DwSpectrum.
	/// </summary>
	public class DwSpectrum : System.Windows.Forms.UserControl,
		IDeviceConnectDisconnect,
        IDeviceConnectTimeout,
		ICameraMultipleNumbers,
		ICameraMultiple,
		ICameraBackInTime,
		ICameraQuality,
		ICameraNewImageEvent,
		ICameraSave,
		ICameraDataInfo,
		ICameraDataEvent,
		ICamera,
		ITelemetryMoveContinuous,
		ITelemetryMove,
		ITelemetryPresetGoTo,
		ITelemetrySpeed,
		ITelemetryZoomContinuous,
		ITelemetryZoom,
		ITelemetry,
        IAudioMultipleNumbers,
        IAudioReceiveDataEvent,
        IAudioReceive,
        IAudio,
		IDevice
	{
        #region Resources for Interop
        /// <summary>
        /// Callback signatures the native adaptor invokes. They use StdCall, while the imported
        /// functions below use Cdecl. handleIndex is matched against keys of m_hHandler to find the
        /// receiving instance.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void ReplyCallback(string handleIndex, string id, Int32 errorCode, string errorMessage);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void ReplyVideoFrame(string handleIndex, string id, Int32 channel, Int32 size, Int32 width, Int32 height, IntPtr videoFrame);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void ReplyAudioFrame(string handleIndex, string id, Int32 channel, Int32 size, IntPtr audioFrame);

        /* Adaptor - Create and Destroy instance */
        [DllImport("AdaptorAgency.dll", CallingConvention = CallingConvention.Cdecl)]
            static extern IntPtr version();
        [DllImport("AdaptorAgency.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr createAdaptor(int productType);
        [DllImport("AdaptorAgency.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void destroyAdaptor(IntPtr agency);

        /// <summary>
        /// The native result is a one-byte boolean, so it is marshalled as I1 rather than the
        /// default four-byte Win32 BOOL.
        /// </summary>
        [DllImport("AdaptorAgency.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool openClient(IntPtr agency, string uuid, string host, Int32 port, string userId, string passwd, Int32 channel, string parameter);
        [DllImport("AdaptorAgency.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void closeClient(IntPtr agency, string uuid);
        [DllImport("AdaptorAgency.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void setAudioEnabled(IntPtr agency, string uuid, bool enabled);
        /// <summary>
        /// Registers the reply callback together with this instance's UUID, which m_replyCallback
        /// then looks up in m_hHandler.
        /// </summary>
        [DllImport("AdaptorAgency.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void setReplyClientDelegate( IntPtr agency, [MarshalAs(UnmanagedType.FunctionPtr)]ReplyCallback callback, string handleIndex);
        [DllImport("AdaptorAgency.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void setReplyClientVideoDelegate(IntPtr agency, [MarshalAs(UnmanagedType.FunctionPtr)]ReplyVideoFrame callback);
        [DllImport("AdaptorAgency.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void setReplyClientAudioDelegate(IntPtr agency, [MarshalAs(UnmanagedType.FunctionPtr)]ReplyAudioFrame callback);

        #endregion
        /// <summary>
        /// Shared by all instances in the process. It maps each instance's UUID to the instance so
        /// static callbacks can find their target. Entries are added in InitializeResources and
        /// removed in DestroyResources.
        /// </summary>
        public static Dictionary<string, DwSpectrum> m_hHandler = null;

        #region Member variables
        /// <summary>
        /// Created by startConnectionTimer; stopConnectionTimer assumes it already exists.
        /// </summary>
        private System.Timers.Timer connectionTimer;
        /// <summary>
        /// Native adaptor pointer from createAdaptor. It is reset to IntPtr.Zero after
        /// destroyAdaptor, so a second DestroyResources call does not free it twice.
        /// </summary>
        private IntPtr m_pAdaptorAgency = IntPtr.Zero;
        private Renderer screenRenderer = null;
        /// <summary>
        /// Per-instance GUID string that keys m_hHandler and is registered with the native reply
        /// callback.
        /// </summary>
        private string m_sUuid;
        private ServerDetails server = null;
        /// <summary>
        /// Set only once DeviceConnect sees the agent report a connection. The camera property
        /// setters and PTZ methods check it first.
        /// </summary>
        private bool m_bIsConnected = false;
        /// <summary>
        /// Replaced by a new agent on every DeviceConnect. Its Info holds the camera list and the
        /// interface-id map used by every channel operation.
        /// </summary>
        public SpectrumAgent agent;
        /// <summary>
        /// When true, frames and audio are raised as events instead of being rendered or played in
        /// this control.
        /// </summary>
        bool isProxied = false;
        int deviceConnectTimeout;
        Speed telemetrySpeed;
        int audioNumber;
        #endregion
        #region Private constructor and destructor
        /// <summary>
        /// Custom constructor for the DwSpectrum class.
        /// </summary>
        public DwSpectrum()
        {
            // Creates the window handle first, so that Handle passed to the Renderer below refers
            // to a real window.
            CreateControl();
            // Cleared before the camera setters run below, so setting CameraNumber and
            // CameraNumbers here does not try to start live video.
            m_bIsConnected = false;

            // Create renderer with current window handle
            screenRenderer = new Renderer(Handle);

            // Ten seconds, in milliseconds. DeviceConnect uses it as its polling deadline and
            // startConnectionTimer uses it as the timer interval.
            DeviceConnectTimeout = 10 * 1000;
            CameraNumber = 1;
            CameraNumbers = null;
            m_nAudioChannel = -1;

            // Frames and audio are forwarded as events only when the process is named
            // DeviceProxyWorker.
            IsProxied = System.Diagnostics.Process.GetCurrentProcess().ProcessName == "DeviceProxyWorker";
            // The buffer uses the same 2048-byte size that AudioReceiveOn passes to the wave
            // player. Its BufferReady event sends filled data to audioListenBuffer_BufferReady.
            audioListenBuffer = new AudioBuffer(AudioListenBufferSize);
            audioListenBuffer.BufferReady += audioListenBuffer_BufferReady;

            // Field initializers have already assigned the three callback delegates by this point,
            // so InitializeResources registers non-null delegates.
            InitializeResources();
        }

        /// <summary>
        /// Disconnect and free the adaptor.
        /// </summary>
        ~DwSpectrum()
        {
            // DestroyResources also runs from Dispose(true). The zero check on the adaptor pointer
            // stops the native destroy from running a second time.
            DestroyResources();
            System.Diagnostics.Trace.WriteLine("Destroyed DwSpectrum.");
        }


        /// <summary>
        /// Disconnect and free the adaptor when the host disposes the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) DestroyResources();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Create SDK Manager instance.
        /// </summary>
        private void InitializeResources()
        {
            /* version check */
            IntPtr ptrVer = version();
            // The native version string is read as ANSI text and used only for the trace line.
            String ver = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptrVer);
            Trace.WriteLine("Spectrum Library for SureView. Version " + ver);

            // Product type 0 is passed as is. Each control instance owns its own adaptor.
            m_pAdaptorAgency = createAdaptor(0);

            m_sUuid = System.Guid.NewGuid().ToString();
            // The shared map is created lazily by the first instance and then reused by all later
            // instances in the process.
            if ( m_hHandler == null )
            {
                m_hHandler = new Dictionary<string, DwSpectrum>();
                Trace.WriteLine("Create SDK Manager.");
            }
            // Adding the same key twice would throw, but each instance gets a new GUID, so keys do
            // not collide.
            m_hHandler.Add(m_sUuid, this);

            // The delegates are passed from instance fields, so they stay referenced as long as
            // the control does. The garbage collector cannot reclaim them while the native side
            // may still call them.
            setReplyClientDelegate(m_pAdaptorAgency, m_replyCallback, m_sUuid);
            setReplyClientVideoDelegate(m_pAdaptorAgency, m_replyVideoFrame);
            setReplyClientAudioDelegate(m_pAdaptorAgency, m_replyAudioFrame);
        }

        /// <summary>
        /// Destroy SDK Manager instance.
        /// </summary>
        private void DestroyResources()
        {
            // Disconnects first, because closing channels calls closeClient with the adaptor
            // pointer, which must still be valid.
            DeviceDisconnect();

            if (m_pAdaptorAgency != IntPtr.Zero)
            {
                destroyAdaptor(m_pAdaptorAgency);
                m_pAdaptorAgency = IntPtr.Zero;
            }
            // After removal, callbacks that still carry this UUID find no entry and are ignored.
            m_hHandler.Remove(m_sUuid);
        }
        #endregion
        #region Private functions
        #endregion
        #region Public methods and properties
        #region IDeviceConnectDisconnect Members

        /// <summary>
        /// Get and set camera server details.
        /// </summary>
        public ServerDetails Server
        {
            // Returns null until the host assigns details; DeviceConnect and CameraStart
            // dereference it.
            get
            {
                return server;
            }

            set
            {
                server = value;
                // A port of 0 is replaced with 7001 before connecting. For example, a host that
                // leaves Port unset connects on 7001.
                if (server.Port == 0) server.Port = 7001;
            }
        }

        #endregion
        #region Connection resources
        public bool IsProxied
        {
            get => isProxied;
            set => isProxied = value;
        }

        public int DeviceConnectTimeout
        {
            get => deviceConnectTimeout;
            set => deviceConnectTimeout = value;
        }

        /// <summary>
        /// A new timer is created on each call. Its Elapsed handler throws a ConnectionException
        /// when the interval passes.
        /// </summary>
        private void startConnectionTimer()
        {
            connectionTimer = new System.Timers.Timer();
            connectionTimer.Elapsed += new ElapsedEventHandler(connectionTimeout);
            connectionTimer.Interval = DeviceConnectTimeout;
            connectionTimer.Start();
        }

        private void stopConnectionTimer()
        {
            // Stops the timer only if it is running. It needs startConnectionTimer to have run
            // first, or connectionTimer is null.
            if (connectionTimer.Enabled) connectionTimer.Stop();           
        }

        private void connectionTimeout(object source, ElapsedEventArgs e)
        {
            throw new ConnectionException("Timeout.");
        }
        #endregion

        #region Core
        /// <summary>
        /// Connect to camera server.
        /// </summary>
        public void DeviceConnect()
        {
            // Cleared up front so a failed or timed-out attempt leaves the control marked as
            // disconnected.
            m_bIsConnected = false;

            // A new agent is built from the current Server details. Server must be set before
            // calling, because server is dereferenced here.
            agent = new SpectrumAgent();
            agent.Info.Host = server.Host;
            agent.Info.Port = server.Port;
            agent.Info.UserName = server.UserName;
            agent.Info.Password = server.Password;
            // Starts the agent's connection work. The loop below only watches the IsConnected and
            // ErrorString results it produces.
            agent.proceedSpectrumInfo();

            // Stall until reply
            DateTime max = DateTime.Now.AddMilliseconds(DeviceConnectTimeout);
            // Polls every 20 ms until the agent connects, reports an error or the deadline passes.
            // With the default 10000 ms this is about 500 checks before the timeout exception.
            while (DateTime.Now < max)
            {
                System.Threading.Thread.Sleep(20);

                if ( agent.IsConnected )
                {
                    m_bIsConnected = true;
                    return;
                }
                else if (agent.ErrorString != "")
                {
                    // The agent's error text becomes the exception message, so a login failure is
                    // reported before the deadline.
                    throw new ConnectionException(agent.ErrorString);
                }
            }
            throw new ConnectionException("Timeout.");
        }

        /// <summary>
        /// Disconnect from camera server.
        /// </summary>
        public void DeviceDisconnect()
        {
            // With no agent there are no channels to close, so only the flag is cleared. The agent
            // is kept, so a later call closes it again.
            if (agent != null)
            {
                CameraStop();
                agent.closeSpectrumInfo();
            }
            m_bIsConnected = false;
        }

        #endregion

        #region Required functions

        #endregion
        #region Optional functions

        #endregion
        #endregion

        #region ICamera Members
        [Obsolete]
        /// <summary>
        /// Obsolete - no longer used.
        /// </summary>
        /// <returns></returns>
        public byte[] CameraDataGetStartCode()
		{
			return null;
		}
		#endregion
		#region ICameraDataEvent Members

		/// <summary>
		/// Decoded (and maybe scaled/rotated) data.
		/// </summary>
		public event EventHandler<DeviceDataEventArgs> CameraDataReceived;

		#endregion
		#region ICameraDataInfo Members

		/// <summary>
		/// Camera data format.
		/// </summary>
		public DeviceDataFormat CameraDataFormat
		{
			// Always YUV 4:2:0, matching the format raised by responseVideoFrame when proxied.
			get { return DeviceDataFormat.DEVICE_DATA_FORMAT_YUV420; }
		}

		#endregion
		#region ICameraNewImageEvent Members

		/// <summary>
		/// Event fired when a new image is ready.
		/// </summary>
		public event EventHandler<NewImageEventArgs> CameraNewImage;

        #endregion
        #region ICameraMultipleNumbers Members

        int cameraNumber;
        int[] cameraNumbers;

        /// <summary>
        /// Get and set active camera number.
        /// </summary>
        public int CameraNumber
        {
            get
            {
                return cameraNumber;
            }

            set
            {
                cameraNumber = value;
                // Changing the camera while connected reopens the live stream right away. Before
                // connecting, the value is only stored for CameraStart.
                if (m_bIsConnected) CameraStartLive();
            }
        }

        /// <summary>
        /// Get and set active camera numbers.
        /// Setting null will return control to CameraNumber.
        /// </summary>
        public int[] CameraNumbers
        {
            get
            {
                return cameraNumbers;
            }

            set
            {
                cameraNumbers = value;
                // Null is stored without restarting. CameraStart then falls back to CameraNumber
                // on the next start.
                if (value != null && m_bIsConnected) CameraStartLive();
            }
        }
        #endregion

        #region ICameraQuality Members
        Quality cameraQuality;

        /// <summary>
        /// Get and set active camera quality.
        /// </summary>
        public Quality CameraQuality
        {
            get
            {
                return cameraQuality;
            }

            set
            {
                cameraQuality = value;
                if (m_bIsConnected)
                {
                    // Restarting makes GetResolution pick up the new quality for the reopened
                    // channels.
                    CameraStartLive();
                }
            }
        }
        #endregion

        #region ICameraMultiple Members
        /// <summary>
        /// Start live video stream.
        /// </summary>
        private void CameraStart(int time)
        {
            // Connects on demand, so a timeout or login failure from DeviceConnect propagates out
            // of the start call.
            if (!m_bIsConnected)
            {
                DeviceConnect();
            }

            // Closes every channel that is currently open before opening the new set.
            CameraStop();

            Int32 nCameras = agent.Info.CameraList.Count;
            if (nCameras == 0)
            {
                throw new CameraException("Not found camera.");
            }

            // Live video (time 0) uses the CameraNumbers list when it is non-empty; playback and
            // an empty list use the single CameraNumber.
            m_nOpenChannels = (time == 0 && cameraNumbers != null && cameraNumbers.Length > 0) ? cameraNumbers : new int[] { cameraNumber };
            // Duplicates are removed and the list is sorted ascending. For example, {3,1,3,7}
            // becomes {1,3,7}, which gives the range check and the early return below their
            // meaning.
            m_nOpenChannels = m_nOpenChannels.Distinct().ToArray();
            Array.Sort(m_nOpenChannels);

            // Only the smallest entry is checked. A list starting with 0, or one whose smallest
            // number is above the camera count, is rejected before anything opens.
            if (m_nOpenChannels[0] == 0 || m_nOpenChannels[0] > nCameras)
            {
                throw new CameraException("Invalid camera channel.");
            }

            foreach ( Int32 channel in m_nOpenChannels )
            {
                // Because the list is sorted, the first number past the camera count ends the
                // loop. With 4 cameras and {1,3,7}, channels 1 and 3 open and 7 is skipped.
                if (channel > nCameras) return;

                // Camera numbers are one-based, while the agent and native layer use zero-based
                // indexes.
                Int32 index = channel - 1;
                // The agent issues an interface id for this index. That id becomes the native
                // client UUID and later comes back as id in callbacks.
                string id = agent.Info.addInterface(index);
                string parameter = agent.Parameter(index, GetResolution(), time);

                // Open channel
                if (!DwSpectrum.openClient(m_pAdaptorAgency, id, server.Host, server.Port, server.UserName, server.Password, index, parameter))
                {
                    // A channel that fails to open is only traced; the remaining channels are
                    // still attempted.
                    Trace.WriteLine("Failed to open live channel:" + channel);
                }

                // Sleep required before it can open the next channel
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Sorted one-based numbers of the channels requested by the last CameraStart, or null
        /// after CameraStop. AudioReceiveOn uses it to decide whether audio may start.
        /// </summary>
        Int32[] m_nOpenChannels = null;

        /// <summary>
        /// Start live video stream.
        /// </summary>
        public void CameraStartLive()
        {
            // Time 0 selects live mode in CameraStart.
            CameraStart(0);
        }

        /// <summary>
        /// Stop video stream.
        /// </summary>
        public void CameraStop()
        {
            // Cleared first, so audio calls see no open channels even if the early return below
            // happens. The agent must exist here.
            m_nOpenChannels = null;
            if (agent.Info.CameraInterfaceMap == null) return;
            // Closes every interface id the agent has registered, then lets the agent drop them
            // all.
            foreach (string channel in agent.Info.CameraInterfaceMap.Keys)
            {
                DwSpectrum.closeClient(m_pAdaptorAgency, channel);
            }
            agent.Info.removeInterface();
        }

        #endregion

        #region ICameraBackInTime Members
        /// <summary>
        /// Start video stream playback.
        /// Specify a timestamp to start the playback from.
        /// </summary>
        /// <param name="start">Start timestamp.</param>
        public void CameraStartPlayback(DateTime start)
        {
            // The time is converted to UTC and then to whole seconds since the Unix epoch;
            // fractions are truncated by the Int32 cast. For example, 1000000000.7 seconds past
            // the epoch passes 1000000000. A start exactly at the epoch gives 0, which CameraStart
            // treats as live.
            start = start.ToUniversalTime();
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            TimeSpan time = start - epoch;
            Int32 second = (Int32)time.TotalSeconds;

            CameraStart(second);
        }

        /// <summary>
        /// Get a quality id which bases on code and 
        ///  resolution is resolution 0 : 360 x 240 (Receiving case is 352 x 240), 1 : 720 x 480 (Receiving case is 704 x 480)
        /// </summary>
        /// <returns></returns>
        private Int32 GetResolution()
        {
            Int32 resolution = 0;

            // Qualities 1 to 3 select resolution id 1 and qualities 4 and 5 select 0. Any other
            // value keeps the initial 0.
            switch (cameraQuality)
            {
                case Quality.Quality1:
                case Quality.Quality2:
                case Quality.Quality3:
                    resolution = 1;
                    break;

                case Quality.Quality4:
                case Quality.Quality5:
                    resolution = 0;
                    break;
            }
            return resolution;
        }
        #endregion
        #region Video

        /// <summary>
        /// Rebuilds the distinct, sorted channel list the same way CameraStart does for live video,
        /// so the renderer can place this channel among the channels being displayed.
        /// </summary>
        private void Render(byte[] rgb24Data, Int32 channel, Int32 width, Int32 height)
        {
            int[] chanarray = cameraNumbers == null || cameraNumbers.Length == 0 ? new int[] { cameraNumber } : cameraNumbers;
            chanarray = chanarray.Distinct().ToArray();
            Array.Sort(chanarray);
            screenRenderer.Draw(rgb24Data, width, height, channel, chanarray);
        }
        [Obsolete]
        /// <summary>
        /// Save the current video frame to disk.
        /// </summary>
        /// <param name="fileName">Location in local file system to save file.</param>
        public void CameraSaveImage(string fileName)
        {
            // Writes the renderer's current image to the given path as JPEG.
            if (screenRenderer != null)
            {
                screenRenderer.Export(fileName, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
        #endregion
        #region CameraQuality
        #endregion
        #region ITelemetry Members
        /// <summary>
        /// PTZ movement speed.
        /// </summary>
        public Speed TelemetrySpeed
        {
            get => telemetrySpeed;
            set => telemetrySpeed = value;
        }

        /// <summary>
        /// Move to position.
        /// </summary>
        /// <param name="direction">Direction PTZ should move.</param>
        public void TelemetryMove(Direction direction)
        {
            // Every PTZ call throws when disconnected, but returns silently when the current
            // camera number is out of range.
            if (!m_bIsConnected)
            {
                throw new PTZException("Try to connect.");
            }

            Int32 nChannel = cameraNumber - 1;
            if (nChannel < 0 || nChannel >= agent.Info.CameraList.Count) return;
            // The speed enum value is shifted by one, so enum value 0 sends speed 1.0.
            float sp = (int)TelemetrySpeed+1;

            // The Direction value is passed as a raw integer code; a failed move is only traced.
            if (!PTZ.move(agent.Info, nChannel, (int)direction, sp))
            {
                Trace.WriteLine("Failed to move PTZ.");
            }
        }

        /// <summary>
        /// Stop moving.
        /// </summary>
        public void TelemetryMoveStop()
        {
            if (!m_bIsConnected)
            {
                throw new PTZException("Try to connect.");
            }

            Int32 nChannel = cameraNumber - 1;
            if (nChannel < 0 || nChannel >= agent.Info.CameraList.Count) return;

            // Direction 0 with speed 0 is used as the stop command. TelemetryZoomStop reuses this
            // as well.
            if (!PTZ.move(agent.Info, nChannel, 0, 0))
            {
                Trace.WriteLine("Failed to move PTZ.");
            }
        }

        /// <summary>
        /// Stop zooming.
        /// </summary>
        public void TelemetryZoomStop()
        {
            TelemetryMoveStop();
        }

        /// <summary>
        /// Zoom telephoto.
        /// </summary>
        public void TelemetryZoomTele()
        {
            TelemetryZoom(true);
        }

        /// <summary>
        /// Zoom wide angle.
        /// </summary>
        public void TelemetryZoomWide()
        {
            TelemetryZoom(false);
        }

        /// <summary>
        /// Zoom in the requested direction.
        /// </summary>
        private void TelemetryZoom(bool zoomIn)
        {
            if (!m_bIsConnected)
            {
                throw new PTZException("Try to connect.");
            }

            Int32 nChannel = cameraNumber - 1;
            if (nChannel < 0 || nChannel >= agent.Info.CameraList.Count) return;
            // Zoom is sent through the same move call, using direction code 9 for tele and 10 for
            // wide.
            int direction = zoomIn ? 9 : 10;
            float sp = (int)TelemetrySpeed + 1;
           
            if (!PTZ.move(agent.Info, nChannel, direction, sp))
            {
                Trace.WriteLine("Failed zoom.");
            }
        }

        /// <summary>
        /// Move to preset.
        /// </summary>
        /// <param name="presetNumber"></param>
        public void TelemetryPresetGoTo(Int32 presetNumber)
        {
            if (!m_bIsConnected)
            {
                throw new PTZException("Try to connect.");
            }

            Int32 nChannel = cameraNumber - 1;
            if (nChannel < 0 || nChannel >= agent.Info.CameraList.Count) return;
            float sp = (int)TelemetrySpeed + 1;

            // Unlike the move calls, a failed preset raises an exception instead of only being
            // traced.
            if (!PTZ.preset(agent.Info, nChannel, presetNumber, sp))
            {
                throw new PTZException("Invalid preset number.");
            }
        }

        #endregion
        #region IAudioMultipleNumbers Members
        /// <summary>
        /// Zero-based index of the channel whose audio is on, or -1 when none; AudioReceiveOff
        /// resets it.
        /// </summary>
        int m_nAudioChannel = -1;
        /// <summary>
        /// One-based camera number to take audio from; AudioReceiveOn checks it against the camera
        /// list and the open channels.
        /// </summary>
        public int AudioNumber
        {
            get => audioNumber;
            set => audioNumber = value;
        }
        #endregion
        #region IAudioReceive Members

        public int NumListenAudioBuffers
        {
            // Number of playback buffers passed to the wave player when audio starts locally.
            get { return 20; } // Optimized for latency
        }

        public int AudioListenBufferSize
        {
            // Size in bytes of each playback buffer and of the collecting AudioBuffer.
            get { return 2048; } // Optimized for latency, causes issues with AAC, seems to work with G.711
        }
        #endregion
        #region IAudioReceiveDataEvent Members

        /// <summary>
        /// Event fired when audio data is received.
        /// </summary>
        public event EventHandler<DeviceDataEventArgs> AudioDataReceived;

        #endregion
        #region Audio
        public void AudioReceiveOn()
        {
            try
            {
                // Audio needs live channels, so nothing proceeds until CameraStart has set the
                // open channel list.
                if (m_nOpenChannels == null)
                {
                    throw new AudioException("Not found camera.");
                }

                Int32 nCameras = agent.Info.CameraList.Count;
                if (nCameras == 0)
                {
                    throw new AudioException("Not found camera.");
                }

                // AudioNumber is one-based; for example, AudioNumber 2 selects index 1 of the
                // camera list.
                Int32 index = AudioNumber - 1;

                if (index < 0 || index >= nCameras)
                    throw new AudioException("Invalid audio channel.");

                            if (!agent.Info.CameraList[index].AudioEnabled)
                            {
                                throw new AudioException("Channel " + AudioNumber + " audio isn't enbled.");
                            }

                bool isAudioVideoEnabled = false;
                // The audio camera must also be one of the open video channels, because audio
                // arrives through that channel's native client.
                foreach (Int32 channel in m_nOpenChannels)
                {
                    if (channel == AudioNumber)
                    {
                        isAudioVideoEnabled = true;
                        break;
                    }
                }

                if (!isAudioVideoEnabled)
                {
                    throw new AudioException("Not found video and audio frame.");
                }

                m_nAudioChannel = index;

                Int32 sampleRate = 16000;
                Int16 bitsPerSample = 16;
                // Any existing player is stopped and dropped before a new one is created.
                if (audioRx != null) audioRx.Stop();
                audioRx = null;
                // A 16 kHz, 16-bit player is created only when the system has wave output devices;
                // otherwise audioRx stays null.
                if (WaveAudio.WaveOutDevices > 0)
                {
                    audioRx = new WaveAudio(-1, new WaveFormat(1, 1, sampleRate, bitsPerSample), false);
                }
                // In the proxy worker the player is created but not started, because audio is
                // forwarded as events instead.
                if (!IsProxied && audioRx != null)
                {
                    audioRx.Start(NumListenAudioBuffers, AudioListenBufferSize);
                }

                // Audio is enabled on the native client found by the agent for the channel index.
                string id = agent.Info.interfaceIdWithChannel(m_nAudioChannel);
                DwSpectrum.setAudioEnabled(m_pAdaptorAgency, id, true);
                Trace.WriteLine("Start audio. CH:" + (m_nAudioChannel + 1));
                // Set last, so incoming audio is buffered only after every step above has
                // succeeded.
                bAudioListen = true;
            }
            catch (Exception ex)
            {
                // Any failure rolls back partial setup through AudioReceiveOff and then rethrows
                // to the caller. Errors from the rollback itself are only traced.
                Trace.WriteLine(ex.Message);
                try
                {
                    AudioReceiveOff();
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message);
                }
                throw ex;
            }
        }

        public void AudioReceiveOff()
        {
            // Cleared first, so audio callbacks start dropping data immediately.
            bAudioListen = false;

            try
            {
                if (audioRx != null) audioRx.Stop();
                audioRx = null;

                // With no open channels or no active audio channel there is nothing to disable
                // natively; the player has already been stopped.
                if (m_nOpenChannels == null || m_nAudioChannel < 0)
                {
                    Trace.WriteLine("Not found audio channel.");
                    return;
                }

                string id = agent.Info.interfaceIdWithChannel(m_nAudioChannel);

                // The camera's stream may already be closed, leaving nothing to disable.
                if (id != null) DwSpectrum.setAudioEnabled(m_pAdaptorAgency, id, false);
                Trace.WriteLine("Stop audio. CH:" + (m_nAudioChannel + 1));

                // Reset only after the native disable succeeds. If an exception occurs earlier, it
                // is traced and the index keeps its old value.
                m_nAudioChannel = -1;
                Trace.WriteLine("Finished audio.");
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }


        protected WaveAudio audioRx;

        AudioBuffer audioListenBuffer;

        protected bool bAudioListen = false;


        /// <summary>
        /// Process incoming audio data.
        /// </summary>
        /// <param name="pcmAudioData"></param>
        private void ProcessPCMAudioListenBuffer(byte[] pcmAudioData)
        {
            // Data is dropped unless listening is on. Otherwise it is written into the collecting
            // buffer, which raises BufferReady.
            if (!bAudioListen || audioListenBuffer == null) return;
            audioListenBuffer.Write(pcmAudioData, pcmAudioData.Length);
        }

        private void audioListenBuffer_BufferReady(byte[] data)
        {
            if (!bAudioListen) return;
            // The proxy worker raises PCM audio through AudioDataReceived, while other processes
            // play it directly.
            if (IsProxied)
            {
                try
                {
                    // With no subscribers, Invoke on the null event throws; the catch below traces
                    // it and drops the data.
                    AudioDataReceived.Invoke(this, new DeviceDataEventArgs(data, DeviceDataFormat.DEVICE_DATA_FORMAT_AUDIO_PCM, 0));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error receiving proxied audio data:" + ex.Message);
                }
            }
            else
            {
                try
                {
                    // audioRx is null when no output device exists; the resulting exception is
                    // caught and traced.
                    audioRx.Play(data, data.Length);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error receiving non-proxied audio data: " + ex.Message);
                }
            }
        }
        #endregion

        #region SDK Message Processor
        /// <summary>
        /// The lambda captures no instance state. It finds the target through the static map by
        /// handleIndex, and unknown handles are ignored.
        /// </summary>
        private ReplyCallback m_replyCallback = ( handleIndex, id, errorCode, errorMessage) =>
        {
            if (m_hHandler.TryGetValue(handleIndex, out DwSpectrum that))
            {
                that.response(id, errorCode, errorMessage);
            }
        };

        /// <summary>
        /// Forwards audio straight to the collecting buffer, which still applies its own listening
        /// check.
        /// </summary>
        private void responseAudioFrame(Int32 channel, byte[] audioFrame)
        {
            ProcessPCMAudioListenBuffer(audioFrame);
        }

        /// <summary>
        /// Process incoming data from Adaptor Agency.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="errorCode"></param>
        /// <param name="errorMessage"></param>
        private void response(string id, Int32 errorCode, string errorMessage)
        {
            // Errors for interface ids this instance's agent did not issue are ignored; the rest
            // are only traced.
            if (!agent.Info.CameraInterfaceMap.ContainsKey(id)) return;
            Trace.WriteLine("Error from Agent. error: " + errorCode + ", message: " + errorMessage);
        }

        /// <summary>
        /// Routes a native video frame by handle. It copies size bytes out of native memory into a
        /// new managed array before handing the frame on.
        /// </summary>
        public static void replyVideoFrame(string handleIndex, string id, Int32 channel, Int32 size, Int32 width, Int32 height, IntPtr videoFrame)
        {
            if (m_hHandler.TryGetValue(handleIndex, out DwSpectrum that))
            {
                byte[] frameBuffer = new byte[size];
                Marshal.Copy(videoFrame, frameBuffer, 0, size);
                that.responseVideoFrame(id, channel, width, height, frameBuffer);
            }
        }

        private void responseVideoFrame(string id, Int32 channel, Int32 width, Int32 height, byte[] videoFrame)
        {
            // Frames that arrive after the agent's interface map has gone are dropped.
            if (agent.Info.CameraInterfaceMap == null) return;
            // The native channel is zero-based; adding one matches the one-based camera numbers
            // used by Render and by event consumers.
            channel++;

            if ( CameraNewImage != null)
            {
                // Subscribers are notified once per frame before the frame is forwarded or drawn.
                CameraNewImage.Invoke(this, new NewImageEventArgs());
            }

            if (IsProxied)
            {
                try
                {
                    // Calculate number of bytes for I420
                    int rawLen = (int)(width * height * (1.5));
                    if (videoFrame.Length == 0 || videoFrame.Length < rawLen)
                    {
                        Trace.WriteLine("Invalid YUV frame length.");
                        return;
                    }

                    // Only the first rawLen bytes are described as the frame in the event
                    // arguments. If there are no subscribers, the null Invoke throws and is caught
                    // below.
                    CameraDataReceived.Invoke(this, new DeviceDataEventArgs(videoFrame, DeviceDataFormat.DEVICE_DATA_FORMAT_YUV420, channel, 0, rawLen, width, height));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error proxing video data: " + ex.Message);
                }
            }
            else
            {
                try
                {
                    // Outside the proxy worker, the frame is converted from YUV to RGB and drawn
                    // in this control.
                    byte[] rgb24Data = YUVToRGBConverter.Instance.ConvertYUV2RGB(videoFrame, width, height);
                    Render(rgb24Data, channel, width, height );
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error rendering video data: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same routing and copy as replyVideoFrame. This field is the delegate actually registered
        /// with the adaptor.
        /// </summary>
        private ReplyVideoFrame m_replyVideoFrame = (handleIndex, id, channel, size, width, height, videoFrame) =>
        {
            if (m_hHandler.TryGetValue(handleIndex, out DwSpectrum that))
            {
                byte[] frameBuffer = new byte[size];
                Marshal.Copy(videoFrame, frameBuffer, 0, size);
                that.responseVideoFrame(id, channel, width, height, frameBuffer);
            }
        };

        private void responseAudioFrame(string id, Int32 channel, byte[] audioFrame)
        {
            // Audio is dropped when the interface map is gone or listening is off. Any failure
            // while buffering turns audio off.
            if (agent.Info.CameraInterfaceMap == null || !bAudioListen) return;

            try
            {
                ProcessPCMAudioListenBuffer(audioFrame);
            }
            catch (Exception)
            {
                AudioReceiveOff();
            }
        }

        /// <summary>
        /// Copies size bytes of native audio into a managed array and hands it to the instance
        /// found by handleIndex.
        /// </summary>
        private ReplyAudioFrame m_replyAudioFrame = (handleIndex, id, channel, size, audioFrame) =>
        {
            if (m_hHandler.TryGetValue(handleIndex, out DwSpectrum that))
            {
                byte[] frameBuffer = new byte[size];
                System.Runtime.InteropServices.Marshal.Copy(audioFrame, frameBuffer, 0, size);
                that.responseAudioFrame(id, channel, frameBuffer);
            }
        };
        #endregion

    }
}

/*
 * Drives the DwSpectrum control against a local Server on loopback, with a fresh instance and
 * server for each test. The constructor writes two solid-colour PNGs into a temp folder, starts
 * the server with two cameras showing them, and counts CameraNewImage events. Dispose stops video,
 * disconnects, stops the server and deletes the folder. Each test calls Connect first and then
 * checks the control's effect in three ways: the image counter, pictures the control saves, and
 * the server's log, which it polls with WaitFor and Logged.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SpectrumServer;
using SureView.Devices;
using Xunit;

namespace DevDwSpectrum.Tests
{
    /// <summary>
    /// The device jobs, with the control driven as the host drives it against the server stand-in:
    /// camera 1 "Gate" is red with audio and presets 1 and 2, camera 2 "Yard" is blue.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, so pictures from different tests never collide.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// The server writes to this through TextWriter.Synchronized because its request threads
        /// may log while the test reads the text.
        /// </summary>
        readonly StringWriter log = new StringWriter();
        readonly Server server;
        readonly DwSpectrum control = new DwSpectrum();
        /// <summary>
        /// Raised from the control's receiving threads, so it is only changed through Interlocked.
        /// </summary>
        int images;

        public DeviceTests()
        {
            Directory.CreateDirectory(folder);
            // Port 0 lets the server take a free port, which Connect then reads back from
            // server.Port.
            server = new Server(0, "admin", "secret", new[] { "Gate:" + Picture("red.png", Color.Red) + ":audio:1,2", "Yard:" + Picture("blue.png", Color.Blue) + ":-" },
                TextWriter.Synchronized(log));
            server.Start();
            control.CameraNewImage += (sender, e) => Interlocked.Increment(ref images);
        }

        public void Dispose()
        {
            // CameraStop is only called when a connection made an agent, since some tests end with
            // a failed connection or none.
            if (control.agent != null) control.CameraStop();
            control.DeviceDisconnect();
            server.Stop();
            Directory.Delete(folder, true);
        }

        string Picture(string name, Color color)
        {
            string file = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(64, 48))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(color);
                bitmap.Save(file);
            }
            return file;
        }

        void Connect(string password = "secret", int port = -1)
        {
            // A negative port means the server's own port; any other value lets a test aim at a
            // port where nothing listens.
            control.Server = new ServerDetails { Host = "127.0.0.1", Port = port < 0 ? server.Port : port, UserName = "admin", Password = password };
            control.DeviceConnect();
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms for up to 10 seconds. The condition is checked before the
            // deadline, so a condition that becomes true on the last poll still passes.
            for (DateTime end = DateTime.Now.AddSeconds(10); !condition(); Thread.Sleep(50))
            {
                Assert.True(DateTime.Now < end, "timed out");
            }
        }

        bool Logged(string text) => log.ToString().Contains(text);

        static Color Pixel(string file, double x)
        {
            // Samples the middle row at a fraction of the width. For example, 0.25 on a 1408-wide
            // picture reads column 352, the centre of the left 704-pixel tile.
            using (var bitmap = new Bitmap(file)) return bitmap.GetPixel((int)(bitmap.Width * x), bitmap.Height / 2);
        }

        [Fact]
        public void ConnectsAndDisconnects()
        {
            Connect();
            Assert.True(control.agent.IsConnected);
            Assert.Equal(2, control.agent.Info.CameraList.Count);
            control.CameraStartLive();
            WaitFor(() => images > 0);
            control.DeviceDisconnect();
            // Counting right after disconnecting and again after 600 ms proves that no frame
            // arrived once the connection was gone.
            int stopped = images;
            Assert.False(control.agent.IsConnected);
            Assert.Throws<PTZException>(() => control.TelemetryMoveStop());
            Thread.Sleep(600);
            Assert.Equal(stopped, images);

            Assert.Throws<ConnectionException>(() => Connect("wrong"));
            // Binding to port 0 and releasing it at once yields a port that was just free, so
            // connecting there should be refused.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Assert.Throws<ConnectionException>(() => Connect(port: port));

            // A port of 0 is replaced by the default 7001.
            control.Server = new ServerDetails { Port = 0 };
            Assert.Equal(7001, control.Server.Port);

            var discarded = new DwSpectrum();
            discarded.Dispose();
            // Disposing a control must remove it from the static m_hHandler map.
            Assert.DoesNotContain(discarded, DwSpectrum.m_hHandler.Values);
        }

        [Fact]
        public void LiveVideoFollowsTheCameraNumber()
        {
            Connect();
            control.CameraNumber = 1;
            control.CameraStartLive();
            WaitFor(() => images > 0 && Logged("MEDIA Gate resolution=480p live"));

            // Changing the camera number while live must restart the stream on the new camera
            // without another CameraStartLive.
            control.CameraNumber = 2;
            WaitFor(() => Logged("MEDIA Yard resolution=480p live"));

            // Only cameras 1 and 2 exist on the server.
            Assert.Throws<CameraException>(() => control.CameraNumber = 3);
        }

        [Fact]
        public void SeveralCamerasAreDrawnSideBySide()
        {
            Connect();
            // The duplicate 2 must be drawn once. The checks below expect Gate (red, camera 1) on
            // the left, so tiles run by camera number, not by the order given.
            control.CameraNumbers = new[] { 2, 1, 2 };
            Thread.Sleep(1000);
            string file = Path.Combine(folder, "both.jpg");
            ((ICameraSave)control).CameraSaveImage(file);

            // Each tile is 704 pixels wide, the 480p frame width also checked in the proxied test.
            using (var picture = new Bitmap(file)) Assert.Equal(2 * 704, picture.Width);
            Color left = Pixel(file, 0.25), right = Pixel(file, 0.75);
            // The saved file is JPEG, so colours are checked against thresholds rather than exact
            // values.
            Assert.True(left.R > 150 && left.B < 100, "left is " + left);
            Assert.True(right.B > 150 && right.R < 100, "right is " + right);
        }

        [Fact]
        public void QualityPicksTheResolutionAndRestartsLive()
        {
            Connect();
            control.CameraStartLive();
            control.CameraQuality = Quality.Quality4;
            WaitFor(() => Logged("MEDIA Gate resolution=240p live"));
        }

        [Fact]
        public void PlaybackStartsFromThePastMoment()
        {
            Connect();
            control.CameraStartPlayback(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc));
            // pos is the requested UTC moment in milliseconds since the Unix epoch.
            WaitFor(() => images > 0 && Logged("MEDIA Gate resolution=480p pos=1796119200000"));
        }

        [Fact]
        public void StopEndsTheVideo()
        {
            Connect();
            control.CameraStartLive();
            WaitFor(() => images > 0);
            control.CameraStop();
            int stopped = images;
            Thread.Sleep(600);
            Assert.Equal(stopped, images);
            // Stopping must also empty the camera-to-interface map, not just halt frames.
            Assert.Empty(control.agent.Info.CameraInterfaceMap);
        }

        [Fact]
        public void SavesTheCurrentPicture()
        {
            Connect();
            control.CameraStartLive();
            WaitFor(() => images > 0);
            string file = Path.Combine(folder, "gate.jpg");
            ((ICameraSave)control).CameraSaveImage(file);

            Color color = Pixel(file, 0.5);
            Assert.True(color.R > 150 && color.G < 100 && color.B < 100, "picture is " + color);
        }

        [Fact]
        public void ProxiedModeHandsOnRawFrames()
        {
            DeviceDataEventArgs frame = null;
            control.CameraDataReceived += (sender, e) => frame = e;
            // In proxied mode the raw frames go to CameraDataReceived, and the test still expects
            // CameraNewImage to fire.
            control.IsProxied = true;
            Connect();
            control.CameraStartLive();
            WaitFor(() => frame != null && images > 0);

            Assert.Equal(DeviceDataFormat.DEVICE_DATA_FORMAT_YUV420, frame.Format);
            Assert.Equal(1, frame.Channel);
            // YUV420 keeps a full-size Y plane plus U and V at a quarter size each: 704×480 +
            // 2×(352×240) = 506880 bytes.
            Assert.Equal(704 * 480 * 3 / 2, frame.Data.Length);
            Assert.Equal(704, frame.Width);
        }

        [Fact]
        public void TelemetryMovesAtTheSpeedAndStops()
        {
            Connect();
            control.TelemetrySpeed = Speed.Speed3;
            // Speed3 must give 0.6 in the log; with Speed1 giving 0.2 and Speed5 giving 1, each
            // level scales to a fifth. UpLeft sends a negative x and a positive y.
            control.TelemetryMove(Direction.UpLeft);
            control.TelemetryMoveStop();

            // Newlines are normalised to \r\n so the check works on any platform. The move line
            // must be followed directly by the next GET line.
            Assert.Contains("PTZ Gate move xSpeed=-0.6 ySpeed=0.6 zoomSpeed=0\r\nGET", log.ToString().Replace(Environment.NewLine, "\r\n"));
            Assert.True(Logged("PTZ Gate move xSpeed=0 ySpeed=0 zoomSpeed=0"));
        }

        [Fact]
        public void TelemetryZooms()
        {
            Connect();
            control.TelemetrySpeed = Speed.Speed5;
            control.TelemetryZoomTele();
            control.TelemetryZoomWide();
            control.TelemetryZoomStop();

            // Tele zooms with a positive speed and wide with a negative one, at full speed for
            // Speed5.
            Assert.True(Logged("zoomSpeed=1"));
            Assert.True(Logged("zoomSpeed=-1"));
            Assert.True(Logged("PTZ Gate move xSpeed=0 ySpeed=0 zoomSpeed=0"));
        }

        [Fact]
        public void TelemetryGoesToAPreset()
        {
            Connect();
            control.TelemetrySpeed = Speed.Speed1;
            control.TelemetryPresetGoTo(2);
            Assert.True(Logged("PTZ Gate preset 2 speed=0.2"));

            // Camera 1 only has presets 1 and 2, so preset 9 must fail.
            Assert.Throws<PTZException>(() => control.TelemetryPresetGoTo(9));
        }

        [Fact]
        public void ListensToACameraAndStops()
        {
            int chunks = 0;
            // Each audio event must carry exactly 2048 bytes.
            control.AudioDataReceived += (sender, e) => { Assert.Equal(2048, e.Data.Length); Interlocked.Increment(ref chunks); };
            control.IsProxied = true;
            // Proxied mode is set with an empty video handler, so video frames are taken and
            // dropped while audio is tested.
            control.CameraDataReceived += (sender, e) => { };
            Connect();
            control.CameraNumbers = new[] { 1, 2 };
            control.AudioNumber = 1;
            control.AudioReceiveOn();
            WaitFor(() => chunks > 2);
            // The listener is attached only around AudioReceiveOff so that only the trace written
            // by that call is captured.
            var traced = new StringWriter();
            var listener = new TextWriterTraceListener(traced);
            Trace.Listeners.Add(listener);
            control.AudioReceiveOff();
            Trace.Listeners.Remove(listener);
            Assert.Contains("WaveAudio stop.", traced.ToString());
            int heard = chunks;
            Thread.Sleep(600);
            Assert.Equal(heard, chunks);

            control.AudioReceiveOn();
            control.CameraNumbers = new[] { 2 };
            control.AudioReceiveOff();
            // After video moves to camera 2 while audio listens, stopping audio must leave the map
            // with a single value of 1.
            Assert.Equal(new[] { 1 }, control.agent.Info.CameraInterfaceMap.Values);

            control.AudioNumber = 2;
            // Camera 2 was configured without audio, so listening to it must fail.
            Assert.Throws<AudioException>(() => control.AudioReceiveOn());
        }
    }
}

// Stand-in for the Spectrum video server: serves the camera list, PTZ commands and camera streams
// on loopback, and prints every request it serves.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SpectrumServer
{
    public class Server
    {
        class Camera
        {
            public string Id = Guid.NewGuid().ToString(), Name, Picture;
            public bool Audio;
            public int[] Presets;
        }

        readonly TcpListener listener;
        readonly string authorization;
        readonly List<Camera> cameras;
        readonly TextWriter log;
        readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>
        /// A server on the loopback port given (0 takes a free one) with cameras written
        /// NAME:PICTURE:audio|-[:PRESET,PRESET...].
        /// </summary>
        public Server(int port, string user, string password, IEnumerable<string> cameras, TextWriter log)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            this.cameras = cameras.Select(text => text.Split(':')).Select(part => new Camera
            {
                Name = part[0],
                Picture = part[1],
                Audio = part[2] == "audio",
                Presets = part.Length > 3 && part[3] != "" ? part[3].Split(',').Select(int.Parse).ToArray() : new int[0]
            }).ToList();
            this.log = log;
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (clients) clients.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients) clients.ForEach(client => client.Close());
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0) headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                    }
                    if (requestLine.Length < 2) return;
                    if (!headers.TryGetValue("Authorization", out string given) || given != authorization)
                    {
                        Answer(stream, "401 Unauthorized", "WWW-Authenticate: Basic realm=\"Spectrum\"\r\n", "");
                        return;
                    }
                    string[] target = requestLine[1].Split(new[] { '?' }, 2);
                    Dictionary<string, string> query = (target.Length > 1 ? target[1] : "").Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                        .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
                    string path = Uri.UnescapeDataString(target[0]);
                    log.WriteLine("GET " + requestLine[1]);

                    if (path == "/ec2/getCamerasEx")
                    {
                        // Lists only id, name and audioEnabled, where a real Spectrum server
                        // returns many more fields per camera.
                        Answer(stream, "200 OK", "", "[" + string.Join(",", cameras.Select(camera => "{\"id\":\"" + camera.Id + "\",\"name\":\"" +
                            camera.Name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"audioEnabled\":" + (camera.Audio ? "true" : "false") + "}")) + "]");
                    }
                    else if (path == "/api/ptz")
                    {
                        Answer(stream, "200 OK", "", Ptz(query));
                    }
                    else if (path.StartsWith("/media/") && cameras.Any(c => c.Id == path.Substring(7)))
                    {
                        StreamCamera(stream, cameras.First(c => c.Id == path.Substring(7)), query);
                    }
                    else
                    {
                        Answer(stream, "404 Not Found", "", "");
                    }
                }
            }
            catch (Exception ex)
            {
                // A client that goes away ends its stream; anything else is told.
                if (!(ex is IOException || ex is ObjectDisposedException)) log.WriteLine("error: " + ex.Message);
            }
            finally
            {
                lock (clients) clients.Remove(client);
            }
        }

        static void Answer(Stream stream, string status, string headers, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\n" + headers + "Content-Type: application/json\r\nContent-Length: " +
                content.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
        }

        string Ptz(Dictionary<string, string> query)
        {
            query.TryGetValue("cameraId", out string id);
            query.TryGetValue("command", out string command);
            Camera camera = cameras.FirstOrDefault(c => c.Id == id);
            string error = camera == null ? "Unknown camera." : null;
            if (camera != null && command == "ContinuousMovePtzCommand")
            {
                // Only logs the move; no camera turns, and speeds are never checked.
                log.WriteLine("PTZ " + camera.Name + " move xSpeed=" + query["xSpeed"] + " ySpeed=" + query["ySpeed"] + " zoomSpeed=" + query["zoomSpeed"]);
            }
            else if (camera != null && command == "ActivatePresetPtzCommand")
            {
                bool known = int.TryParse(query["presetId"], out int preset) && camera.Presets.Contains(preset);
                log.WriteLine("PTZ " + camera.Name + " preset " + query["presetId"] + " speed=" + query["speed"] + (known ? "" : " unknown"));
                if (!known) error = "Unknown preset.";
            }
            else if (camera != null)
            {
                error = "Unknown command.";
            }
            return "{\"error\":\"" + (error == null ? "0" : "1") + "\",\"errorString\":\"" + error + "\"}";
        }

        /// <summary>
        /// Streams the camera's picture as I420 frames five times a second, with a PCM tone where the
        /// camera has audio, until the client goes.
        /// </summary>
        void StreamCamera(NetworkStream stream, Camera camera, Dictionary<string, string> query)
        {
            query.TryGetValue("resolution", out string resolution);
            string time = query.TryGetValue("pos", out string pos) ? " pos=" + pos + " (" + DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(pos)).UtcDateTime.ToString("u") + ")" : " live";
            log.WriteLine("MEDIA " + camera.Name + " resolution=" + resolution + time);
            int width = resolution == "480p" ? 704 : 352, height = resolution == "480p" ? 480 : 240;
            // Video goes out as raw I420 behind a 16-byte header of kind, width, height and
            // length, not as the encoded media a real Spectrum server sends.
            byte[] video = Frame(1, width, height, I420(camera.Picture, width, height));
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: application/octet-stream\r\n\r\n");
            stream.Write(head, 0, head.Length);
            var tone = new byte[6400];
            for (long sample = 0; ; sample += tone.Length / 2)
            {
                stream.Write(video, 0, video.Length);
                if (camera.Audio)
                {
                    for (int i = 0; i < tone.Length / 2; i++)
                    {
                        short value = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (sample + i) / 16000));
                        tone[2 * i] = (byte)value;
                        tone[2 * i + 1] = (byte)(value >> 8);
                    }
                    byte[] audio = Frame(2, 0, 0, tone);
                    stream.Write(audio, 0, audio.Length);
                }
                Thread.Sleep(200);
            }
        }

        static byte[] Frame(int kind, int width, int height, byte[] data)
        {
            var frame = new byte[16 + data.Length];
            int[] header = { kind, width, height, data.Length };
            for (int i = 0; i < 4; i++) BitConverter.GetBytes(header[i]).CopyTo(frame, 4 * i);
            data.CopyTo(frame, 16);
            return frame;
        }

        /// <summary>
        /// The picture scaled to width x height, as I420 (BT.601).
        /// </summary>
        static byte[] I420(string picture, int width, int height)
        {
            var bgr = new byte[width * height * 3];
            using (var source = new Bitmap(picture))
            using (var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(scaled)) g.DrawImage(source, 0, 0, width, height);
                BitmapData bits = scaled.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                for (int row = 0; row < height; row++) Marshal.Copy(bits.Scan0 + row * bits.Stride, bgr, row * width * 3, width * 3);
                scaled.UnlockBits(bits);
            }
            var yuv = new byte[width * height * 3 / 2];
            int u = width * height, v = u + u / 4;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int p = (y * width + x) * 3, b = bgr[p], g = bgr[p + 1], r = bgr[p + 2];
                    yuv[y * width + x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                    if (x % 2 == 0 && y % 2 == 0)
                    {
                        yuv[u++] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                        yuv[v++] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                    }
                }
            }
            return yuv;
        }

        static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: SpectrumServer.exe PORT USER PASSWORD NAME:PICTURE:audio|-[:PRESET,...] ...");
                return;
            }
            var server = new Server(int.Parse(args[0]), args[1], args[2], args.Skip(3), Console.Out);
            server.Start();
            Console.WriteLine("Spectrum server stand-in on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

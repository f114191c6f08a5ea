// The host's part: shows one DwSpectrum in a window and drives it with commands typed on standard input.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using DevDwSpectrum;
using SureView.Devices;
using SureView.Types;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the main thread to be a single-threaded apartment, and
        /// Application.Run later in Main runs the form's message loop on that thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Trace output, such as the PTZ request failures that Spectrum.API writes with
            // Trace.WriteLine, is shown on the console next to the command replies.
            Trace.Listeners.Add(new ConsoleTraceListener());
            var control = new DwSpectrum { Dock = DockStyle.Fill };
            var form = new Form { Text = "DwSpectrum", ClientSize = new System.Drawing.Size(704, 480) };
            form.Controls.Add(control);
            control.CameraDataReceived += (sender, e) => Console.WriteLine("video " + e.Format + " channel " + e.Channel + " size " + e.Length);
            control.AudioDataReceived += (sender, e) => Console.WriteLine("audio " + e.Format + " channel " + e.Channel + " size " + e.Length);
            // The reader thread starts only when the form loads, because form.Invoke throws until
            // the form's handle exists; being a background thread, it does not keep the process
            // alive while it is blocked in ReadLine.
            form.Load += (sender, e) => new Thread(() =>
            {
                string line;
                // Reading ends at end of input, when ReadLine returns null, or at a line that
                // trims to "quit"; either way the form is closed on the UI thread, which ends
                // Application.Run and Main.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // Only spaces separate words and empty pieces are dropped, so double spaces
                    // add no empty arguments and a blank line gives no words and is skipped.
                    string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Invoke runs the command on the UI thread and waits for it, so commands run
                    // one at a time in input order, and the control is touched only from the
                    // thread that owns it.
                    if (words.Length > 0) form.Invoke((Action)(() => Run(control, words)));
                }
                form.Invoke((Action)form.Close);
            }) { IsBackground = true }.Start();
            Application.Run(form);
        }

        /// <summary>
        /// words[0] names the command and the rest are its arguments; a missing argument, a bad
        /// number or a control without the cast interface throws, and the catch below prints the
        /// exception instead of ending the reader.
        /// </summary>
        static void Run(DwSpectrum control, string[] words)
        {
            try
            {
                switch (words[0])
                {
                    // Takes the form connect HOST PORT USER PASSWORD and sets the server details
                    // before calling DeviceConnect.
                    case "connect":
                        ((IDeviceConnectDisconnect)control).Server = new ServerDetails { Host = words[1], Port = int.Parse(words[2]), UserName = words[3], Password = words[4] };
                        ((IDeviceConnectDisconnect)control).DeviceConnect(); break;
                    case "disconnect": ((IDeviceConnectDisconnect)control).DeviceDisconnect(); break;
                    case "timeout": ((IDeviceConnectTimeout)control).DeviceConnectTimeout = int.Parse(words[1]); break;
                    case "camera": ((ICameraMultipleNumbers)control).CameraNumber = int.Parse(words[1]); break;
                    // "cameras 1,2,3" gives the numbers {1, 2, 3}, while "cameras" with no
                    // argument sets null.
                    case "cameras": ((ICameraMultipleNumbers)control).CameraNumbers = words.Length > 1 ? words[1].Split(',').Select(int.Parse).ToArray() : null; break;
                    // Levels are typed 1 to 5 and shifted to the 0-based enum, so "quality 3"
                    // gives Quality3 (value 2); enum casts are unchecked, so a number outside 1 to
                    // 5 gives an undefined value without an error.
                    case "quality": ((ICameraQuality)control).CameraQuality = (Quality)(int.Parse(words[1]) - 1); break;
                    case "live": ((ICameraMultiple)control).CameraStartLive(); break;
                    // All remaining words are joined with spaces, so a date and a time typed as
                    // two words parse as one value under the invariant culture.
                    case "playback": ((ICameraBackInTime)control).CameraStartPlayback(DateTime.Parse(string.Join(" ", words.Skip(1)), CultureInfo.InvariantCulture)); break;
                    case "stop": ((ICameraMultiple)control).CameraStop(); break;
                    case "save": ((ICameraSave)control).CameraSaveImage(words[1]); break;
                    case "speed": ((ITelemetrySpeed)control).TelemetrySpeed = (Speed)(int.Parse(words[1]) - 1); break;
                    // The direction is a name matched without regard to case, so "move upleft"
                    // gives UpLeft; Enum.Parse also takes a number, so "move 3" gives Left.
                    case "move": ((ITelemetryMove)control).TelemetryMove((Direction)Enum.Parse(typeof(Direction), words[1], true)); break;
                    case "movestop": ((ITelemetryMoveContinuous)control).TelemetryMoveStop(); break;
                    case "tele": ((ITelemetryZoom)control).TelemetryZoomTele(); break;
                    case "wide": ((ITelemetryZoom)control).TelemetryZoomWide(); break;
                    case "zoomstop": ((ITelemetryZoomContinuous)control).TelemetryZoomStop(); break;
                    case "preset": ((ITelemetryPresetGoTo)control).TelemetryPresetGoTo(int.Parse(words[1])); break;
                    case "audio": ((IAudioMultipleNumbers)control).AudioNumber = int.Parse(words[1]); break;
                    case "audioon": ((IAudioReceive)control).AudioReceiveOn(); break;
                    case "audiooff": ((IAudioReceive)control).AudioReceiveOff(); break;
                    // Only the exact word "on" turns proxying on, and any other word turns it off.
                    case "proxied": control.IsProxied = words[1] == "on"; break;
                    case "alarm": Alarm(File.ReadAllText(words[1])); break;
                    // An unknown command returns here, so it prints no "ok".
                    default: Console.WriteLine("unknown command: " + words[0]); return;
                }
                // Reached only when the command returned without throwing.
                Console.WriteLine("ok");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Decodes a mail with the plug-in's alarm class, found as the host finds it.
        /// </summary>
        static void Alarm(string mail)
        {
            // Picks the first concrete IncomingAlarm subclass in the plug-in's assembly; First
            // throws when there is none, and Run reports that like any other failure.
            Type type = typeof(DwSpectrum).Assembly.GetTypes().First(t => t.IsSubclassOf(typeof(IncomingAlarm)) && !t.IsAbstract);
            // Activator.CreateInstance needs a public parameterless constructor on that type and
            // throws MissingMethodException without one.
            var alarm = (IncomingAlarm)Activator.CreateInstance(type);
            alarm.FromString(mail);
            // The "s" format writes the server time as yyyy-MM-ddTHH:mm:ss, with no time zone.
            Console.WriteLine("DateTimeOnServer: " + alarm.DateTimeOnServer.ToString("s") + "\nServerTypeEventNum: " + alarm.ServerTypeEventNum +
                "\nInput1: " + alarm.Input1 + "\nInput2: " + alarm.Input2 + "\nExtraText: " + alarm.ExtraText + "\nLocation: " + alarm.Location + "\nURL: " + alarm.URL);
        }
    }
}

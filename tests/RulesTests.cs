/*
 * Checks plug-in rules that need no server: YUV to RGB conversion on a tiny frame, AudioBuffer
 * chunking, and decoding of alarm mails through the plug-in's concrete IncomingAlarm subclass. The
 * assembly attribute turns off parallel runs for the whole test assembly. As a result, DeviceTests
 * instances, which share the static DwSpectrum.m_hHandler and the global Trace.Listeners, never
 * overlap.
 */
using System;
using System.Linq;
using System.Text;
using SureView.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DevDwSpectrum.Tests
{
    public class RulesTests
    {
        [Fact]
        public void YUVToRGBConverterMapsEachPixelOfAKnownFrame()
        {
            // 2x2 frame: Y of each pixel, then one U and one V for the block.
            byte[] gray = YUVToRGBConverter.Instance.ConvertYUV2RGB(new byte[] { 16, 235, 126, 81, 128, 128 }, 2, 2);
            // With U and V at 128 every pixel comes out gray. The values fit 1.164×(Y−16)
            // truncated: 16 gives 0, 235 gives 254 (from 254.9) and 81 gives 75 (from 75.7).
            Assert.Equal(new byte[] { 0, 0, 0, 254, 254, 254, 128, 128, 128, 75, 75, 75 }, gray);

            byte[] chroma = YUVToRGBConverter.Instance.ConvertYUV2RGB(new byte[] { 126, 126, 126, 126, 240, 128 }, 2, 2);
            // U of 240 drives the third byte past 255, where it is clamped, and pulls the second
            // down to 84. This shows three bytes per pixel in R, G, B order.
            Assert.Equal(new byte[] { 128, 84, 255 }, chroma.Take(3).ToArray());
        }

        [Fact]
        public void AudioBufferHandsOutWholeChunksAndKeepsTheRest()
        {
            var buffer = new AudioBuffer(320);
            var chunks = new System.Collections.Generic.List<byte[]>();
            buffer.BufferReady += chunks.Add;
            // Each value repeats ten times, so a misplaced chunk would show in the comparison.
            byte[] data = Enumerable.Range(0, 1280).Select(i => (byte)(i / 10)).ToArray();

            buffer.Write(data.Take(1000).ToArray(), 1000);
            // 1000 bytes make three 320-byte chunks (960); the remaining 40 bytes stay buffered.
            Assert.Equal(3, chunks.Count);
            Assert.Equal(40, buffer.Buffer.Length);

            buffer.Write(data.Skip(1000).ToArray(), 280);
            Assert.Equal(4, chunks.Count);
            Assert.Equal(0, buffer.Buffer.Length);
            // 40 kept bytes plus 280 new ones make exactly one chunk, built from bytes 960 to 1279
            // in order.
            Assert.Equal(data.Skip(960).ToArray(), chunks[3]);
        }

        #region Alarm mail
        const string Boundary = "SpectrumAlert_0123456789abcdefgh";

        static IncomingAlarm Decode(string mail)
        {
            // The host finds the plug-in's alarm class and hands it the mail.
            Type type = typeof(DwSpectrum).Assembly.GetTypes().First(t => t.IsSubclassOf(typeof(IncomingAlarm)) && !t.IsAbstract);
            var alarm = (IncomingAlarm)Activator.CreateInstance(type);
            alarm.FromString(mail);
            return alarm;
        }

        [Fact]
        public void AlarmMailIsDecoded()
        {
            string html = "<html><body><h5 style=\"margin: 0;padding: 0;font-family: &quot;HelveticaNeue-Light&quot;, &quot;Helvetica Neue Light&quot;, " +
                "&quot;Helvetica Neue&quot;, Helvetica, Arial, &quot;Lucida Grande&quot;, sans-serif;line-height: 1.1;margin-bottom: 15px;color: #000;" +
                "font-weight: 900;font-size: 17px\">Motion: Gate camera</h5><p><i style=\"margin: 0;padding: 0;font-family: &quot;Helvetica Neue&quot;, " +
                "&quot;Helvetica&quot;, Helvetica, Arial, sans-serif\">Mon Jan 05 2026 13:45:10</i></p></body></html>";
            string mail = "From: server@example.org\r\nSubject: Motion on camera Gate\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/related; boundary=\"" + Boundary + "\"\r\n\r\n--" + Boundary + "\r\n" +
                "Content-Type: text/html; charset=UTF-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(html)) + "\r\n--" + Boundary + "\r\n" +
                "Content-Type: image/png\r\nContent-Transfer-Encoding: base64\r\n\r\niVBORw0KGgo=\r\n--" + Boundary + "--\r\n";

            IncomingAlarm alarm = Decode(mail);

            Assert.Equal(new DateTime(2026, 1, 5, 13, 45, 10), alarm.DateTimeOnServer);
            // A "Motion" heading gives event number 1, and the text after "Motion: " in the h5
            // becomes ExtraText. The date is read from the <i> element.
            Assert.Equal(1, alarm.ServerTypeEventNum);
            Assert.Equal("Gate camera", alarm.ExtraText);
            Assert.Equal(-1, alarm.Input1);
        }

        [Fact]
        public void BrokenAlarmMailGetsTheFallbacks()
        {
            // A mail with no multipart body must not throw; every field falls back instead.
            IncomingAlarm alarm = Decode("Subject: Hello\r\n\r\nno body");

            // Without a readable date the local time of decoding is used, so only closeness to now
            // is checked.
            Assert.True((DateTime.Now - alarm.DateTimeOnServer).Duration() < TimeSpan.FromMinutes(1));
            Assert.Equal(-1, alarm.ServerTypeEventNum);
            Assert.Equal("", alarm.ExtraText);
            Assert.Equal(-1, alarm.Input2);
            Assert.Equal("", alarm.Location);
            Assert.Equal("", alarm.URL);
        }
        #endregion
    }
}

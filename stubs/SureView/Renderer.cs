// Stand-in for the host's video renderer (namespace SureView.Media.Renderer): keeps the last frame of
// each channel and paints the channels of a layout side by side in the window it was made for.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SureView.Media.Renderer
{
    public class Renderer
    {
        readonly Control window;
        readonly Dictionary<int, Bitmap> frames = new Dictionary<int, Bitmap>();
        Bitmap picture;

        /// <summary>
        /// Renders into the control whose window handle is given.
        /// </summary>
        public Renderer(IntPtr handle)
        {
            window = Control.FromHandle(handle);
            window.Paint += (sender, e) =>
            {
                lock (frames)
                {
                    if (picture != null) e.Graphics.DrawImage(picture, window.ClientRectangle);
                }
            };
        }

        /// <summary>
        /// Draws a 24-bit frame (rows of R, G, B bytes) of one channel, beside the last frames of the
        /// other channels of the layout.
        /// </summary>
        public void Draw(byte[] rgb24, int width, int height, int channel, int[] channels)
        {
            // A 24bpp bitmap holds B, G, R.
            byte[] bgr24 = new byte[rgb24.Length];
            for (int i = 0; i + 2 < rgb24.Length; i += 3)
            {
                bgr24[i] = rgb24[i + 2];
                bgr24[i + 1] = rgb24[i + 1];
                bgr24[i + 2] = rgb24[i];
            }
            var frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData bits = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (int row = 0; row < height; row++)
            {
                Marshal.Copy(bgr24, row * width * 3, bits.Scan0 + row * bits.Stride, width * 3);
            }
            frame.UnlockBits(bits);

            lock (frames)
            {
                if (frames.TryGetValue(channel, out Bitmap old)) old.Dispose();
                frames[channel] = frame;
                picture?.Dispose();
                picture = new Bitmap(width * channels.Length, height);
                using (Graphics g = Graphics.FromImage(picture))
                {
                    g.Clear(Color.Black);
                    for (int i = 0; i < channels.Length; i++)
                    {
                        if (frames.TryGetValue(channels[i], out Bitmap f)) g.DrawImage(f, i * width, 0, width, height);
                    }
                }
            }
            window.Invalidate();
        }

        /// <summary>
        /// Saves the picture last drawn.
        /// </summary>
        public void Export(string fileName, ImageFormat format)
        {
            lock (frames)
            {
                if (picture == null) throw new InvalidOperationException("No picture to export.");
                picture.Save(fileName, format);
            }
        }
    }
}

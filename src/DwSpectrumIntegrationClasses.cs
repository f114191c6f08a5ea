using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DevDwSpectrum
{
    #region helperclasses
    /// <summary>
    /// Represent buffer in memory for incoming audio data from speaker buffer in Spectrum
    /// </summary>
    public class AudioBuffer : IDisposable
    {
        /// <summary>
        /// Backing delegate for BufferReady; raised inside Write while the lock is held.
        /// </summary>
        private BufferReadyEvent OnBufferReady;

        
        /// <summary>
        /// Fires when buffer contains enough data to be pushed to speaker in SureView
        /// </summary>
        public event BufferReadyEvent BufferReady
        {
            // Lock-free subscribe: retries the CompareExchange until no other thread has changed
            // the delegate in between, so concurrent subscribers are not lost.
            add
            {
                BufferReadyEvent current = this.OnBufferReady;
                BufferReadyEvent expected;
                do
                {
                    expected = current;
                    BufferReadyEvent updated = (BufferReadyEvent)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref this.OnBufferReady, updated, expected);
                }
                while (current != expected);
            }
            // Same compare-and-retry loop as add, for unsubscribe.
            remove
            {
                BufferReadyEvent current = this.OnBufferReady;
                BufferReadyEvent expected;
                do
                {
                    expected = current;
                    BufferReadyEvent updated = (BufferReadyEvent)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref this.OnBufferReady, updated, expected);
                }
                while (current != expected);
            }
        }


        /// <summary>
        /// Gets or sets the buffer.
        /// </summary>
        /// <value>
        /// The buffer.
        /// </value>
        public MemoryStream Buffer { get; private set; }
        /// <summary>
        /// Gets or sets the amount required for buffer to emit signal to read from it.
        /// </summary>
        /// <value>
        /// The amount required.
        /// </value>
        public int AmountRequired { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioBuffer"/> class.
        /// </summary>
        /// <param name="amountRequired">The amount required.</param>
        public AudioBuffer(int amountRequired)
        {
            this.Buffer = new MemoryStream();
            this.AmountRequired = amountRequired;
        }

        /// <summary>
        /// Writes the specified data.
        /// </summary>
        /// <param name="data">The audio buffer.</param>
        /// <param name="length">The length.</param>
        public void Write(byte[] data, int length)
        {
            // Writes and the chunk slicing are serialised on this instance; Flush does not take
            // the lock.
            lock (this)
            {
                this.Buffer.Write(data, 0, length);
                // Below the threshold, data just accumulates with the stream position left at its
                // end for the next Write.
                if (this.Buffer.Length < this.AmountRequired)
                {
                    return;
                }
                // Emits whole chunks of AmountRequired bytes; with AmountRequired 320 and 1000
                // bytes held, three chunks fire and 40 bytes remain. An AmountRequired of 0 or
                // less never ends this loop.
                long remaining = this.Buffer.Length;
                this.Buffer.Seek(0L, SeekOrigin.Begin);
                while (remaining >= this.AmountRequired)
                {
                    // Each handler gets a fresh array, so a handler may keep it.
                    byte[] chunk = new byte[this.AmountRequired];
                    int read = this.Buffer.Read(chunk, 0, chunk.Length);
                    remaining -= read;
                    // Handlers run synchronously on the writing thread inside the lock, so a slow
                    // handler delays further writes.
                    if (this.OnBufferReady != null)
                    {
                        this.OnBufferReady(chunk);
                    }
                }
                if (remaining == 0L)
                {
                    this.Buffer.Seek(0L, SeekOrigin.Begin);
                    this.Buffer.SetLength(0L);
                }
                else
                {
                    // The leftover tail is moved to the front so the next chunk starts at offset 0
                    // and the stream does not grow.
                    byte[] tail = new byte[remaining];
                    this.Buffer.Read(tail, 0, tail.Length);
                    this.Buffer.Seek(0L, SeekOrigin.Begin);
                    this.Buffer.Write(tail, 0, tail.Length);
                    // Truncation drops the chunks already handed out; the position stays at the
                    // end, ready for the next append.
                    this.Buffer.SetLength(tail.Length);
                }
            }
        }
        /// <summary>
        /// Flushes this instance.
        /// </summary>
        public void Flush()
        {
            // Discards any partial chunk without raising BufferReady.
            this.Buffer.Seek(0L, SeekOrigin.Begin);
            this.Buffer.SetLength(0L);
        }

        /// <summary>
        /// Dispose this instance of buffer.
        /// </summary>
        public void Dispose()
        {
            this.Buffer.Dispose();
        }
    }

    #endregion

    #region Converter YUV to RGB
    /// <summary>
    /// Encapsulates converting YUV420 to RGB24
    /// </summary>
    public class YUVToRGBConverter
    {

        /// <summary>
        /// Double-checked lazy singleton; volatile keeps another thread from seeing the instance
        /// before its tables are built.
        /// </summary>
        private static volatile YUVToRGBConverter instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// Gets the <see cref="YUVToRGBConverter"/> instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static YUVToRGBConverter Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new YUVToRGBConverter();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Convert Y value to byte value (R or G or B)
        /// </summary>
        /// <value>
        /// The tab_76309.
        /// </value>
        private int[] tab_76309 = new int[256];

        /// <summary>
        /// cleapp
        /// </summary>
        /// <value>
        /// The clp.
        /// </value>
        private byte[] clp = new byte[(0x100 * 3) + 0x100];

        /// <summary>
        /// convert CrtoR
        /// </summary>
        /// <value>
        /// The crv_tab.
        /// </value>
        private int[] crv_tab = new int[0x100];
        /// <summary>
        /// convert CbtoB
        /// </summary>
        /// <value>
        /// The cbu_tab.
        /// </value>
        private int[] cbu_tab = new int[0x100];

        /// <summary>
        /// convert CbtoG
        /// </summary>
        /// <value>
        /// The cgu_tab.
        /// </value>
        private int[] cgu_tab = new int[0x100];

        /// <summary>
        /// convert CrtoG
        /// </summary>
        /// <value>
        /// The cgv_tab.
        /// </value>
        private int[] cgv_tab = new int[0x100];

        /// <summary>
        /// Prevents a default instance of the <see cref="YUVToRGBConverter"/> class from being created.
        /// </summary>
        private YUVToRGBConverter()
        {
            this.InitConvertTable();
        }
        
        private void InitConvertTable()
        {
            // Coefficients are fixed point scaled by 65536, and results are shifted right by 16
            // before clamping.
            int crv = 104597;
            int cbu = 132201;
            int cgu = 25675;
            int cgv = 53279;

            for (int i = 0; i < 256; i++)
            {
                
                crv_tab[i] = (i - 128)*crv;
                cbu_tab[i] = (i - 128)*cbu;
                cgu_tab[i] = (i - 128)*cgu;
                cgv_tab[i] = (i - 128)*cgv;
                // Luma is offset by 16 before scaling, so Y 16 becomes 0 and Y 235 about 255.
                tab_76309[i] = 76309*(i - 16);
            }

            for (int j = 0; j < 384; j++)
                clp[j] = 0;

            int clpIndex = 384;

            for (int k = 0; k < 256; k++)
                clp[clpIndex++] = (byte)k;

            // 0x280 is 640, the first index after the identity range.
            clpIndex = 0x280;
            for (int l = 0; l < 384; l++)
                clp[clpIndex++] = 0xff;
        }

        /// <summary>
        /// Converts to RGB.
        /// </summary>
        /// <param name="origData">The original data.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <returns>RGB_24BPP byte array</returns>
        public byte[] ConvertYUV2RGB(byte[] origData, int width, int height)
        {
            // Input must be planar I420: a full Y plane, then a quarter-size U plane, then V;
            // width and height are taken as even.
            var data = new byte[width * height * 3];

            int r, y1;
            int g, y2;
            int b, cbu;
            int crv;
            int cgu;
            int cgv;
            int up;
            int vp;
            int i, j;

            int y1ptr = 0, y2ptr = width;
            int u1ptr = width * height;
            // For 640x480, U starts at 307200 and V at 307200 + 320*240 = 384000.
            int v1ptr = width * height + (width >> 1) * (height >> 1);

            int rgb1ptr = 0;
            int rgb2ptr = 3 * width;
            for (j = 0; j < height; j += 2)
            {
                for (i = 0; i < width; i += 2)
                {
                    up = origData[u1ptr++];
                    vp = origData[v1ptr++];
                    // Each chroma pair covers a 2x2 block: two pixels on row j via y1ptr and two
                    // on row j+1 via y2ptr.
                    crv = this.crv_tab[vp];
                    cgu = this.cgu_tab[up];
                    cgv = this.cgv_tab[vp];
                    cbu = this.cbu_tab[up];
                    y1 = tab_76309[origData[y1ptr++]];

                    r = y1 + crv;
                    g = y1 - cgu - cgv;
                    b = y1 + cbu;
                    // The shifted value may be negative or above 255; the 384 offset keeps it
                    // inside the clamp table.
                    data[rgb1ptr++] = this.clp[384 + (r >> 16)];
                    data[rgb1ptr++] = this.clp[384 + (g >> 16)];
                    data[rgb1ptr++] = this.clp[384 + (b >> 16)];
                    
                    y2 = tab_76309[origData[y2ptr++]];
                    r = y2 + crv;
                    g = y2 - cgu - cgv;
                    b = y2 + cbu;
                    data[rgb2ptr++] = this.clp[384 + (r >> 16)];
                    data[rgb2ptr++] = this.clp[384 + (g >> 16)];
                    data[rgb2ptr++] = this.clp[384 + (b >> 16)];

                    y1 = tab_76309[origData[y1ptr++]];
                    r = y1 + crv;
                    g = y1 - cgu - cgv;
                    b = y1 + cbu;
                    data[rgb1ptr++] = this.clp[384 + (r >> 16)];
                    data[rgb1ptr++] = this.clp[384 + (g >> 16)];
                    data[rgb1ptr++] = this.clp[384 + (b >> 16)];

                    y2 = tab_76309[origData[y2ptr++]];
                    r = y2 + crv;
                    g = y2 - cgu - cgv;
                    b = y2 + cbu;
                    data[rgb2ptr++] = this.clp[384 + (r >> 16)];
                    data[rgb2ptr++] = this.clp[384 + (g >> 16)];
                    data[rgb2ptr++] = this.clp[384 + (b >> 16)];
                }
                // Both row pointers already advanced one row, so one more row each skips the row
                // the other pointer filled.
                rgb1ptr += 3 * width;
                rgb2ptr += 3 * width;  //Complete jumping to next 2 lines
                y1ptr += width;
                y2ptr += width;
            }
            return data;
        }
    }
    #endregion

    #region Exceptions
    /// <summary>
    /// Generic exception thrown on connection problems
    /// </summary>
    public class ConnectionException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ConnectionException(String message) : base(message) { }
    }

    /// <summary>
    /// Generic exceptoin thrown on problems with camera device
    /// </summary>
    public class CameraException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CameraException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public CameraException(String message) : base(message) {}
    }

    /// <summary>
    /// Generic exception thrown on problems with PTZ device
    /// </summary>
    public class PTZException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PTZException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public PTZException(String message) : base(message) {}
    }

    /// <summary>
    /// Generic exception thrown on error with relay device
    /// </summary>
    public class RelayException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RelayException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public RelayException(String message) : base(message) { }
    }

    /// <summary>
    /// Generic exceptoin thrown on error with audio device
    /// </summary>
    public class AudioException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AudioException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public AudioException(String message) : base(message) {}
    }

    #endregion

}

using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Spectrum.API
{
    /// <summary>
    /// Connection to a Spectrum server: reads its camera list and names its streams.
    /// </summary>
    public class SpectrumAgent
    {
        HttpWebRequest request;

        public SpectrumInfo Info { get; } = new SpectrumInfo();

        /// <summary>
        /// True once the camera list is in.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Why the camera list could not be read; "" until then.
        /// </summary>
        public string ErrorString { get; private set; } = "";

        /// <summary>
        /// Starts reading the camera list in the background.
        /// </summary>
        public void proceedSpectrumInfo()
        {
            IsConnected = false;
            ErrorString = "";
            HttpWebRequest pending = request = Info.CreateRequest("/ec2/getCamerasEx");
            new Thread(() =>
            {
                try
                {
                    Info.CameraList = SpectrumInfo.Get<List<CameraInfo>>(pending);
                    IsConnected = true;
                }
                catch (Exception ex)
                {
                    ErrorString = ex.Message;
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Ends the camera list request.
        /// </summary>
        public void closeSpectrumInfo()
        {
            request?.Abort();
            IsConnected = false;
        }

        /// <summary>
        /// The stream request of a camera: resolution 0 is 240p, 1 is 480p; time in seconds since the
        /// Unix epoch (UTC), 0 for live.
        /// </summary>
        public string Parameter(int index, int resolution, int time)
        {
            string parameter = "/media/" + Uri.EscapeDataString(Info.CameraList[index].Id) + "?resolution=" + (resolution == 0 ? "240p" : "480p");
            if (time != 0) parameter += "&pos=" + time * 1000L;
            return parameter;
        }
    }
}

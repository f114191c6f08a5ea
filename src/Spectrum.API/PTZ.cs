using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Serialization;

namespace Spectrum.API
{
    /// <summary>
    /// Pan, tilt and zoom commands of the server's API.
    /// </summary>
    public static class PTZ
    {
        [DataContract]
        internal class Reply
        {
            [DataMember(Name = "error")]
            public string Error { get; set; }
        }

        /// <summary>
        /// x, y and zoom of each direction code: 0 stop, 1 up, 2 down, 3 left, 4 right, 5 up-left,
        /// 6 up-right, 7 down-left, 8 down-right, 9 zoom in, 10 zoom out.
        /// </summary>
        static readonly int[,] vectors =
        {
            { 0, 0, 0 }, { 0, 1, 0 }, { 0, -1, 0 }, { -1, 0, 0 }, { 1, 0, 0 }, { -1, 1, 0 },
            { 1, 1, 0 }, { -1, -1, 0 }, { 1, -1, 0 }, { 0, 0, 1 }, { 0, 0, -1 }
        };

        /// <summary>
        /// Moves a camera continuously in a direction at a speed of 1 to 5; direction 0 stops it.
        /// </summary>
        public static bool move(SpectrumInfo info, int index, int direction, float speed)
        {
            if (direction < 0 || direction >= vectors.GetLength(0)) return false;
            float scale = speed / 5;
            return command(info, index, "ContinuousMovePtzCommand&xSpeed=" + text(vectors[direction, 0] * scale) +
                "&ySpeed=" + text(vectors[direction, 1] * scale) + "&zoomSpeed=" + text(vectors[direction, 2] * scale));
        }

        /// <summary>
        /// Moves a camera to a preset at a speed of 1 to 5.
        /// </summary>
        public static bool preset(SpectrumInfo info, int index, int presetNumber, float speed)
        {
            return command(info, index, "ActivatePresetPtzCommand&presetId=" + presetNumber + "&speed=" + text(speed / 5));
        }

        static string text(float value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        static bool command(SpectrumInfo info, int index, string command)
        {
            try
            {
                string query = "/api/ptz?cameraId=" + Uri.EscapeDataString(info.CameraList[index].Id) + "&command=" + command;
                return SpectrumInfo.Get<Reply>(info.CreateRequest(query)).Error == "0";
            }
            catch (Exception ex)
            {
                Trace.WriteLine("PTZ request failed: " + ex.Message);
                return false;
            }
        }
    }
}

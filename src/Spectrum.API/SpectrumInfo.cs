using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Spectrum.API
{
    /// <summary>
    /// A camera as the server lists it.
    /// </summary>
    [DataContract]
    public class CameraInfo
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "audioEnabled")]
        public bool AudioEnabled { get; set; }
    }

    /// <summary>
    /// Server address, credentials, its cameras and the streams open on them.
    /// </summary>
    public class SpectrumInfo
    {
        #region Server
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Cameras in the server's order: camera number n is index n - 1.
        /// </summary>
        public List<CameraInfo> CameraList { get; set; } = new List<CameraInfo>();

        /// <summary>
        /// Makes a GET request of the server's API with the user's credentials.
        /// </summary>
        internal HttpWebRequest CreateRequest(string pathAndQuery)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + Host + ":" + Port + pathAndQuery);
            request.Credentials = new NetworkCredential(UserName, Password);
            return request;
        }

        /// <summary>
        /// Sends the request and reads its JSON answer.
        /// </summary>
        internal static T Get<T>(HttpWebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            using (Stream body = response.GetResponseStream())
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(body);
            }
        }
        #endregion

        #region Interfaces
        /// <summary>
        /// Interface id of each open stream to its 0-based camera index; null until the first stream.
        /// </summary>
        public Dictionary<string, int> CameraInterfaceMap { get; private set; }

        /// <summary>
        /// Returns the interface id of a camera index, making one where the index has none.
        /// </summary>
        public string addInterface(int index)
        {
            if (CameraInterfaceMap == null) CameraInterfaceMap = new Dictionary<string, int>();
            string id = interfaceIdWithChannel(index);
            if (id == null)
            {
                id = Guid.NewGuid().ToString();
                CameraInterfaceMap.Add(id, index);
            }
            return id;
        }

        /// <summary>
        /// Returns the interface id of a camera index, or null.
        /// </summary>
        public string interfaceIdWithChannel(int index)
        {
            return CameraInterfaceMap?.FirstOrDefault(pair => pair.Value == index).Key;
        }

        /// <summary>
        /// Forgets every interface.
        /// </summary>
        public void removeInterface()
        {
            CameraInterfaceMap?.Clear();
        }
        #endregion
    }
}

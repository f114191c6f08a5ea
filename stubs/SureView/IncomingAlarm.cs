// Stand-in for the host's alarm record (namespace SureView.Types) that a mail decoder fills.
using System;

namespace SureView.Types
{
    /// <summary>
    /// An alarm received by the host, filled from the text the host hands to FromString.
    /// </summary>
    public abstract class IncomingAlarm
    {
        public DateTime DateTimeOnServer;
        public int ServerTypeEventNum;
        public int Input1;
        public int Input2;
        public string ExtraText;
        public string Location;
        public string URL;

        public abstract void FromString(string data);
    }
}

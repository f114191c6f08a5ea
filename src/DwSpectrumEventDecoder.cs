/*
 * Turns a raw alarm email into the event fields that the base class FromString collects.
 * DecodeDateTime and DecodeExtraInformation both call fromBase64, which cuts out the base64 HTML
 * body and decodes it. Each then pulls text out of a fixed styled tag with a regex.
 * DecodeEventType instead reads the raw Subject header. Exceptions are not caught here; FromString
 * catches them per field and substitutes defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DevDwSpectrum
{
   internal class DwSpectrumEventDecoder : SMTPEventDecoderBase
    {
        /// <summary>
        /// Decodes the date time.
        /// </summary>
        /// <param name="smtpContent">Content of the SMTP.</param>
        /// <returns>decoded DateTime</returns>
        public override DateTime DecodeDateTime(string smtpContent)
        {           

            string decodedContent = fromBase64(smtpContent);
            
            // The style attribute has no quotes in the pattern because fromBase64 already removed
            // every double quote from the decoded text.
            Match dateTimeMatch =  Regex.Match(decodedContent, @"<i style=margin: 0;padding: 0;font-family: &quot;Helvetica Neue&quot;, &quot;Helvetica&quot;, Helvetica, Arial, sans-serif>(?<datetime>.*?)<");
           
            // With no matching tag, the current local time is used instead of throwing.
            if(!dateTimeMatch.Success)
                return DateTime.Now;                

            string dtString = dateTimeMatch.Value.Replace(@"<i style=margin: 0;padding: 0;font-family: &quot;Helvetica Neue&quot;, &quot;Helvetica&quot;, Helvetica, Arial, sans-serif>","");
            dtString = dtString.Replace("<", "");
            // After the tag prefix and the trailing '<' are stripped, the first four characters
            // are also dropped, so the rest must fit the exact format below.
            dtString = dtString.Remove(0, 4);

            // ParseExact throws FormatException on any mismatch. The invariant culture makes the
            // English month abbreviations the only accepted MMM values.
            DateTime dt = DateTime.ParseExact(dtString, "MMM dd yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

            return dt;
        }

        /// <summary>
        /// FromString stores these values as ints in ServerTypeEventNum, and -1 is also its
        /// fallback when decoding fails.
        /// </summary>
        enum EventTypes
        {
            UnknownEvent = -1,
            MotionOnCamera = 1,
            InputSignalOnDevice = 2,
            DeviceDisconnected = 3,
            StorageFailure = 4,
            NetworkIssue = 5,
            DeviceIPConflict = 6,
            ServerFailure = 7,
            ServerConflict = 8,
            ServerStarted = 9,
            LicenseIssue = 10,
            ArchiveBackupFinished = 11
        }
       
        public override int DecodeEventType(string smtpContent)
        {
           // The whole content is upper-cased, so the header name and keywords match in any case.
           // The capture runs to a carriage return on the Subject line.
           Match typeMatch =  Regex.Match(smtpContent.ToUpper(), "SUBJECT: (?<type>.*)\r");

            if (!typeMatch.Success)
                return (int)EventTypes.UnknownEvent;

            string typeString = typeMatch.Groups["type"].Value;

            // The first keyword found wins, so a subject containing both NETWORK and IP CONFLICT
            // yields NetworkIssue.
            if (typeString.ToUpper().Contains("MOTION"))
                return (int)EventTypes.MotionOnCamera;
            if (typeString.ToUpper().Contains("INPUT"))
                return (int)EventTypes.InputSignalOnDevice;
            if (typeString.ToUpper().Contains("DISCONNECT"))
                return (int)EventTypes.DeviceDisconnected;
            if (typeString.ToUpper().Contains("STORAGE"))
                return (int)EventTypes.StorageFailure;
            if (typeString.ToUpper().Contains("NETWORK"))
                return (int)EventTypes.NetworkIssue;
            if (typeString.ToUpper().Contains("IP CONFLICT"))
                return (int)EventTypes.DeviceIPConflict;
            if (typeString.ToUpper().Contains("SERVER FAILURE"))
                return (int)EventTypes.ServerFailure;
            if (typeString.ToUpper().Contains("SERVER CONFLICT"))
                return (int)EventTypes.ServerConflict;
            if (typeString.ToUpper().Contains("SERVER STARTED"))
                return (int)EventTypes.ServerStarted;
            if (typeString.ToUpper().Contains("LICENSE"))
                return (int)EventTypes.LicenseIssue;
            if (typeString.ToUpper().Contains("ARCHIVE"))
                return (int)EventTypes.ArchiveBackupFinished;

            return (int)EventTypes.UnknownEvent;
        }

        public override int DecodeInput1(string smtpContent)
        {
            // These emails carry no input state, so -1 is always returned.
            return -1;
        }
        public override string DecodeExtraInformation(string smtpContent)
        {
            
            string decodedContent = fromBase64(smtpContent);

            Match subjectMatch = Regex.Match(decodedContent, @"<h5 style=margin: 0;padding: 0;font-family: &quot;HelveticaNeue-Light&quot;, &quot;Helvetica Neue Light&quot;, &quot;Helvetica Neue&quot;, Helvetica, Arial, &quot;Lucida Grande&quot;, sans-serif;line-height: 1.1;margin-bottom: 15px;color: #000;font-weight: 900;font-size: 17px>(?<subject>.*?)<");

            // Falls back to the base implementation, which returns an empty string.
            if (!subjectMatch.Success)
                return base.DecodeExtraInformation(smtpContent);
            
            string subjectString = subjectMatch.Value.Replace(@"<h5 style=margin: 0;padding: 0;font-family: &quot;HelveticaNeue-Light&quot;, &quot;Helvetica Neue Light&quot;, &quot;Helvetica Neue&quot;, Helvetica, Arial, &quot;Lucida Grande&quot;, sans-serif;line-height: 1.1;margin-bottom: 15px;color: #000;font-weight: 900;font-size: 17px>", "");
            // Drops the '<' that the lazy capture's terminator left at the end.
            subjectString = subjectString.Remove(subjectString.Length - 1);
            // With a colon present, the text after the first colon is kept minus its first
            // character. For example, "Motion: Camera 1" becomes "Camera 1", and any text after a
            // second colon is lost.
            var subSplit = subjectString.Split(':');
            string subject = subSplit[0];
            if (subSplit.Length > 1)
            {
                subject = subSplit[1];
                subject = subject.Remove(0, 1);
            }
            return subject;
        }

        /// <summary>
        /// Converts the base64 encoded text inside SMTP content to decoded html.
        /// </summary>
        /// <param name="smtpContent">Content of the SMTP.</param>
        /// <returns>decoded string</returns>
        private string fromBase64(string smtpContent)
        {
            // The content must contain an image part; otherwise the index is -1 and Remove throws.
            int index = smtpContent.IndexOf(@"Content-Type: image/");
            // Removes everything from the image part's header onward except the final character.
            string textPart = smtpContent.Remove(index, smtpContent.Length - index - 1);

            int encodingIndex = textPart.IndexOf(@"Content-Transfer-Encoding: base64");
            // The header is 33 characters long, so 37 skips it plus the four characters that
            // follow.
            string base64WithBoundary = textPart.Remove(0, encodingIndex + 37);

            // Drops the last 39 characters, leaving only the base64 payload for
            // Convert.FromBase64String.
            string base64text = base64WithBoundary.Remove(base64WithBoundary.Length - 38 - 1, 39);

            var buffer = Convert.FromBase64String(base64text);
            string text = Encoding.UTF8.GetString(buffer);
            // Removing quotes lets the callers' regex patterns match attributes written without
            // them.
            return text.Replace("\"", "");
        }
    }
}

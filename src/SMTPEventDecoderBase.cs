using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SureView.Types;

namespace DevDwSpectrum
{
    /// <summary>
    /// Base SureView SMTP content decoder for device
    /// </summary>
    public abstract class SMTPEventDecoderBase : IncomingAlarm
    {
        #region SureView SMTP decoding
        /// <summary>
        /// Decode date time of incoming alarm from smtp content
        /// </summary>
        /// <param name="smtpContent"> SMTP email containing alarm event</param>
        /// <returns>alarm date time</returns>
        public abstract DateTime DecodeDateTime(string smtpContent);

        /// <summary>
        /// Decode event type of incoming alarm from smtp content
        /// </summary>
        /// <param name="smtpContent"> SMTP email containing alarm event</param>
        /// <returns>event type as integer</returns>
        public abstract int DecodeEventType(string smtpContent);

        /// <summary>
        /// Decode type of incomming input 1 from smtp content
        /// </summary>
        /// <param name="smtpContent"> SMTP email containing alarm event</param>
        /// <returns>input 1 type as integer</returns>
        public abstract int DecodeInput1(string smtpContent);

        /// <summary>
        /// Decode type of incomming input 2 from smtp content
        /// </summary>
        /// <param name="smtpContent"> SMTP email containing alarm event</param>
        /// <returns>input 2 type as integer</returns>      
        public virtual int DecodeInput2(string smtpContent)
        {
            // Default for devices with no second input; -1 is the same value FromString stores
            // when decoding fails.
            return -1;
        }

        /// <summary>
        /// Decode extra information of incoming alarm from smtp content
        /// </summary>
        /// <param name="smtpContent"> SMTP email containing alarm event</param>
        /// <returns>extra information of alarm on device</returns>
        public virtual string DecodeExtraInformation(string smtpContent)
        {
            // Empty string is the default when a device carries no extra text.
            return "";
        }

        /// <summary>
        /// Decode location information of incoming alarm from smtp content
        /// </summary>
        /// <param name="smtpContent"> SMTP email containing alarm event</param>
        /// <returns>location information of alarm on device</returns>
        public virtual string DecodeLocationInformation(string smtpContent)
        {
            return "";
        }

        /// <summary>
        /// Decode doubleclick url of alarm from smtp content
        /// </summary>
        /// <param name="smtpContent"> SMTP email containing alarm event</param>
        /// <returns></returns>
        public virtual string DecodeUrl(string smtpContent)
        {
            return "";
        }

        #endregion

        /// <summary>
        ///     Method called by SureView when an email that is a alarm has been received by SureView
        /// </summary>
        /// <param name="data"> This contains the original SMTP email, that was received by SureView</param>
        public override void FromString(string data)
        {
            // Each field is decoded in its own try block, so a failure in one decoder leaves the
            // others untouched and the record still gets a full set of values.
            try
            {
                //if we fail to decode it, set time to current time
                DateTimeOnServer = DecodeDateTime(data);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                // Falls back to local time when the date cannot be read, so a malformed mail is
                // still recorded rather than dropped.
                DateTimeOnServer = DateTime.Now;
            }

            try
            {
                //if we fail to decode it, set it to -1
                ServerTypeEventNum = DecodeEventType(data);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                // -1 here matches the UnknownEvent value the device decoder uses, so a throwing
                // decoder and an unrecognised subject look the same downstream.
                ServerTypeEventNum = -1;
            }

            try
            {
                //if we fail to decode it, set it to -1
                Input1 = DecodeInput1(data);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                Input1 = -1;
            }

            try
            {
                //if we fail to decode it, set it to -1
                Input2 = DecodeInput2(data);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                Input2 = -1;
            }

            // Text fields fall back to the empty string, never null, which matches the base
            // defaults.
            try
            {
                //if we fail to decode it, set text to ""
                ExtraText = DecodeExtraInformation(data);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                ExtraText = "";
            }
            try
            {
                //if we fail to decode it, set it to ""
                Location = DecodeLocationInformation(data);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                Location = "";
            }

            try
            {
                //if we fail to decode it, set it to ""
                URL = DecodeUrl(data);
            }
            catch(Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                URL = "";
            }
        }
    }
}

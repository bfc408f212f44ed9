/*
 * Sends a text message through the back end chosen by smsOption. SendSms logs the request, calls
 * the matching sender, and turns any exception into a false return. The WebApi path wraps the
 * number and text in an Sms object and posts it to the URL from the resources. The TextBelt path
 * reduces the number to digits and posts form fields.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using log4net;
using HackAlarm.Services.Properties;

namespace HackAlarm.Services
{
    public class SmsService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private enum SmsServiceOption
        {
            WebApi,
            TextBelt,
            Twilio,
        }
        /// <summary>
        /// Nothing in this class assigns this field, so SendSms always takes the WebApi branch.
        /// </summary>
        private SmsServiceOption smsOption = SmsServiceOption.WebApi;

        public bool SendSms(string toNumber = "", string smsMsg = "This is a test message from HackAlarm.")
        {
            bool result = false;
            try
            {
                log.InfoFormat("Sending SMS. To: {0} Message: {1}", toNumber, smsMsg);
                if (smsOption == SmsServiceOption.WebApi)
                {
                    this.SendWebApiSms(toNumber, smsMsg);
                }
                else if (smsOption == SmsServiceOption.TextBelt)
                {
                    this.SendSmsViaTextbelt(toNumber, smsMsg);
                }
                else if (smsOption == SmsServiceOption.Twilio)
                { 
                }

                // Reached whenever the chosen branch returns without throwing, whatever the remote
                // side answered.
                result = true;
            }
            catch (Exception e)
            {
                log.WarnFormat("Exception: {0}", e.ToString());
            }

            return result;
        }




        private readonly string WEBAPI_SMS_URL = Resources.WebApiSmsUrl;

        private void SendWebApiSms(string toNumber, string smsMessage = "Test Message")
        {
            Sms sms = new Sms();
            sms.ToNumber = toNumber;
            sms.SmsMessage = smsMessage;

            WebApiUtils.WebApiPost(new Uri(WEBAPI_SMS_URL), sms);
        }



        /// <summary>
        /// Example: "+1 (555) 123-4567" cleans to "15551234567", and the leading 1 is dropped to
        /// give "5551234567". The response is decoded with the system default encoding and searched
        /// for the success text at a position past 0. Either outcome is only logged; no exception
        /// is raised.
        /// </summary>
        private void SendSmsViaTextbelt(string toNumber, string smsMsg)
        {
            string action = "http://textbelt.com/text";

            toNumber = CleanPhone(toNumber);
            if (toNumber.StartsWith("1")) 
                toNumber = toNumber.Substring(1);

            // Use the WebClient class to send an SMS 
            // to the gateway.
            using (WebClient client = new WebClient())
            {
                System.Collections.Specialized.NameValueCollection postData =
                    new System.Collections.Specialized.NameValueCollection()
                {
                    { "number", toNumber },
                    { "message", smsMsg }
                };

                // Send the HTTP POST request to the gateway and get back the response.
                byte[] responsebytes = client.UploadValues(action, postData);
                // Decode and display the response.
                string responsebody = Encoding.Default.GetString(responsebytes);

                //Check if it worked
                if (responsebody != null && 
                    responsebody.IndexOf("\"success\": true") > 0)
                {
                    log.InfoFormat("SMS sent to: {0}. Response status: {1}", toNumber, responsebody);
                }
                else
                {
                    log.ErrorFormat("Failed to send SMS to: {0}. Response status: {1}", toNumber, responsebody);
                }
            }

        }

        /// <summary>
        /// Removes every character that is not a decimal digit. A null phone makes Regex.Replace
        /// throw ArgumentNullException.
        /// </summary>
        private string CleanPhone(string phone)
        {
            Regex digitsOnly = new Regex(@"[^\d]");
            return digitsOnly.Replace(phone, "");
        }


    }
}

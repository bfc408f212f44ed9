using System;
using System.Linq;
using System.Reflection;

namespace HackAlarm.Services
{
    public class EmailService
    {
        private readonly static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string WEBAPI_EMAIL_URL = Properties.Resources.WebApiEmailUrl;

        public bool SendEmail(string toAddress, string subject = "This is a test email from HackAlarm.", string body = "This is my test email body from HackAlarm.",  bool bLog = true)
        {
            bool bSuccess = false;
            try
            {
                if (bLog)
                {
                    log.Info(string.Format("Sending email. To: {0} Subject: {1} Body: {2}", toAddress, subject, body));
                }

                SendWebApiEmail(toAddress, subject, body);
                bSuccess = true;
                
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("Exception: {0}", ex.ToString()));
            }

            return bSuccess;
        }

       
        private void SendWebApiEmail(string toAddress, string subject = "This is a test email from HackAlarm.", string body = "This is my test email body from HackAlarm.")
        {
            Email emailToSend = new Email();
            emailToSend.ToAddress = toAddress;
            emailToSend.EmailSubject = subject;
            emailToSend.EmailBody = body;

            WebApiUtils.WebApiPost(new Uri(WEBAPI_EMAIL_URL), emailToSend);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;

using HackAlarm.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HackAlarm.Services.Tests
{
    public class WebApiTests
    {
        [Fact]
        public void EmailGoesToTheOutbox()
        {
            string address = string.Format("owner-{0}@example.com", Guid.NewGuid());

            Assert.True(new EmailService().SendEmail(address, "Subject 1", "Body 1"));

            JObject message = Assert.Single(TestEnvironment.OutboxMessages(address));
            Assert.Equal("Subject 1", (string)message["EmailSubject"]);
            Assert.Equal("Body 1", (string)message["EmailBody"]);
        }

        [Fact]
        public void SmsGoesToTheOutbox()
        {
            string number = "+1555" + DateTime.Now.Ticks;

            Assert.True(new SmsService().SendSms(number, "Alert 1"));

            JObject message = Assert.Single(TestEnvironment.OutboxMessages(number));
            Assert.Equal("Alert 1", (string)message["SmsMessage"]);
        }

        [Fact]
        public void MessageWithoutRecipientFails()
        {
            Assert.False(new EmailService().SendEmail(""));
            Assert.False(new SmsService().SendSms(""));
        }

        [Fact]
        public void WebApiPostAsyncDelivers()
        {
            string number = "+1666" + DateTime.Now.Ticks;

            WebApiUtils.WebApiPostAsync(new Uri("http://localhost:5080/api/sms"), new { ToNumber = number, SmsMessage = "Async 1" });

            for (int i = 0; i < 50 && TestEnvironment.OutboxMessages(number).Count == 0; i++)
                Thread.Sleep(100);
            Assert.Equal("Async 1", (string)Assert.Single(TestEnvironment.OutboxMessages(number))["SmsMessage"]);
        }

        [Fact]
        public void WebApiGetReturnsTheParsedAnswer()
        {
            dynamic answer = WebApiUtils.WebApiGet(new Uri("http://localhost:5080/json/81.2.69.160"), new Dictionary<string, object> { { "lang", "en" } });

            Assert.Equal("GB", (string)answer.country_code);
            Assert.Equal("United Kingdom", (string)answer.country_name);
        }
    }
}

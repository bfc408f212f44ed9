/*
 * Payload of one text message, a destination number plus text, posted by SmsService.
 */
namespace HackAlarm.Services
{
    class Sms
    {
        public string ToNumber { get; set; }
        public string SmsMessage { get; set; }
    }
}

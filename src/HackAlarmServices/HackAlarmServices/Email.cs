namespace HackAlarm.Services
{
    class Email
    {
        public string ToAddress { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
    }
}

/*
 * Sends mail through SmtpClient, reading Host, Port and From from the EmailSettings section on
 * every call; each message gets its own client, which is disposed afterwards.
 */
using System.Net.Mail;
using Web.Interfaces;

namespace Web.Services
{
    public class EmailService : IEmailService
    {
        private readonly IConfiguration _configuration;

        public EmailService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public async Task SendEmailAsync(string email, string subject, string message)
        {
            var settings = _configuration.GetSection("EmailSettings");
            using var client = new SmtpClient(settings["Host"], settings.GetValue<int>("Port"));
            using var mail = new MailMessage(settings["From"], email, subject, message);
            await client.SendMailAsync(mail);
        }
    }
}

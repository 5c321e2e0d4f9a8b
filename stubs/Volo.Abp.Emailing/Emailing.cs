/*
 * Stand-in for Volo.Abp.Emailing's contracts: IEmailSender, the SMTP configuration
 * (ISmtpEmailSenderConfiguration) and the Abp.Mailing.* setting names.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Emailing
{
    /// <summary>
    /// Only this overload exists here. ABP's IEmailSender can also send a prepared MailMessage or
    /// send from a given address, and it can queue mail.
    /// </summary>
    public interface IEmailSender
    {
        Task SendAsync(string to, string? subject, string? body, bool isBodyHtml = true);
    }

    public static class EmailSettingNames
    {
        public const string DefaultFromAddress = "Abp.Mailing.DefaultFromAddress";
        public const string DefaultFromDisplayName = "Abp.Mailing.DefaultFromDisplayName";

        public static class Smtp
        {
            public const string Host = "Abp.Mailing.Smtp.Host";
            public const string Port = "Abp.Mailing.Smtp.Port";
            public const string UserName = "Abp.Mailing.Smtp.UserName";
            public const string Password = "Abp.Mailing.Smtp.Password";
            public const string Domain = "Abp.Mailing.Smtp.Domain";
            public const string EnableSsl = "Abp.Mailing.Smtp.EnableSsl";
            public const string UseDefaultCredentials = "Abp.Mailing.Smtp.UseDefaultCredentials";
        }
    }
}

namespace Volo.Abp.Emailing.Smtp
{
    public interface ISmtpEmailSenderConfiguration
    {
        Task<string> GetHostAsync();
        Task<int> GetPortAsync();
        Task<string> GetUserNameAsync();
        Task<string> GetPasswordAsync();
        Task<string> GetDomainAsync();
        Task<bool> GetEnableSslAsync();
        Task<bool> GetUseDefaultCredentialsAsync();
        Task<string> GetDefaultFromAddressAsync();
        Task<string> GetDefaultFromDisplayNameAsync();
    }
}

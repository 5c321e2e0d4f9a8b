/*
 * Stand-in for Volo.Abp.Emailing's SMTP sending: the Abp.Mailing.* setting definitions (no
 * defaults), ISmtpEmailSenderConfiguration returning those settings as stored (blank when unset,
 * DESIGN.md D14) and IEmailSender handing each mail to System.Net.Mail.SmtpClient built from them.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Emailing.Smtp;
using Volo.Abp.Settings;

namespace Volo.Abp.Emailing
{
    public class EmailSettingProvider : SettingDefinitionProvider
    {
        public override void Define(ISettingDefinitionContext context)
        {
            // No defaults are given here. ABP's definitions give port 25, SSL off and default
            // credentials on. So an unset UseDefaultCredentials means false in this stub, and the
            // sender takes the user-name branch.
            context.Add(
                new SettingDefinition(EmailSettingNames.Smtp.Host),
                new SettingDefinition(EmailSettingNames.Smtp.Port),
                new SettingDefinition(EmailSettingNames.Smtp.UserName),
                new SettingDefinition(EmailSettingNames.Smtp.Password, isEncrypted: true),
                new SettingDefinition(EmailSettingNames.Smtp.Domain),
                new SettingDefinition(EmailSettingNames.Smtp.EnableSsl),
                new SettingDefinition(EmailSettingNames.Smtp.UseDefaultCredentials),
                new SettingDefinition(EmailSettingNames.DefaultFromAddress),
                new SettingDefinition(EmailSettingNames.DefaultFromDisplayName));
        }
    }

    public class SmtpEmailSender : IEmailSender, ITransientDependency
    {
        private readonly ISmtpEmailSenderConfiguration _configuration;

        public SmtpEmailSender(ISmtpEmailSenderConfiguration configuration)
        {
            _configuration = configuration;
        }

        public async Task SendAsync(string to, string? subject, string? body, bool isBodyHtml = true)
        {
            var fromAddress = await _configuration.GetDefaultFromAddressAsync();
            var fromName = await _configuration.GetDefaultFromDisplayNameAsync();
            using var mail = new MailMessage
            {
                From = string.IsNullOrWhiteSpace(fromName) ? new MailAddress(fromAddress) : new MailAddress(fromAddress, fromName),
                Subject = subject,
                Body = body,
                IsBodyHtml = isBodyHtml,
                SubjectEncoding = Encoding.UTF8,
                BodyEncoding = Encoding.UTF8
            };
            mail.To.Add(to);

            using var client = new SmtpClient(await _configuration.GetHostAsync(), await _configuration.GetPortAsync())
            {
                EnableSsl = await _configuration.GetEnableSslAsync()
            };
            if (await _configuration.GetUseDefaultCredentialsAsync())
            {
                client.UseDefaultCredentials = true;
            }
            else
            {
                var userName = await _configuration.GetUserNameAsync();
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    client.Credentials = new NetworkCredential(userName, await _configuration.GetPasswordAsync(),
                        await _configuration.GetDomainAsync());
                }
            }

            await client.SendMailAsync(mail);
        }
    }
}

namespace Volo.Abp.Emailing.Smtp
{
    public class SmtpEmailSenderConfiguration : ISmtpEmailSenderConfiguration, ITransientDependency
    {
        private readonly ISettingProvider _settingProvider;

        public SmtpEmailSenderConfiguration(ISettingProvider settingProvider)
        {
            _settingProvider = settingProvider;
        }

        /// <summary>
        /// A blank host comes back as an empty string here, whereas ABP's configuration throws when
        /// the host or port setting is empty.
        /// </summary>
        public Task<string> GetHostAsync() => GetAsync(EmailSettingNames.Smtp.Host);

        /// <summary>The stored port; 25 (the SMTP port) when unset or not a number.</summary>
        public async Task<int> GetPortAsync() => int.TryParse(await GetAsync(EmailSettingNames.Smtp.Port), out var port) ? port : 25;

        public Task<string> GetUserNameAsync() => GetAsync(EmailSettingNames.Smtp.UserName);
        public Task<string> GetPasswordAsync() => GetAsync(EmailSettingNames.Smtp.Password);
        public Task<string> GetDomainAsync() => GetAsync(EmailSettingNames.Smtp.Domain);
        public async Task<bool> GetEnableSslAsync() => bool.TryParse(await GetAsync(EmailSettingNames.Smtp.EnableSsl), out var value) && value;
        public async Task<bool> GetUseDefaultCredentialsAsync() => bool.TryParse(await GetAsync(EmailSettingNames.Smtp.UseDefaultCredentials), out var value) && value;
        public Task<string> GetDefaultFromAddressAsync() => GetAsync(EmailSettingNames.DefaultFromAddress);
        public Task<string> GetDefaultFromDisplayNameAsync() => GetAsync(EmailSettingNames.DefaultFromDisplayName);

        private async Task<string> GetAsync(string name) => await _settingProvider.GetOrNullAsync(name) ?? string.Empty;
    }
}

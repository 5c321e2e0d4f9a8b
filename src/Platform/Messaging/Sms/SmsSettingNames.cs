/*
 * Setting key under which the SMS options are stored as one JSON value.
 */
namespace RenraTia.Platform.Messaging.Sms
{
    public static class SmsSettingNames
    {
        public const string OptionsJson = "RenraTia.Sms.OptionsJson";
    }
}

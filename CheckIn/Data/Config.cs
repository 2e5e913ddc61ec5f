/*
 * Holds the app's date-time format strings and the support address used for log mails.
 */
namespace CheckIn.Data
{
    public static class Config
    {
        public const string ShortDateTimeFormat = "dd.MM.yyyy HH:mm";
        public const string DateTimeFormat = "dd.MM.yyyy HH:mm:ss";
        public const string SupportMail = "support@events-portal.example";
    }
}

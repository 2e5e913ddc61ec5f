/*
 * Logs the request, then has the platform open a mail to the support address. The mail carries the
 * device name in its subject, the app version as text and the current log file as attachment, and
 * the method returns the platform's result.
 */
using System.Threading.Tasks;
using CheckIn.Interfaces;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;

namespace CheckIn.Data
{
    public static class EMailManager
    {
        /// <summary>
        /// Hands the current log file to the platform's mail app.
        /// </summary>
        public static Task<bool> SendLogsEMail()
        {
            var device = DependencyService.Get<IDependencyService>();
            CrossLoggingService.Current.Info("Send logs by mail");
            return device.SendLogsInMail(Config.SupportMail, "CheckIn Log " + device.GetDeviceName(),
                "Version " + device.GetAppVersion(), CrossLoggingService.LogFile);
        }
    }
}

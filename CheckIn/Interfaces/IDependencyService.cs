/*
 * Declares the device-specific operations the shared code resolves through DependencyService:
 * sounds, toasts, device and app details, log mailing, culture, write permission, idle timer and
 * closing the app. In the code here, App reads the culture, ApiService the device name and
 * platform, and EMailManager the name, version and mail.
 */
using System.Globalization;
using System.Threading.Tasks;

namespace CheckIn.Interfaces
{
    /// <summary>
    /// Platform services called from the shared code; each platform head implements it.
    /// </summary>
    public interface IDependencyService
    {
        bool PlaySuccess();
        bool PlayError();
        bool PlayFound();
        bool ShowToast(string message);
        string GetIpAddress();
        string GetDeviceName();
        string GetDeviceModel();
        string GetDevicePlatform();
        string GetAppVersion();
        string GetDeviceVersion();
        string GetDeviceIdentifier();
        bool CloseApp();
        Task<bool> SendLogsInMail(string _to, string _subject, string _text, string _attachmentPath);
        CultureInfo GetCurrentCultureInfo();
        Task<bool> GetWritePermissions();
        void IdleTimerDisable(bool _value);
    }
}

/*
 * Lets shared code open the platform's settings screen for this app.
 */
namespace meldaTo.Helpers
{
    public interface IAppSettingsHelper
    {
        void OpenAppSettings();
    }
}

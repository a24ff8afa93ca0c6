/*
 * Lets shared code ask the platform to recolour the status bar.
 */
namespace meldaTo
{
    public interface IStatusBarPlatformSpecific
    {
        void SetStatusBarColor(System.Drawing.Color color);
    }
}

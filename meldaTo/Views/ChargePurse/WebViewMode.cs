/*
 * Tells the charge-purse web view whether it is charging or registering.
 */
namespace meldaTo.Views.ChargePurse
{
    public enum WebViewMode
    {
        CHARGE_PURSE,
        REGISTER
    }
}

using meldaTo.Classes;

namespace meldaTo.Droid
{
    /// <summary>
    /// Notification Hub settings for the Android app; both values must refer to the same hub.
    /// </summary>
    public static class Constants
    {
        // Replace "SharedAccessSignature" value with your own Azure Notification Hub connection string's
        // "DefaultFullSharedAccessSignature" in the listen mode. Do not use your path to the endpoint!
        // If you use the value from the C# app, this will not work, because sending and receiving
        // Shared Access Signatures are not compatible.
        // Replace "meldaToNotificationHub" with your notification hub name
        public const string ListenConnectionString = "Endpoint=sb://meldato.servicebus.windows.net/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=<shared-access-key>";
        public const string NotificationHubName = "meldaToNotificationHub";
    }
        
}

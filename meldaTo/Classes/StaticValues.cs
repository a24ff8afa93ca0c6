namespace meldaTo.Classes
{
    /// <summary>
    /// Process-wide mutable state; every caller reads and overwrites the same arrays.
    /// </summary>
    public static class StaticValues
    {
        public static string RegisterUserEmailAdress { get; set; }

        // LAST KEY EVIS has generated
        public static byte[] EvisCommunicationKey;

        // Last IV we used
        public static byte[] LastIV;
    }
}

namespace meldaTo.Classes
{
    public enum FP_Command
    {
        SyncCrypt = 0x48,
        Unknown = 0x00
    }

}

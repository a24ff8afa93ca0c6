/*
 * Shared enums for the vending connection: lifecycle states, error kinds, CRC starting values and
 * command codes.
 */
namespace meldaTo.Classes
{
    public enum VendingConnectionStateEnum
    {
        DISCONNECTED,
        CONNECTING,
        CONNECTED,
        SALDO_SENT,
        CONNECT_FAILED
    }

    public enum VendingConnectionErrorEnum
    {
        NO_ERROR,
        UNKNOWN,
        CONNECTION_LOST
    }


    /// <summary>
    /// Zeros is implicitly 0; the other two members carry explicit 16-bit values.
    /// </summary>
    public enum InitialCrcValue { Zeros, NonZero1 = 0xffff, NonZero2 = 0x1d0f }
    public enum FP_Command
    {
        Unknown = 0x00,
        SyncCrypt = 0x48,
        Status = 0x55
    };
}

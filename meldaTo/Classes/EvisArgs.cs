/*
 * Event argument types carry BLE scan results, vending connection state changes and completed sale
 * details to subscribers. A plain property bag models the virtual card's balance, limits, counter
 * and group values.
 */
using System;
using System.Collections.Generic;
using Plugin.BLE.Abstractions.Contracts;

namespace meldaTo.Classes
{
    public class ScanCompleteEventArgs : EventArgs
    {
        public int FoundDeviceCount { get; set; }
        /// <summary>
        /// FoundDeviceCount and Devices are set separately, so nothing here keeps the count equal
        /// to the list's size.
        /// </summary>
        public List<IDevice> Devices { get; set; }
    }

    public class VendingConnectionStateEventArgs : EventArgs
    {
        public string DeviceName { get; set; }
        public VendingConnectionStateEnum VendingConnectionState { get; set; }
        public VendingConnectionErrorEnum VendingConnectionError { get; set; }
    }

    public class SaleCompleteEventArgs : EventArgs
    {
        public uint SaleAmount { get; set; }
        public ushort Selection { get; set; }
        public bool isLoading { get; set; }
        public uint Fingerprint { get; set; }
    }

    // The virtual RFID card that the app presents to the vending machine's reader.
    public class VirtualRFIDCardMockUp
    {
        public uint uid { get; set; }
        public uint balance { get; set; }
        public uint maxBalance { get; set; }
        public ushort transactionCounter { get; set; }
        public byte priceList { get; set; }
        public byte userGroup { get; set; }
    }
}

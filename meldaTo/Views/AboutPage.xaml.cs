/*
 * Runs a Bluetooth LE scan from a button, disabling the scan and connect buttons and showing a
 * spinner until the scan-complete event arrives. The completion handler then restores the
 * controls, keeps the found devices and shows an alert listing their names. A separate button
 * opens the login page modally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using meldaTo.Classes;
using Plugin.BLE.Abstractions.Contracts;

namespace meldaTo.Views
{
    [DesignTimeVisible(false)]
    public partial class AboutPage : ContentPage
    {
        List<IDevice> bleDevices { get; set; }
        public AboutPage()
        {
            InitializeComponent();
        }

        private void BLEConnectButton_Clicked(object sender, EventArgs e)
        {
        }

        private void BLEScanButton_Clicked(object sender, EventArgs e)
        {
            // The handler is attached before the scan starts so that the completion event has a
            // listener.
            BLE.ScanComplete += Ble_ScanComplete;
            BLE.Scan(10);
            Console.WriteLine("!!!!!!!! BLE SCAN started !!!!!!!!!!!!!");
            BLEConnectButton.IsEnabled = false;
            BLEScanButton.IsEnabled = false;
            ScanActivityIndicator.IsVisible = true;
            ScanActivityIndicator.IsRunning = true;
        }

        private void Ble_ScanComplete(object sender, ScanCompleteEventArgs e)
        {
            Console.WriteLine("!!!!!!!! BLE SCAN finished !!!!!!!!!!!!!");
            // Detaching here stops a later scan click from adding the handler a second time, which
            // would make it run twice.
            BLE.ScanComplete -= Ble_ScanComplete;
            BLEScanButton.IsEnabled = true;
            ScanActivityIndicator.IsVisible = false;
            ScanActivityIndicator.IsRunning = false;
            // The connect button was disabled when the scan started, so it stays disabled if no
            // device was found.
            if (e.FoundDeviceCount > 0)
            {
                BLEConnectButton.IsEnabled = true;
            }
            bleDevices = e.Devices;
            // For example, two devices give the count line, a blank line, then two name lines.
            string msg = "FoundDeviceCount: " + e.FoundDeviceCount + Environment.NewLine + Environment.NewLine;
            foreach (var dev in e.Devices)
            {
                msg += dev.Name + Environment.NewLine;
            }
            App.Current.MainPage.DisplayAlert("BLE Scan Complete!", msg, "OK");
        }

        async void AuthButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new LoginPage());
        }
    }
}

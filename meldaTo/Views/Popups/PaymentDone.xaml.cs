/*
 * Shows a completed payment or received credit as a modal page. The constructor stores the payment
 * data and options. When the page appears, it fills the labels with the formatted amounts and the
 * store and terminal names, then plays a sound once. Tapping the frame or the grid closes every
 * open modal.
 */
using System;
using bradalin.RESX;
using meldaTo.Classes;
using Plugin.SimpleAudioPlayer;
using Xamarin.Forms;
using meldaTo.Models;

namespace meldaTo.Views.Popups
{
    public partial class PaymentDone : ContentPage
    {
        private readonly int _closeAfterSeconds;
        private readonly PaymentDoneNotificationModel _payment;
        private bool _isLoading;

        /// <summary>
        /// The payment is only read in OnAppearing, so a null payment fails there rather than here.
        /// </summary>
        public PaymentDone(PaymentDoneNotificationModel payment, int closeAfterSeconds = 10,
            bool isLoading = false)
        {
            _payment = payment;
            _closeAfterSeconds = closeAfterSeconds;
            _isLoading = isLoading;
            InitializeComponent();
        }

        private void Beep(int loopCount = 1)
        {
            var player = CrossSimpleAudioPlayer.Current;
            // The sound file is loaded again on every call before the Play loop runs.
            player.Load("beep.mp3");
            for (var i = 0; i < loopCount; i++)
            {
                player.Play();
            }
        }

        protected override void OnAppearing()
        {
            var currency = App.MemoryObjects.currentCurrency.AlternativeSymbol;
           
            // When the flag is false, the headline keeps the text set in XAML.
            if(_isLoading)
            {
                HeadLineLabel.Text = AppResources.CreditReceived;
            }
           

            // Each amount is formatted by MoneyString and followed by a space and the current
            // currency's alternative symbol.
            BalanceOldLabel.Text = NumberConverting.MoneyString(_payment.BalanceOld) + " " + currency;
            TotalGrossLabel.Text = NumberConverting.MoneyString(_payment.TotalGross) + " " + currency;
            BalanceNewLabel.Text = NumberConverting.MoneyString(_payment.BalanceNew) + " " + currency;
            StoreNameLabel.Text = _payment.StoreName;
            TerminalNameLabel.Text = _payment.TerminalName;

            Beep(1);
        }

        private async void FrameGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Closes the whole modal stack, not just this page; the grid handler below does the
            // same.
            await UiHelper.PopAllModals(false);
        }

        private async void GridGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            await UiHelper.PopAllModals(false);
        }
    }
}

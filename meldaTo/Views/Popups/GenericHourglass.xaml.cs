/*
 * Shows a modal busy page with a text label that other pages update and close by sending
 * MessagingCenter messages. Each constructor registers the message handlers and builds the XAML.
 * OnDisappearing removes every handler. "hourGlass:Close" acts differently by sender: a
 * DashboardPage close navigates back through Shell, a UserPinCodePage close pops one modal, and
 * AppShell and SettingsPage closes pop all modals.
 */
using System;
using meldaTo.Classes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace meldaTo.Views.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GenericHourglass : ContentPage
    {
        public GenericHourglass()
        {
            doSubscriptions();
            InitializeComponent();
        }

        /// <summary>
        /// The label text must be set after InitializeComponent, because that call creates
        /// hourGlass_Label.
        /// </summary>
        public GenericHourglass(string labelText)
        {
            doSubscriptions();
            InitializeComponent();
            hourGlass_Label.Text = labelText;
        }

        /// <summary>
        /// Each subscription is keyed by both sender type and message name, so a message is handled
        /// only when one of these four sender types sends it.
        /// </summary>
        public void doSubscriptions()
        {
            MessagingCenter.Subscribe<DashboardPage, string>(this, "hourGlass:ChangeMessage", (messageSender, arg) =>
            {
                ChangeMessageLabel(arg);
            });

            MessagingCenter.Subscribe<DashboardPage>(this, "hourGlass:Close", async (messageSender) =>
            {
                // Goes back one level through the Shell relative route "..", without animation,
                // instead of popping modals.
                await Shell.Current.GoToAsync("..", false);
            });

            MessagingCenter.Subscribe<DashboardPage>(this, "hourGlass:JustClose", async (messageSender) =>
            {
                // Pops every open modal, not only this page.
                await UiHelper.PopAllModals(false);
            });

            MessagingCenter.Subscribe<UserPinCodePage, string>(this, "hourGlass:ChangeMessage", (messageSender, arg) =>
            {
                ChangeMessageLabel(arg);
            });

            MessagingCenter.Subscribe<UserPinCodePage>(this, "hourGlass:Close", async (messageSender) =>
            {
                // Pops only the topmost modal, without animation.
                await Navigation.PopModalAsync(false);
            });

            MessagingCenter.Subscribe<AppShell, string>(this, "hourGlass:ChangeMessage", (messageSender, arg) =>
            {
                ChangeMessageLabel(arg);
            });

            MessagingCenter.Subscribe<AppShell>(this, "hourGlass:Close", async (messageSender) =>
            {
                await UiHelper.PopAllModals(false);
            });

            MessagingCenter.Subscribe<SettingsPage, string>(this, "hourGlass:ChangeMessage", (messageSender, arg) =>
            {
                ChangeMessageLabel(arg);
            });

            MessagingCenter.Subscribe<SettingsPage>(this, "hourGlass:Close", async (messageSender) =>
            {
                await UiHelper.PopAllModals(false);
            });
        }

        /// <summary>
        /// Each Unsubscribe must repeat the sender type and argument signature used in
        /// doSubscriptions, or the matching handler stays registered.
        /// </summary>
        protected override void OnDisappearing()
        {
            MessagingCenter.Unsubscribe<DashboardPage, string>(this, "hourGlass:ChangeMessage");
            MessagingCenter.Unsubscribe<DashboardPage>(this, "hourGlass:Close");
            MessagingCenter.Unsubscribe<DashboardPage>(this, "hourGlass:JustClose");
            MessagingCenter.Unsubscribe<UserPinCodePage, string>(this, "hourGlass:ChangeMessage");
            MessagingCenter.Unsubscribe<UserPinCodePage>(this, "hourGlass:Close");
            MessagingCenter.Unsubscribe<AppShell, string>(this, "hourGlass:ChangeMessage");
            MessagingCenter.Unsubscribe<AppShell>(this, "hourGlass:Close");
            MessagingCenter.Unsubscribe<SettingsPage, string>(this, "hourGlass:ChangeMessage");
            MessagingCenter.Unsubscribe<SettingsPage>(this, "hourGlass:Close");
        }

        public void ChangeMessageLabel(string text)
        {
            hourGlass_Label.Text = text;
        }

    }
}

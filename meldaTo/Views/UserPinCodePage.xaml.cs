/*
 * Shows a four-digit PIN keypad that either creates a new PIN or asks for the existing one, and
 * can offer fingerprint authentication in place of the keypad. Digit buttons feed RefreshPinLabel,
 * which stores each digit at the cursor and draws it in the four labels as a digit or an asterisk;
 * the eye icon flips that choice and redraws through OnCheckBoxCheckedChanged. OkAction pushes a
 * modal hourglass, joins the digits into a string and publishes it over MessagingCenter as
 * "CreatePincode" or "EnterPincode". The public wrongPinEntered sends "hourGlass:Close" and clears
 * the entry. On appearing, the stored biometric settings decide between a fingerprint prompt and
 * resetting the biometric login counter.
 */
using System;
using bradalin.RESX;
using Xamarin.Forms;

namespace meldaTo.Views
{
    public partial class UserPinCodePage : ContentPage
    {
        /// <summary>
        /// The mode chooses the texts from getTitle, getBoldHeadline and getDescription and which
        /// message OkAction sends; BIOMETRIC_AUTH gets empty texts, and OkAction sends nothing in
        /// that mode.
        /// </summary>
        public enum UserPinCodePageMode
        {
            CREATE_PINCODE,
            ASK_FOR_PINCODE,
            BIOMETRIC_AUTH
        }

        /// <summary>
        /// Index of the next digit slot, from 0 to 4; it reaches 4 only in CREATE_PINCODE mode,
        /// because ASK_FOR_PINCODE submits at slot 3 without advancing.
        /// </summary>
        private int cursor;
        /// <summary>
        /// Digits that OkAction joins; slots not yet typed stay 0, so a short entry still yields
        /// four characters.
        /// </summary>
        readonly int[] currentPin = new int[4];
        /// <summary>
        /// Copy of the typed digits, read by OnCheckBoxCheckedChanged to redraw the labels when the
        /// visibility icon is tapped.
        /// </summary>
        readonly int[] textPin = new int[4];

        readonly UserPinCodePageMode pageMode;

        /// <summary>
        /// When true, typed digits are drawn in clear; when false, as asterisks.
        /// </summary>
        public bool hiddenPin = false;

        public UserPinCodePage(UserPinCodePageMode mode, string alertMessage = null)
        {
            pageMode = mode;

            InitializeComponent();
            // Binding to itself lets the XAML read getTitle, getBoldHeadline and getDescription
            // from this page.
            BindingContext = this;

            if(alertMessage != null)
            {
                // The alert is started without awaiting, so construction continues while it is
                // pending.
                DisplayAlert(bradalin.RESX.AppResources.Message, alertMessage, "OK");
            }
        }

        protected override void OnAppearing()
        {
            App.fireAlert += App_fireAlert;
            // The settings query is waited on synchronously through .Result, and only the first
            // record is looked at.
            var biodatas = App.Database.GetBioItemsAsync().Result;

            if(biodatas.Count > 0)
            {
                if(biodatas[0].Biometric_Activated == true)
                {
                    // With a limit of 3, counts 0, 1 and 2 bring up the fingerprint prompt; at 3
                    // the counter goes back to 0 and this time the PIN must be typed, so the next
                    // appearance prompts again.
                    if(biodatas[0].NoOfBiometricsLogin < App.MemoryObjects.BiometricMaxBeforePIN)
                    {
                        BiometricAuth();
                    }
                    else
                    {
                        ResetBiometricAuth();
                    }
                }
            }
        }

        protected override void OnDisappearing()
        {
            App.fireAlert -= App_fireAlert;
        }

        async void BiometricAuth()
        {
            // Without available biometrics the method returns quietly and the keypad remains the
            // only way in.
            if (!await Plugin.Fingerprint.CrossFingerprint.Current.IsAvailableAsync(false)) return;

            var request = new Plugin.Fingerprint.Abstractions.AuthenticationRequestConfiguration(bradalin.RESX.AppResources.BioAuthTitle, bradalin.RESX.AppResources.BioAuthMessage);
            var result = await Plugin.Fingerprint.CrossFingerprint.Current.AuthenticateAsync(request);

            if (result.Authenticated)
            {
                Navigation.PushModalAsync(new meldaTo.Views.Popups.GenericHourglass("Login ..."), false);

                // The user's stored unlock PIN goes out under the same "EnterPincode" message as a
                // typed PIN, so the handler treats both alike.
                MessagingCenter.Send<UserPinCodePage, string>(this, "EnterPincode", App.currentUser.UnlockPin);

                var biodatas = App.Database.GetBioItemsAsync().Result;

                // The record is rewritten with the counter raised by one and the other fields
                // copied; OnAppearing has already checked that at least one record exists.
                await App.Database.SaveItemAsync(new Classes.LocalDatabase.BiometricSettings
                {
                    Id                  = biodatas[0].Id,
                    UserSettings_Id     = biodatas[0].UserSettings_Id,
                    NoOfBiometricsLogin = biodatas[0].NoOfBiometricsLogin + 1,
                    Biometric_Activated = biodatas[0].Biometric_Activated,
                    BiometricActivation_Answer = true,
                });
            }
            else
            {
                // A failed or cancelled scan only shows this alert; the keypad stays usable.
                await DisplayAlert(bradalin.RESX.AppResources.BioAuthFailedTitle, bradalin.RESX.AppResources.BioAuthFailedMessage, "OK");
            }

        }

        /// <summary>
        /// Sets the login counter back to 0 while keeping activation, without showing a prompt, so
        /// the user types the PIN this time.
        /// </summary>
        async void ResetBiometricAuth()
        {
            var biodatas = App.Database.GetBioItemsAsync().Result;

            await App.Database.SaveItemAsync(new Classes.LocalDatabase.BiometricSettings
            {
                Id = biodatas[0].Id,
                UserSettings_Id = biodatas[0].UserSettings_Id,
                NoOfBiometricsLogin = 0,
                Biometric_Activated = biodatas[0].Biometric_Activated,
                BiometricActivation_Answer = true,
            });
        }

        /// <summary>
        /// Subscribed in OnAppearing and removed in OnDisappearing, so the offline alert shows on
        /// this page only while it is visible.
        /// </summary>
        private void App_fireAlert(object sender, App.fireAlertEventArgs e)
        {
            DisplayAlert(AppResources.Exception, AppResources.OfflineDetail, "Ok");
        }

        /// <summary>
        /// Closes the hourglass first, then clears the entry so the next four presses start at slot
        /// 0.
        /// </summary>
        public void wrongPinEntered()
        {
            MessagingCenter.Send(this, "hourGlass:Close");
            Reset();
            DisplayAlert(AppResources.Message, AppResources.PinWrong, "OK");
        }

        /// <summary>
        /// Read through the binding set in the constructor; any mode without its own case gives an
        /// empty title.
        /// </summary>
        public string getTitle
        {
            get
            {
                switch(pageMode) 
                {
                    case UserPinCodePageMode.CREATE_PINCODE:
                        return AppResources.CreateNewPinCode;

                    case UserPinCodePageMode.ASK_FOR_PINCODE:
                        return AppResources.EnterPinCode;

                    default:
                        return "";
                }
            }
        }

        public string getBoldHeadline
        {
            get
            {
                switch(pageMode) 
                {
                    case UserPinCodePageMode.CREATE_PINCODE:
                        return AppResources.Enter4DigitPin;

                    case UserPinCodePageMode.ASK_FOR_PINCODE:
                        return AppResources.EnterYourPinToUnlock;

                    default:
                        return "";
                }
            }
        }

        public string getDescription
        {
            get
            {
                switch(pageMode) 
                {
                    case UserPinCodePageMode.CREATE_PINCODE:
                        return AppResources.PincodeDescription;

                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Clears both digit arrays, the cursor and the labels and disables OK; the Delete button
        /// and wrongPinEntered use it, so Delete removes the whole entry rather than one digit.
        /// </summary>
        private void Reset()
        {
            Button_Ok.IsEnabled = false;

            currentPin[0] = 0;
            currentPin[1] = 0;
            currentPin[2] = 0;
            currentPin[3] = 0;

            textPin[0] = 0;
            textPin[1] = 0;
            textPin[2] = 0;
            textPin[3] = 0;

            cursor = 0;

            PinChar1.Text = " - ";
            PinChar2.Text = " - ";
            PinChar3.Text = " - ";
            PinChar4.Text = " - ";
        }

        private void RefreshPinLabel(int number)
        {
            // After four digits in CREATE_PINCODE mode, further presses are ignored until Reset.
            if (cursor == 4)
            {
                return;
            }

            // The digit goes into the slot at the cursor, and the branches below copy it into
            // textPin and draw the matching label.
            currentPin[cursor] = number;

            if(hiddenPin) {
                if(cursor == 0)
                {
                    PinChar1.Text = currentPin[cursor].ToString();
                    textPin[0] = currentPin[cursor];
                } 
                if(cursor == 1)
                {
                    PinChar2.Text = currentPin[cursor].ToString();
                    textPin[1] = currentPin[cursor];
                } 
                if(cursor == 2)
                {
                    PinChar3.Text = currentPin[cursor].ToString();
                    textPin[2] = currentPin[cursor];
                }
                if(cursor == 3)
                {
                    PinChar4.Text = currentPin[cursor].ToString();
                    textPin[3] = currentPin[cursor];
                }
            }
            else {
                if(cursor == 0)
                {
                    PinChar1.Text = "*";
                    textPin[0] = currentPin[cursor];
                } 
                if(cursor == 1)
                {
                    PinChar2.Text = "*";
                    textPin[1] = currentPin[cursor];
                } 
                if(cursor == 2)
                {
                    PinChar3.Text = "*";
                    textPin[2] = currentPin[cursor];
                }
                if(cursor == 3)
                {
                    PinChar4.Text = "*";
                    textPin[3] = currentPin[cursor];
                }
            }
                        
            // if password mode we trigger "ok" automatically
            if(cursor == 3 && pageMode == UserPinCodePageMode.ASK_FOR_PINCODE) 
            {
                // In ASK_FOR_PINCODE mode, typing 1, 2, 3, 4 moves the cursor 0 to 3; the fourth
                // press writes slot 3 and sends "1234" at once, and the cursor stays at 3.
                OkAction();
                return;
            }

            // In CREATE_PINCODE mode, OK is enabled only after the fourth digit, and the cursor
            // then becomes 4.
            if (cursor >= 3) Button_Ok.IsEnabled = true;
            cursor++;
        }

        /// <summary>
        /// Redraws all labels from the cursor count: filled slots show textPin digits or asterisks,
        /// the rest " - "; with the cursor at 0 the labels stay as they are.
        /// </summary>
        private void OnCheckBoxCheckedChanged(bool visible)
        {
            if(visible) {
                if(cursor == 1)
                {
                    PinChar1.Text = textPin[0].ToString();
                    PinChar2.Text = " - ";
                    PinChar3.Text = " - ";
                    PinChar4.Text = " - ";
                } 
                if(cursor == 2)
                {
                    PinChar1.Text = textPin[0].ToString();
                    PinChar2.Text = textPin[1].ToString();
                    PinChar3.Text = " - ";
                    PinChar4.Text = " - ";
                }
                if(cursor == 3)
                {
                    PinChar1.Text = textPin[0].ToString();
                    PinChar2.Text = textPin[1].ToString();
                    PinChar3.Text = textPin[2].ToString();
                    PinChar4.Text = " - ";
                }
                if(cursor == 4)
                {
                    PinChar1.Text = textPin[0].ToString();
                    PinChar2.Text = textPin[1].ToString();
                    PinChar3.Text = textPin[2].ToString();
                    PinChar4.Text = textPin[3].ToString();
                }
            }
            else {
                if(cursor == 1)
                {
                    PinChar1.Text = "*";
                    PinChar2.Text = " - ";
                    PinChar3.Text = " - ";
                    PinChar4.Text = " - ";
                } 
                if(cursor == 2)
                {
                    PinChar1.Text = "*";
                    PinChar2.Text = "*";
                    PinChar3.Text = " - ";
                    PinChar4.Text = " - ";
                }
                if(cursor == 3)
                {
                    PinChar1.Text = "*";
                    PinChar2.Text = "*";
                    PinChar3.Text = "*";
                    PinChar4.Text = " - ";
                }
                if(cursor == 4)
                {
                    PinChar1.Text = "*";
                    PinChar2.Text = "*";
                    PinChar3.Text = "*";
                    PinChar4.Text = "*";
                }
            }
            
        }

        /// <summary>
        /// Flips hiddenPin and the icon, then redraws the labels already typed in the new style.
        /// </summary>
        private void OnImageNameTapped(object sender, EventArgs args)
        {
            Image image = (Image)sender;
            if(hiddenPin)
            {
                image.Source = "show_icon";
                hiddenPin = false;
                OnCheckBoxCheckedChanged(false);
            }
            else 
            {
                image.Source = "hide_icon";
                hiddenPin = true;
                OnCheckBoxCheckedChanged(true);
            }
        }

        /// <summary>
        /// Each digit button passes its own value to RefreshPinLabel.
        /// </summary>
        private void Button_1_Clicked(object sender, EventArgs e)
        {
            RefreshPinLabel(1);
        }

        private void Button_2_Clicked(object sender, EventArgs e)
        {
            RefreshPinLabel(2);
        }

        private void Button_3_Clicked(object sender, EventArgs e)
        {
            RefreshPinLabel(3);
        }

        private void Button_4_Clicked(object sender, EventArgs e)
        {
            RefreshPinLabel(4);
        }

        private void Button_5_Clicked(object sender, EventArgs e)
        {
            RefreshPinLabel(5);
        }

        private void Button_6_Clicked(object sender, EventArgs e)
        {
            RefreshPinLabel(6);
        }

        private void Button_7_Clicked(object sender, EventArgs e)
        {
            RefreshPinLabel(7);
        }

        private void Button_8_Clicked(object sender, EventArgs e)
        {
            RefreshPinLabel(8);
        }

        private void Button_9_Clicked(object sender, EventArgs e)
        {
            RefreshPinLabel(9);
        }

        private void Button_0_Clicked(object sender, EventArgs e)
        {
            RefreshPinLabel(0);
        }

        private void Button_Ok_Clicked(object sender, EventArgs e)
        {
            OkAction();
        }

        private void OkAction() 
        {
            // The hourglass is pushed without awaiting, before the PIN message goes out.
            Navigation.PushModalAsync(new meldaTo.Views.Popups.GenericHourglass("Login ..."), false);

            var pin = "";

            // Each int is appended as text, so digits 0, 7, 0, 3 become "0703" with the leading
            // zero kept.
            for (int i = 0; i < currentPin.Length; i++)
            {
                pin = pin + currentPin[i];
            }

            if (pageMode == UserPinCodePageMode.CREATE_PINCODE)
            {
                MessagingCenter.Send<UserPinCodePage, string>(this, "CreatePincode", pin);
            }

            if (pageMode == UserPinCodePageMode.ASK_FOR_PINCODE)
            {
                MessagingCenter.Send<UserPinCodePage, string>(this, "EnterPincode", pin);
            }
        }

        /// <summary>
        /// Pops the topmost modal page from this page's navigation stack without awaiting.
        /// </summary>
        public void CancelAction()
        {
            Navigation.PopModalAsync();
        }

        private void Button_Delete_Clicked(object sender, EventArgs e)
        {
            Reset();
        }
    }
}

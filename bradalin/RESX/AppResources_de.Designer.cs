namespace bradalin.RESX {
    using System;
    using System.Reflection;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class AppResources_de {
        
        private static System.Resources.ResourceManager resourceMan;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AppResources_de() {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    resourceMan = new System.Resources.ResourceManager("bradalin.RESX.AppResources.de", typeof(AppResources_de).GetTypeInfo().Assembly);
                }
                return resourceMan;
            }
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string About {
            get {
                return ResourceManager.GetString("About", resourceCulture);
            }
        }
        
        public static string Accept {
            get {
                return ResourceManager.GetString("Accept", resourceCulture);
            }
        }
        
        public static string ActivateFaceId {
            get {
                return ResourceManager.GetString("ActivateFaceId", resourceCulture);
            }
        }
        
        public static string ActivateFingerprint {
            get {
                return ResourceManager.GetString("ActivateFingerprint", resourceCulture);
            }
        }
        
        public static string AddLocation {
            get {
                return ResourceManager.GetString("AddLocation", resourceCulture);
            }
        }
        
        public static string AddLocationDifferentTenantError {
            get {
                return ResourceManager.GetString("AddLocationDifferentTenantError", resourceCulture);
            }
        }
        
        public static string AddPurse {
            get {
                return ResourceManager.GetString("AddPurse", resourceCulture);
            }
        }
        
        public static string Back {
            get {
                return ResourceManager.GetString("Back", resourceCulture);
            }
        }
        
        public static string Balance {
            get {
                return ResourceManager.GetString("Balance", resourceCulture);
            }
        }
        
        public static string BalanceNew {
            get {
                return ResourceManager.GetString("BalanceNew", resourceCulture);
            }
        }
        
        public static string BalanceOld {
            get {
                return ResourceManager.GetString("BalanceOld", resourceCulture);
            }
        }
        
        public static string BioAuthFailedMessage {
            get {
                return ResourceManager.GetString("BioAuthFailedMessage", resourceCulture);
            }
        }
        
        public static string BioAuthFailedTitle {
            get {
                return ResourceManager.GetString("BioAuthFailedTitle", resourceCulture);
            }
        }
        
        public static string BioAuthMessage {
            get {
                return ResourceManager.GetString("BioAuthMessage", resourceCulture);
            }
        }
        
        public static string BioAuthTitle {
            get {
                return ResourceManager.GetString("BioAuthTitle", resourceCulture);
            }
        }
        
        public static string BiometricLogin {
            get {
                return ResourceManager.GetString("BiometricLogin", resourceCulture);
            }
        }
        
        public static string BlockedPurseMessage {
            get {
                return ResourceManager.GetString("BlockedPurseMessage", resourceCulture);
            }
        }
        
        public static string BlockedPurseTitle {
            get {
                return ResourceManager.GetString("BlockedPurseTitle", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string Cashier {
            get {
                return ResourceManager.GetString("Cashier", resourceCulture);
            }
        }
        
        public static string ChargePurse {
            get {
                return ResourceManager.GetString("ChargePurse", resourceCulture);
            }
        }
        
        public static string ChargePurseNotAllowed {
            get {
                return ResourceManager.GetString("ChargePurseNotAllowed", resourceCulture);
            }
        }
        
        public static string CheckConnection {
            get {
                return ResourceManager.GetString("CheckConnection", resourceCulture);
            }
        }
        
        public static string CheckTokenCode {
            get {
                return ResourceManager.GetString("CheckTokenCode", resourceCulture);
            }
        }
        
        public static string ChooseLocation {
            get {
                return ResourceManager.GetString("ChooseLocation", resourceCulture);
            }
        }

        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }

        public static string ComingSoon {
            get {
                return ResourceManager.GetString("ComingSoon", resourceCulture);
            }
        }

        public static string ConfirmPassword {
            get {
                return ResourceManager.GetString("ConfirmPassword", resourceCulture);
            }
        }

        public static string CreateNewAccount {
            get {
                return ResourceManager.GetString("CreateNewAccount", resourceCulture);
            }
        }

        public static string CreateNewPinCode {
            get {
                return ResourceManager.GetString("CreateNewPinCode", resourceCulture);
            }
        }

        public static string CreatePurse {
            get {
                return ResourceManager.GetString("CreatePurse", resourceCulture);
            }
        }

        public static string CreditLine {
            get {
                return ResourceManager.GetString("CreditLine", resourceCulture);
            }
        }

        public static string CreditReceived {
            get {
                return ResourceManager.GetString("CreditReceived", resourceCulture);
            }
        }

        public static string Dashboard {
            get {
                return ResourceManager.GetString("Dashboard", resourceCulture);
            }
        }

        public static string DeleteUserAccount {
            get {
                return ResourceManager.GetString("DeleteUserAccount", resourceCulture);
            }
        }

        public static string DeleteUserAccountMessage {
            get {
                return ResourceManager.GetString("DeleteUserAccountMessage", resourceCulture);
            }
        }

        public static string DeleteUserAccountSuccess {
            get {
                return ResourceManager.GetString("DeleteUserAccountSuccess", resourceCulture);
            }
        }

        public static string DoClearingNowException {
            get {
                return ResourceManager.GetString("DoClearingNowException", resourceCulture);
            }
        }

        public static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }

        public static string Enter4DigitPin {
            get {
                return ResourceManager.GetString("Enter4DigitPin", resourceCulture);
            }
        }

        public static string EnteredTokenIsInvalid {
            get {
                return ResourceManager.GetString("EnteredTokenIsInvalid", resourceCulture);
            }
        }

        public static string EnterMachineNumberMessage {
            get {
                return ResourceManager.GetString("EnterMachineNumberMessage", resourceCulture);
            }
        }

        public static string EnterMachineNumberTitle {
            get {
                return ResourceManager.GetString("EnterMachineNumberTitle", resourceCulture);
            }
        }

        public static string EnterPinCode {
            get {
                return ResourceManager.GetString("EnterPinCode", resourceCulture);
            }
        }

        public static string EnterTokenCode {
            get {
                return ResourceManager.GetString("EnterTokenCode", resourceCulture);
            }
        }

        public static string EnterYourPinToUnlock {
            get {
                return ResourceManager.GetString("EnterYourPinToUnlock", resourceCulture);
            }
        }

        public static string Exception {
            get {
                return ResourceManager.GetString("Exception", resourceCulture);
            }
        }

        public static string FinalizeRegistrationByGoogle {
            get {
                return ResourceManager.GetString("FinalizeRegistrationByGoogle", resourceCulture);
            }
        }

        public static string FirstName {
            get {
                return ResourceManager.GetString("FirstName", resourceCulture);
            }
        }

        public static string Hello {
            get {
                return ResourceManager.GetString("Hello", resourceCulture);
            }
        }

        public static string LastName {
            get {
                return ResourceManager.GetString("LastName", resourceCulture);
            }
        }

        public static string LetCashierScanCode {
            get {
                return ResourceManager.GetString("LetCashierScanCode", resourceCulture);
            }
        }

        public static string LocationNoPermission {
            get {
                return ResourceManager.GetString("LocationNoPermission", resourceCulture);
            }
        }

        public static string LocationNoPermissionDetail {
            get {
                return ResourceManager.GetString("LocationNoPermissionDetail", resourceCulture);
            }
        }

        public static string LocationPermission {
            get {
                return ResourceManager.GetString("LocationPermission", resourceCulture);
            }
        }

        public static string LocationPermissionDetail {
            get {
                return ResourceManager.GetString("LocationPermissionDetail", resourceCulture);
            }
        }

        public static string LocationPermissionDetailAppSettings {
            get {
                return ResourceManager.GetString("LocationPermissionDetailAppSettings", resourceCulture);
            }
        }

        public static string Locations {
            get {
                return ResourceManager.GetString("Locations", resourceCulture);
            }
        }

        public static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }

        public static string LoginWithGoogle {
            get {
                return ResourceManager.GetString("LoginWithGoogle", resourceCulture);
            }
        }

        public static string MachineNumberInvalidMessage {
            get {
                return ResourceManager.GetString("MachineNumberInvalidMessage", resourceCulture);
            }
        }

        public static string MachineNumberInvalidTitle {
            get {
                return ResourceManager.GetString("MachineNumberInvalidTitle", resourceCulture);
            }
        }

        public static string MachineNumberTooShortMessage {
            get {
                return ResourceManager.GetString("MachineNumberTooShortMessage", resourceCulture);
            }
        }

        public static string MachineNumberTooShortTitle {
            get {
                return ResourceManager.GetString("MachineNumberTooShortTitle", resourceCulture);
            }
        }

        public static string MachineUnknownMessage {
            get {
                return ResourceManager.GetString("MachineUnknownMessage", resourceCulture);
            }
        }

        public static string MachineUnknownTitle {
            get {
                return ResourceManager.GetString("MachineUnknownTitle", resourceCulture);
            }
        }

        public static string Message {
            get {
                return ResourceManager.GetString("Message", resourceCulture);
            }
        }

        public static string New {
            get {
                return ResourceManager.GetString("New", resourceCulture);
            }
        }

        public static string NextClearing {
            get {
                return ResourceManager.GetString("NextClearing", resourceCulture);
            }
        }

        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }

        public static string NoBluetoothMessage {
            get {
                return ResourceManager.GetString("NoBluetoothMessage", resourceCulture);
            }
        }

        public static string NoBluetoothTitle {
            get {
                return ResourceManager.GetString("NoBluetoothTitle", resourceCulture);
            }
        }

        public static string NoConnection {
            get {
                return ResourceManager.GetString("NoConnection", resourceCulture);
            }
        }

        public static string NoPaymentRegistration {
            get {
                return ResourceManager.GetString("NoPaymentRegistration", resourceCulture);
            }
        }

        public static string NoPaymentRegistrationMessage {
            get {
                return ResourceManager.GetString("NoPaymentRegistrationMessage", resourceCulture);
            }
        }

        public static string NotConnectedToVending {
            get {
                return ResourceManager.GetString("NotConnectedToVending", resourceCulture);
            }
        }

        public static string OClock {
            get {
                return ResourceManager.GetString("OClock", resourceCulture);
            }
        }

        public static string OfflineDetail {
            get {
                return ResourceManager.GetString("OfflineDetail", resourceCulture);
            }
        }

        public static string OfflineHeader {
            get {
                return ResourceManager.GetString("OfflineHeader", resourceCulture);
            }
        }

        public static string OpenAndroidAppSettings {
            get {
                return ResourceManager.GetString("OpenAndroidAppSettings", resourceCulture);
            }
        }

        public static string Or {
            get {
                return ResourceManager.GetString("Or", resourceCulture);
            }
        }

        public static string OT_Loading {
            get {
                return ResourceManager.GetString("OT_Loading", resourceCulture);
            }
        }

        public static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }

        public static string PasswordAndPasswordConfirmationAreNotEqual {
            get {
                return ResourceManager.GetString("PasswordAndPasswordConfirmationAreNotEqual", resourceCulture);
            }
        }

        public static string PasswordCanNotBeEmpty {
            get {
                return ResourceManager.GetString("PasswordCanNotBeEmpty", resourceCulture);
            }
        }

        public static string PaymentSuccessful {
            get {
                return ResourceManager.GetString("PaymentSuccessful", resourceCulture);
            }
        }

        public static string PayoutException {
            get {
                return ResourceManager.GetString("PayoutException", resourceCulture);
            }
        }

        public static string PayoutPostPayMessage {
            get {
                return ResourceManager.GetString("PayoutPostPayMessage", resourceCulture);
            }
        }

        public static string PayoutPrePayMessage {
            get {
                return ResourceManager.GetString("PayoutPrePayMessage", resourceCulture);
            }
        }

        public static string PayoutTitle {
            get {
                return ResourceManager.GetString("PayoutTitle", resourceCulture);
            }
        }

        public static string PincodeDescription {
            get {
                return ResourceManager.GetString("PincodeDescription", resourceCulture);
            }
        }

        public static string PinWrong {
            get {
                return ResourceManager.GetString("PinWrong", resourceCulture);
            }
        }

        public static string Pricelist {
            get {
                return ResourceManager.GetString("Pricelist", resourceCulture);
            }
        }

        public static string PurseDetails {
            get {
                return ResourceManager.GetString("PurseDetails", resourceCulture);
            }
        }

        public static string PurseUuid {
            get {
                return ResourceManager.GetString("PurseUuid", resourceCulture);
            }
        }

        public static string QrInvitationScannerBottomText {
            get {
                return ResourceManager.GetString("QrInvitationScannerBottomText", resourceCulture);
            }
        }

        public static string QrInvitationScannerTopText {
            get {
                return ResourceManager.GetString("QrInvitationScannerTopText", resourceCulture);
            }
        }

        public static string Question {
            get {
                return ResourceManager.GetString("Question", resourceCulture);
            }
        }

        public static string QuickPay {
            get {
                return ResourceManager.GetString("QuickPay", resourceCulture);
            }
        }

        public static string RefreshQrCode {
            get {
                return ResourceManager.GetString("RefreshQrCode", resourceCulture);
            }
        }

        public static string Register {
            get {
                return ResourceManager.GetString("Register", resourceCulture);
            }
        }

        public static string RegisterNewUser {
            get {
                return ResourceManager.GetString("RegisterNewUser", resourceCulture);
            }
        }

        public static string RegisterPaymentMethod {
            get {
                return ResourceManager.GetString("RegisterPaymentMethod", resourceCulture);
            }
        }

        public static string Reset {
            get {
                return ResourceManager.GetString("Reset", resourceCulture);
            }
        }

        public static string ResetPassword {
            get {
                return ResourceManager.GetString("ResetPassword", resourceCulture);
            }
        }

        public static string ResetPasswordMessage {
            get {
                return ResourceManager.GetString("ResetPasswordMessage", resourceCulture);
            }
        }

        public static string RFID_Cards {
            get {
                return ResourceManager.GetString("RFID_Cards", resourceCulture);
            }
        }

        public static string ScanQRCode {
            get {
                return ResourceManager.GetString("ScanQRCode", resourceCulture);
            }
        }

        public static string SelectInvitation {
            get {
                return ResourceManager.GetString("SelectInvitation", resourceCulture);
            }
        }

        public static string SelectVendingConnect {
            get {
                return ResourceManager.GetString("SelectVendingConnect", resourceCulture);
            }
        }

        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }

        public static string StartInTrainingMode {
            get {
                return ResourceManager.GetString("StartInTrainingMode", resourceCulture);
            }
        }

        public static string StoreName {
            get {
                return ResourceManager.GetString("StoreName", resourceCulture);
            }
        }

        public static string SubUserGroup {
            get {
                return ResourceManager.GetString("SubUserGroup", resourceCulture);
            }
        }

        public static string Success {
            get {
                return ResourceManager.GetString("Success", resourceCulture);
            }
        }

        public static string TenantId {
            get {
                return ResourceManager.GetString("TenantId", resourceCulture);
            }
        }

        public static string TerminalName {
            get {
                return ResourceManager.GetString("TerminalName", resourceCulture);
            }
        }

        public static string TokenInvalid {
            get {
                return ResourceManager.GetString("TokenInvalid", resourceCulture);
            }
        }

        public static string Total {
            get {
                return ResourceManager.GetString("Total", resourceCulture);
            }
        }

        public static string Transactions {
            get {
                return ResourceManager.GetString("Transactions", resourceCulture);
            }
        }

        public static string UnknownArticle {
            get {
                return ResourceManager.GetString("UnknownArticle", resourceCulture);
            }
        }

        public static string UserGroup {
            get {
                return ResourceManager.GetString("UserGroup", resourceCulture);
            }
        }

        public static string Username {
            get {
                return ResourceManager.GetString("Username", resourceCulture);
            }
        }

        public static string UserSuccessfullyCreated {
            get {
                return ResourceManager.GetString("UserSuccessfullyCreated", resourceCulture);
            }
        }

        public static string Vending {
            get {
                return ResourceManager.GetString("Vending", resourceCulture);
            }
        }

        public static string VendingQRScanTopMessage {
            get {
                return ResourceManager.GetString("VendingQRScanTopMessage", resourceCulture);
            }
        }

        public static string VendingQRWrongMessage {
            get {
                return ResourceManager.GetString("VendingQRWrongMessage", resourceCulture);
            }
        }

        public static string VendingQRWrongTitle {
            get {
                return ResourceManager.GetString("VendingQRWrongTitle", resourceCulture);
            }
        }

        public static string VendingState_CONNECT {
            get {
                return ResourceManager.GetString("VendingState_CONNECT", resourceCulture);
            }
        }

        public static string VendingState_CONNECTED {
            get {
                return ResourceManager.GetString("VendingState_CONNECTED", resourceCulture);
            }
        }

        public static string VendingState_SALDO_SENT {
            get {
                return ResourceManager.GetString("VendingState_SALDO_SENT", resourceCulture);
            }
        }

        public static string VendingStateMessage_FAILED {
            get {
                return ResourceManager.GetString("VendingStateMessage_FAILED", resourceCulture);
            }
        }

        public static string VendingStateTitle_FAILED {
            get {
                return ResourceManager.GetString("VendingStateTitle_FAILED", resourceCulture);
            }
        }

        public static string WrongQrCodeMessage {
            get {
                return ResourceManager.GetString("WrongQrCodeMessage", resourceCulture);
            }
        }

        public static string WrongQrCodeTitle {
            get {
                return ResourceManager.GetString("WrongQrCodeTitle", resourceCulture);
            }
        }

        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }

        public static string YouNeedToConfirmYourPassword {
            get {
                return ResourceManager.GetString("YouNeedToConfirmYourPassword", resourceCulture);
            }
        }
    }
}

/*
 * These are sqlite-net table rows for the local database: per-user settings with login state and
 * refresh token, biometric settings linked to a settings row, and credentials keyed by username.
 */
using System;
using SQLite;

namespace meldaTo.Classes.LocalDatabase
{
    public class UserSettings
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string UserService_UserId { get; set; }
        public string UserService_Username { get; set; }
        public string UserService_Email { get; set; }
        public bool UserService_EmailConfirmed { get; set; }
        public string UserService_FirstName { get; set; }
        public string UserService_LastName { get; set; }
        public DateTime UserService_CreatedAt { get; set; }
        /// <summary>
        /// App.EnterPincode compares this as plain text with the PIN the user enters.
        /// </summary>
        public string UnlockPin { get; set; }
        public DateTime LastLogin { get; set; }
        public bool LoggedIn { get; set; }
        public string RefreshToken { get; set; }
    }

    public class BiometricSettings
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Holds a UserSettings.Id. No foreign key is declared, so only the code that writes the
        /// row keeps the link.
        /// </summary>
        public int UserSettings_Id { get; set; }
        public int NoOfBiometricsLogin { get; set; }
        public bool Biometric_Activated { get; set; }
        public bool BiometricActivation_Answer { get; set; }
    }

    public class UserCredentials
    {
        [PrimaryKey]
        public string Username { get; set; }
        public string Password { get; set; }
    }
}

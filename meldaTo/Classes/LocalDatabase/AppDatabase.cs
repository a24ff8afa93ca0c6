/*
 * Two thin wrappers over sqlite-net async connections to one file. One handles UserSettings and
 * BiometricSettings rows, the other handles UserCredentials rows keyed by username. Both
 * constructors create their tables synchronously, so every later query finds them.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;

namespace meldaTo.Classes.LocalDatabase
{
    // The phone's local SQLite database: user settings and biometric settings.
    // Pages call some methods with .Result on the main thread, so nothing here resumes on it.
    public class AppDatabase
    {
        private readonly SQLiteAsyncConnection database;

        public AppDatabase(string databasePath)
        {
            database = new SQLiteAsyncConnection(databasePath);
            // CreateTableAsync creates a table only when it is missing and keeps existing rows, so
            // it runs on every start.
            database.CreateTableAsync<UserSettings>().Wait();
            database.CreateTableAsync<BiometricSettings>().Wait();
        }

        public Task<List<UserSettings>> GetItemsAsync()
        {
            return database.Table<UserSettings>().ToListAsync();
        }

        public Task<UserSettings> GetItemAsync(string userId)
        {
            return database.Table<UserSettings>().Where(i => i.UserService_UserId == userId).FirstOrDefaultAsync();
        }

        public Task<List<BiometricSettings>> GetBioItemsAsync()
        {
            return database.Table<BiometricSettings>().ToListAsync();
        }

        public Task<int> SaveItemAsync(UserSettings item)
        {
            // Id 0 means the row was never inserted. On insert, sqlite-net assigns the
            // AutoIncrement key and writes it back to the object, so saving the same object again
            // updates its row.
            return item.Id != 0 ? database.UpdateAsync(item) : database.InsertAsync(item);
        }

        public Task<int> SaveItemAsync(BiometricSettings item)
        {
            return item.Id != 0 ? database.UpdateAsync(item) : database.InsertAsync(item);
        }

        public async Task DeleteAllAsync()
        {
            // Only these two tables are emptied; UserCredentials rows in the same file stay.
            await database.DeleteAllAsync<BiometricSettings>().ConfigureAwait(false);
            await database.DeleteAllAsync<UserSettings>().ConfigureAwait(false);
        }
    }

    // The stored credentials that let a user log in again without typing the password.
    public class UserCredentialsContext
    {
        private readonly SQLiteAsyncConnection database;

        public UserCredentialsContext(string databasePath)
        {
            database = new SQLiteAsyncConnection(databasePath);
            database.CreateTableAsync<UserCredentials>().Wait();
        }

        public Task<UserCredentials> GetItemAsync(string username)
        {
            return database.Table<UserCredentials>().Where(i => i.Username == username).FirstOrDefaultAsync();
        }

        public Task<int> SaveItemAsync(UserCredentials item)
        {
            // Username is the primary key, so saving an existing username replaces its row rather
            // than adding a second one.
            return database.InsertOrReplaceAsync(item);
        }

        public Task<int> DeleteItemAsync(string username)
        {
            // Deletes by primary key and returns the number of rows deleted, which is 0 when no
            // row has that key.
            return database.DeleteAsync<UserCredentials>(username);
        }
    }
}

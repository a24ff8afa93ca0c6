/*
 * Groups small static helpers: money and card-number conversion, closing all modal pages, and
 * journal logging. The Journal methods build a title and message about the current user's training
 * and article actions and send them through AddJournalEntry. AddJournalEntry calls
 * ClientServiceClient.SendJournalEntry and logs the request and how long it took. These methods
 * read App.MemoryObjects.userDetails, which must be loaded first.
 */
using myc_RestClients.ClientService;
using Xamarin.Forms;
using System.Threading.Tasks;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using meldaTo.Models;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using Plugin.Permissions;
using Xamarin.Essentials;



namespace meldaTo.Classes
{


    public static class NumberConverting
    {

        /// <summary>
        /// Treats value as hundredths: 123456 becomes 1234.56, formatted with two decimals and
        /// group separators in the current culture, for example "1,234.56" under en-US.
        /// </summary>
        public static string MoneyString(long value)
        {
            return (value / 100.0).ToString("N2");
        }


        /// <summary>
        /// Takes bytes 2–3 and 14–15 of Guid.ToByteArray and reads them as a uint in machine byte
        /// order. For bytes 01 02 03 04, a little-endian device returns 0x04030201. The same GUID
        /// always yields the same value, but only 4 of its 16 bytes are used, so distinct GUIDs can
        /// map to the same number.
        /// </summary>
        public static uint GetCardUID(Guid guid)
        {
            byte[] guidBytes = guid.ToByteArray();
            byte[] cardUid = new byte[4];
            Array.Copy(guidBytes, 2, cardUid, 0, 2);
            Array.Copy(guidBytes, 14, cardUid, 2, 2);
            return BitConverter.ToUInt32(cardUid, 0);
        }

    }
    public static class UiHelper
    {
        /// <summary>
        /// The count is read once up front, so the loop pops exactly that many pages from the top.
        /// Pages pushed while the loop runs are not counted.
        /// </summary>
        public static async Task PopAllModals(bool animated = false)
        {

            var numModals = Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Count;
            for (int currModal = 0; currModal < numModals; currModal++)
            {
                await Xamarin.Forms.Application.Current.MainPage.Navigation.PopModalAsync(animated);
            }
        }
    }



    public static class Journal
    {

        /// <summary>
        /// Logs against the current user's id, which must parse as a GUID; no purse is attached to
        /// the entry.
        /// </summary>
        public static async Task StartTrainingMode(VendingMachine vendingMachine)
        {

            await AddJournalEntry(
                $"Training Start",
                $"{App.MemoryObjects.userDetails.FirstName} {App.MemoryObjects.userDetails.LastName} started Training for Machine: {vendingMachine.MachineNumber} ({vendingMachine.Building} - {vendingMachine.MachineName})",
                (int)EventTypeEnum.START_TRAINING,
                Guid.Parse(App.MemoryObjects.userDetails.Id));

        }

        /// <summary>
        /// The price is written into the message as the raw integer passed in.
        /// </summary>
        public static async Task TrainingSale(VendingMachine vendingMachine, int selection, int price)
        {
            await AddJournalEntry(
                $"Training Product Sale",
                $"{App.MemoryObjects.userDetails.FirstName} {App.MemoryObjects.userDetails.LastName} did a purchase! Selection: {selection} Price: {price} on Machine: {vendingMachine.MachineNumber} ({vendingMachine.Building} - {vendingMachine.MachineName})",
                (int)EventTypeEnum.PRODUCT_SELECT,
                Guid.Parse(App.MemoryObjects.userDetails.Id));
        }

        public static async Task EndTrainingMode(VendingMachine vendingMachine)
        {
            await AddJournalEntry(
                $"Training Finish",
                $"{App.MemoryObjects.userDetails.FirstName} {App.MemoryObjects.userDetails.LastName} finished Training for Machine: {vendingMachine.MachineNumber} ({vendingMachine.Building} - {vendingMachine.MachineName})",
                (int)EventTypeEnum.FINISH_TRAINING,
                Guid.Parse(App.MemoryObjects.userDetails.Id));
        }


        public static async Task AssignVendingArticle(VendingMachine vendingMachine, VendingArticle article, int selection)
        {
            await AddJournalEntry(
                $"Assign Article",
                $"{App.MemoryObjects.userDetails.FirstName} {App.MemoryObjects.userDetails.LastName} assigned {article.Plu}-{article.Name} to Selection: {selection} on Machine: {vendingMachine.MachineNumber} ({vendingMachine.Building} - {vendingMachine.MachineName})",
                (int)EventTypeEnum.ARTICLE_ASSIGN,
                Guid.Parse(App.MemoryObjects.userDetails.Id));
        }

        public static async Task OverwriteVendingArticleAssignment(VendingMachine vendingMachine, VendingArticle OldArticle, VendingArticle NewArticle, int selection)
        {
            await AddJournalEntry(
                $"Overwrite Assign Article",
                $"{App.MemoryObjects.userDetails.FirstName} {App.MemoryObjects.userDetails.LastName} has overwritten assignment! OldArticle: {OldArticle.Plu}-{OldArticle.Name} NewArticle: {NewArticle.Plu}-{NewArticle.Name} to Selection: {selection} on Machine: {vendingMachine.MachineNumber} ({vendingMachine.Building} - {vendingMachine.MachineName})",
                (int)EventTypeEnum.OVERWRITE_ASSIGNMENT,
                Guid.Parse(App.MemoryObjects.userDetails.Id));
        }

        public static async Task CreateVendingArticle(VendingArticle article)
        {
            await AddJournalEntry(
                $"Create Article",
                $"{App.MemoryObjects.userDetails.FirstName} {App.MemoryObjects.userDetails.LastName} created {article.Plu}-{article.Name}",
                (int)EventTypeEnum.ARTICLE_CREATE,
                Guid.Parse(App.MemoryObjects.userDetails.Id));
        }

        /// <summary>
        /// Logs the request as JSON, times the send and returns SendJournalEntry's result. That
        /// result is false on any failure rather than an exception, and the "sent" line is logged
        /// either way.
        /// </summary>
        public static async Task<bool> AddJournalEntry(string title, string message, int eventType = (int)EventTypeEnum.GENERIC_EVENT_TYPE, Guid? userUUID = null, Guid? purseUUID = null)
        {

            JournalRequestModel journalObj = new JournalRequestModel 
            { 
                Message = message,
                Title = title,
                EventType = eventType,
                UserUUID = userUUID,
                PurseUUID = purseUUID
            };

            var sw = System.Diagnostics.Stopwatch.StartNew();

            App.ConsoleLog($"[Journal] Send Journal Entry: {Newtonsoft.Json.JsonConvert.SerializeObject(journalObj)}");

            var response = await ClientServiceClient.SendJournalEntry(journalObj);

            sw.Stop();

            App.ConsoleLog($"[Journal] ({sw.ElapsedMilliseconds} ms) Journal Entry sent!");

            return response;

        }

        /// <summary>
        /// Members reach the service as plain ints in EventType, so renumbering one changes what
        /// the journal records.
        /// </summary>
        private enum EventTypeEnum
        {
            GENERIC_EVENT_TYPE = 0,
            START_TRAINING = 1,
            FINISH_TRAINING = 2,
            PRODUCT_SELECT = 3,
            ARTICLE_CREATE = 4,
            ARTICLE_ASSIGN = 5,
            OVERWRITE_ASSIGNMENT = 6,

        }
    }
}

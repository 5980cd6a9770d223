/*
 * Keeps two JSON files: a cached copy of the device tables fetched from the server, and a queue of
 * usage and payment records waiting to be uploaded. Each Add method stamps a record with a new Id,
 * its type, the device id and the time, then rewrites the whole queue file. SyncDatabaseAsync
 * later sends the queue and deletes only the records the server reports as accepted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelfUI.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SelfUI.Handlers
{
    /// <summary>
    /// Yerel veri: sunucudan alınan cihaz tabloları (device.json) ve sunucuya henüz gönderilmemiş
    /// kayıtlar (records.json), ikisi de %LOCALAPPDATA%\SelfUI altında.
    /// </summary>
    public static class LocalDBHandler
    {
        private static readonly string LocalAppPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI");
        private static readonly string DeviceJsonPath = Path.Combine(LocalAppPath, "device.json");
        private static readonly string RecordsJsonPath = Path.Combine(LocalAppPath, "records.json");
        /// <summary>
        /// Guards every read-modify-write of records.json, so two threads cannot each read the old
        /// list and overwrite the other's addition.
        /// </summary>
        private static readonly object RecordsLock = new object();

        #region Device

        public static bool IsDeviceJsonExists() => File.Exists(DeviceJsonPath);

        public static async Task SaveTablesDataAsJsonAsync(int deviceId)
        {
            string json = await ApiHandler.GetDeviceTablesAsync(deviceId).ConfigureAwait(false);
            JsonConvert.DeserializeObject<DeviceModel>(json); // bozuk veri eski dosyanın üzerine yazılmasın
            // This is reached only after the parse succeeded; the folder is created because the
            // first save may run before anything else has written there.
            Directory.CreateDirectory(LocalAppPath);
            File.WriteAllText(DeviceJsonPath, json);
        }

        public static int GetDeviceId() => GetDevice().Id;

        /// <summary>
        /// Reads and parses device.json on every call and throws if the file does not exist, so one
        /// SaveTablesDataAsJsonAsync must have succeeded first.
        /// </summary>
        public static DeviceModel GetDevice() => JsonConvert.DeserializeObject<DeviceModel>(File.ReadAllText(DeviceJsonPath));

        #endregion

        #region Records

        public static void AddBoot(int deviceId, string state) => AddRecord("BOOT", deviceId, new { State = state });

        // isSynced: yerel depodaki her kayıt henüz gönderilmemiştir, saklanmaz.
        public static void AddCash(int deviceId, MenuModel menu, int amount, bool isSynced, bool discounted)
            => AddRecord("CASH", deviceId, new { MenuName = menu.Name, MenuType = menu.Type.ToString(), Amount = amount, Discounted = discounted });

        public static void AddCreditCard(int deviceId, MenuModel menu, double amount, string cardNo, string terminalId, string batchNo, string authorizationCode, string date, string time,
            string referenceNo, string merchantId, string acquirerId, string paymentType, int cardType, string cardTypeText, bool isSynced, bool discounted)
            => AddRecord("CREDITCARD", deviceId, new
            {
                MenuName = menu.Name, MenuType = menu.Type.ToString(), Amount = amount, CardNo = cardNo, TerminalId = terminalId, BatchNo = batchNo, AuthorizationCode = authorizationCode,
                Date = date, Time = time, ReferenceNo = referenceNo, MerchantId = merchantId, AcquirerId = acquirerId, PaymentType = paymentType, CardType = cardType, CardTypeText = cardTypeText, Discounted = discounted
            });

        public static void AddBarcode(int deviceId, string menuName, string barcode, string source) => AddRecord("BARCODE", deviceId, new { MenuName = menuName, Barcode = barcode, Source = source });

        public static void AddMenuUsage(int deviceId, string menuName) => AddRecord("MENUUSAGE", deviceId, new { MenuName = menuName });

        public static void AddCountryUsage(int deviceId, string countryCode) => AddRecord("COUNTRYUSAGE", deviceId, new { CountryCode = countryCode });

        // Bekleyen kayıtları gönderir, sunucunun kabul ettiklerini siler; sunucuya ulaşılamazsa hepsi kalır.
        public static async Task SyncDatabaseAsync()
        {
            try
            {
                JArray pending;
                // A snapshot is taken under the lock, and the lock is released for the upload,
                // because C# does not allow await inside a lock block.
                lock (RecordsLock) pending = ReadRecords();
                if (pending.Count == 0) return;

                var accepted = await ApiHandler.SendRecordsAsync(pending).ConfigureAwait(false);
                lock (RecordsLock)
                {
                    // The file is read again rather than reusing the snapshot, so records added
                    // during the upload are kept. Example: A, B and C are pending, the server
                    // accepts A and C, and D is added meanwhile; the file ends as B, D.
                    var records = ReadRecords();
                    // ToList collects the matches first, because removing tokens from the array
                    // while enumerating it would fail.
                    foreach (var record in records.Where(r => accepted.Contains((Guid)r["Id"])).ToList())
                        record.Remove();
                    WriteRecords(records);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("SyncDatabaseAsync: " + ex.Message);
            }
        }

        /// <summary>
        /// The metadata is set after the data fields, so it overwrites any data property with the
        /// same name; CreatedAt is local time.
        /// </summary>
        private static void AddRecord(string type, int deviceId, object data)
        {
            var record = JObject.FromObject(data);
            record["Id"] = Guid.NewGuid();
            record["Type"] = type;
            record["DeviceId"] = deviceId;
            record["CreatedAt"] = DateTime.Now;
            lock (RecordsLock)
            {
                var records = ReadRecords();
                records.Add(record);
                WriteRecords(records);
            }
        }

        /// <summary>
        /// A missing file counts as an empty queue; a corrupt file makes JArray.Parse throw, which
        /// AddRecord passes to its caller and SyncDatabaseAsync logs.
        /// </summary>
        private static JArray ReadRecords() => File.Exists(RecordsJsonPath) ? JArray.Parse(File.ReadAllText(RecordsJsonPath)) : new JArray();

        private static void WriteRecords(JArray records)
        {
            Directory.CreateDirectory(LocalAppPath);
            File.WriteAllText(RecordsJsonPath, records.ToString(Formatting.None));
        }

        #endregion
    }
}

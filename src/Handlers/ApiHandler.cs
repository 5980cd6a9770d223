/*
 * Sends every server call through one shared HttpClient: relative paths are appended to
 * BaseAddress, bodies go out as JSON, and non-success status codes become HttpRequestException via
 * EnsureSuccessStatusCode. Some methods catch and log errors and return false, null or nothing,
 * while others let the exception reach the caller, so each caller must know which kind it uses.
 * Every await uses ConfigureAwait(false), so the code after it runs on a pool thread, not the UI
 * thread.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelfUI.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelfUI.Handlers
{
    /// <summary>
    /// Sunucu (API) ile konuşan tek yer: her metot bir uç nokta.
    /// </summary>
    public static class ApiHandler
    {
        /// <summary>
        /// One client serves all calls; the 60-second timeout bounds any request that has no
        /// shorter token of its own.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        // App.config "ApiBaseAddress"; testler kendi sunucularına yönlendirir.
        public static string BaseAddress { get; set; } = ConfigurationManager.AppSettings["ApiBaseAddress"] ?? "http://127.0.0.1:5080/api/";

        // Baskıya yazılan web adresi: API adresinin host kısmı.
        public static string DomainName => new Uri(BaseAddress).Host;

        public static async Task<bool> CheckInternetAsync()
        {
            try
            {
                // The five-second token ends the ping long before the client timeout; any failure,
                // timeout included, is logged and reported as no connection.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (var response = await Client.GetAsync(BaseAddress + "ping", cts.Token).ConfigureAwait(false))
                    return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                LogHandler.Log("CheckInternetAsync: " + ex.Message);
                return false;
            }
        }

        public static async Task<List<object>> GetDeviceListAsync()
        {
            try
            {
                // The JSON is parsed as DeviceModel and the items are returned as object; any HTTP
                // or JSON error yields null rather than an empty list.
                var devices = JsonConvert.DeserializeObject<List<DeviceModel>>(await GetStringAsync("devices").ConfigureAwait(false));
                return devices.Cast<object>().ToList();
            }
            catch (Exception ex)
            {
                LogHandler.Log("GetDeviceListAsync: " + ex.Message);
                return null;
            }
        }

        // Cihazın tüm tabloları (menüler, ödemeler, ülkeler, belgeler, diller, kamera, yazıcı, ışık) JSON olarak.
        public static Task<string> GetDeviceTablesAsync(int deviceId) => GetStringAsync($"devices/{deviceId}");

        /// <summary>
        /// Nothing is caught here: a non-success status or a network error surfaces as an exception
        /// from the returned task.
        /// </summary>
        public static Task UpdateAllAsync(string anydeskId, string version, int remainPaper, string terminalNo, int deviceId, int cpuTemperature, string cpuModel, bool hasError, string operatingSystem)
            => PostAsync($"devices/{deviceId}/status", new { AnydeskId = anydeskId, Version = version, RemainPaper = remainPaper, TerminalNo = terminalNo, DeviceId = deviceId, CpuTemperature = cpuTemperature, CpuModel = cpuModel, HasError = hasError, OperatingSystem = operatingSystem });

        // Bekleyen EXE/OS yeniden başlatma emirleri; sunucu okununca temizler.
        public static async Task<(bool exeRestart, bool osRestart)> CheckRestartCommandAsync(int deviceId)
        {
            // Both keys must be present with boolean values or the cast throws; errors here are
            // not caught and reach the caller.
            var flags = JObject.Parse(await GetStringAsync($"devices/{deviceId}/restart").ConfigureAwait(false));
            return ((bool)flags["ExeRestart"], (bool)flags["OsRestart"]);
        }

        public static async Task UseBarcodeAsync(int barcodeId, int deviceId)
        {
            try
            {
                // Failures are only logged, so the caller cannot tell whether the server recorded
                // the use.
                await PostAsync($"barcodes/{barcodeId}/use", new { BarcodeId = barcodeId, DeviceId = deviceId }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHandler.Log("UseBarcodeAsync: " + ex.Message);
            }
        }

        public static Task AddPrintedLogAsync(string deviceName, Guid imageId, string menuName, string fileName, string note, int deviceId)
            => PostAsync("printlogs", new { DeviceName = deviceName, ImageId = imageId, MenuName = menuName, FileName = fileName, Note = note, DeviceId = deviceId });

        /// <summary>
        /// Both images travel as Base64 strings inside the JSON body; a failure propagates to the
        /// caller.
        /// </summary>
        public static Task UploadDigitalPhotoAsync(string printedImageBase64, string capturedImageBase64, string fileName, string deviceName)
            => PostAsync("photos", new { PrintedImage = printedImageBase64, CapturedImage = capturedImageBase64, FileName = fileName, DeviceName = deviceName });

        // Yerel kayıtları gönderir; sunucunun kabul ettiği kayıtların Id'lerini döner.
        public static async Task<List<Guid>> SendRecordsAsync(JArray records)
        {
            // The records are sent as they are, with their Id, Type, DeviceId and CreatedAt; a
            // failed status throws before any Id list is parsed.
            using (var response = await Client.PostAsync(BaseAddress + "records", Json(records)).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<List<Guid>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        // Telefonun fotoğraf yüklemek için açtığı sayfa.
        public static string GetPhoneUploadUrl(int deviceId) => $"{BaseAddress}phone/{deviceId}";

        // Telefondan bu cihaz için gelen fotoğraf (sunucudan alınır); henüz yoksa null.
        public static async Task<byte[]> GetPhoneUploadAsync(int deviceId)
        {
            try
            {
                using (var response = await Client.GetAsync($"{BaseAddress}phone/{deviceId}/photo").ConfigureAwait(false))
                {
                    // Only 200 counts as a photo; any other status, such as 204 or 404, means
                    // nothing has arrived yet and yields null.
                    if (response.StatusCode != HttpStatusCode.OK) return null;
                    return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("GetPhoneUploadAsync: " + ex.Message);
                return null;
            }
        }

        private static async Task<string> GetStringAsync(string path)
        {
            using (var response = await Client.GetAsync(BaseAddress + path).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        private static async Task PostAsync(string path, object body)
        {
            // The response body is ignored; only the status code is checked.
            using (var response = await Client.PostAsync(BaseAddress + path, Json(body)).ConfigureAwait(false))
                response.EnsureSuccessStatusCode();
        }

        private static StringContent Json(object body) => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
    }
}

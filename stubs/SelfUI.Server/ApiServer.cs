// Stand-in for the maker's backend (the API behind SelfUI.Handlers.ApiHandler): serves the devices
// and their tables from data/devices.json, records everything the kiosk posts (in memory and as
// JSON lines under <data>/posted, uploads under <data>/uploads), keeps remote restart flags and
// takes photos posted from a phone for a device. GET version.json serves the updater's app-cast
// from <data>/version.json.
// Usage: SelfUI.Server.exe [prefix=http://127.0.0.1:5080/api/] [dataFolder=data beside the exe]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace SelfUI.Server
{
    public class ApiServer
    {
        private static readonly string[] RecordTypes = { "BOOT", "CASH", "CREDITCARD", "BARCODE", "MENUUSAGE", "COUNTRYUSAGE" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefixPath;
        private readonly string _dataFolder;
        private readonly JArray _devices;
        private readonly object _lock = new object();
        private readonly Dictionary<string, List<JObject>> _posted = new Dictionary<string, List<JObject>>();
        private readonly HashSet<string> _recordIds = new HashSet<string>();
        private readonly Dictionary<int, (bool exe, bool os)> _restart = new Dictionary<int, (bool, bool)>();
        private readonly Dictionary<int, byte[]> _phonePhotos = new Dictionary<int, byte[]>();

        public ApiServer(string prefix, string dataFolder)
        {
            _listener.Prefixes.Add(prefix);
            _prefixPath = new Uri(prefix.Replace("*", "localhost").Replace("+", "localhost")).AbsolutePath;
            _dataFolder = dataFolder;
            _devices = JArray.Parse(File.ReadAllText(Path.Combine(dataFolder, "devices.json")));
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/";
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var server = new ApiServer(prefix, data);
            server.Start();
            Console.WriteLine($"SelfUI.Server listening on {prefix} with data from {data}. Ctrl+C stops it.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop() => _listener.Close();

        /// <summary>What was posted under a kind (status, barcode-use, printlog, photo, phone-upload, restart, or a record type in lower case).</summary>
        public List<JObject> Posted(string kind)
        {
            lock (_lock) return _posted.TryGetValue(kind, out var list) ? list.ToList() : new List<JObject>();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath.Substring(_prefixPath.Length).Trim('/');
                string[] segments = path.Split('/');
                string route = request.HttpMethod + " " + string.Join("/", segments.Select(x => int.TryParse(x, out _) ? "{id}" : x));
                int id = segments.Length > 1 && int.TryParse(segments[1], out int n) ? n : 0;

                switch (route)
                {
                    case "GET ping":
                        WriteJson(response, new { Time = DateTime.Now });
                        break;
                    case "GET version.json":
                        WriteText(response, "application/json", File.ReadAllText(Path.Combine(_dataFolder, "version.json")));
                        break;
                    case "GET devices":
                        WriteJson(response, _devices.Select(d => new { Id = (int)d["Id"], DeviceName = (string)d["DeviceName"] }));
                        break;
                    case "GET devices/{id}":
                        WriteJson(response, Device(id));
                        break;
                    case "POST devices/{id}/status":
                        Device(id);
                        Record("status", ReadJson(request));
                        break;
                    case "POST devices/{id}/restart":
                        Device(id);
                        var flags = ReadJson(request);
                        lock (_lock) _restart[id] = ((bool?)flags["ExeRestart"] ?? false, (bool?)flags["OsRestart"] ?? false);
                        flags["DeviceId"] = id;
                        Record("restart", flags);
                        break;
                    case "GET devices/{id}/restart":
                        Device(id);
                        (bool exe, bool os) pending;
                        lock (_lock) { _restart.TryGetValue(id, out pending); _restart.Remove(id); }
                        WriteJson(response, new { ExeRestart = pending.exe, OsRestart = pending.os });
                        break;
                    case "POST barcodes/{id}/use":
                        var use = ReadJson(request);
                        Device((int)use["DeviceId"]);
                        use["BarcodeId"] = id;
                        Record("barcode-use", use);
                        break;
                    case "POST printlogs":
                        var log = ReadJson(request);
                        Device((int)log["DeviceId"]);
                        Record("printlog", log);
                        break;
                    case "POST photos":
                        SavePhotos(ReadJson(request));
                        break;
                    case "POST records":
                        WriteJson(response, AcceptRecords(JArray.Parse(ReadBody(request))));
                        break;
                    case "GET phone/{id}":
                        Device(id);
                        WriteText(response, "text/html", $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"></head><body>" +
                            $"<form method=\"post\" enctype=\"multipart/form-data\" action=\"{_prefixPath}phone/{id}\"><input type=\"file\" name=\"photo\" accept=\"image/*\"> <button type=\"submit\">Send</button></form></body></html>");
                        break;
                    case "POST phone/{id}":
                        Device(id);
                        SavePhonePhoto(id, request);
                        WriteText(response, "text/html", "<!DOCTYPE html><html><body>OK</body></html>");
                        break;
                    case "GET phone/{id}/photo":
                        byte[] photo;
                        lock (_lock) { _phonePhotos.TryGetValue(id, out photo); _phonePhotos.Remove(id); }
                        if (photo == null) response.StatusCode = 204;
                        else { response.ContentType = "image/jpeg"; response.OutputStream.Write(photo, 0, photo.Length); }
                        break;
                    default:
                        response.StatusCode = 404;
                        break;
                }
            }
            catch (KeyNotFoundException) { response.StatusCode = 404; }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidCastException || ex is ArgumentException) { response.StatusCode = 400; }
            catch (Exception ex) { Console.WriteLine(ex); response.StatusCode = 500; }
            try { response.Close(); } catch (Exception) { }
        }

        private JObject Device(int id) => (JObject)_devices.FirstOrDefault(d => (int)d["Id"] == id) ?? throw new KeyNotFoundException("device " + id);

        // A record is accepted when its type is known and its device exists; one sent again is accepted without being stored twice.
        private List<string> AcceptRecords(JArray records)
        {
            var accepted = new List<string>();
            foreach (JObject record in records)
            {
                string recordId = (string)record["Id"], type = (string)record["Type"];
                if (recordId == null || !RecordTypes.Contains(type) || !_devices.Any(d => (int)d["Id"] == (int?)record["DeviceId"])) continue;
                bool isNew;
                lock (_lock) isNew = _recordIds.Add(recordId);
                if (isNew) Record(type.ToLowerInvariant(), record);
                accepted.Add(recordId);
            }
            return accepted;
        }

        private void SavePhotos(JObject body)
        {
            string name = Path.GetFileName((string)body["FileName"]);
            if (string.IsNullOrEmpty(name) || !_devices.Any(d => (string)d["DeviceName"] == (string)body["DeviceName"])) throw new ArgumentException("file or device");
            byte[] printed = Convert.FromBase64String((string)body["PrintedImage"] ?? "");
            byte[] captured = Convert.FromBase64String((string)body["CapturedImage"] ?? "");
            string folder = Directory.CreateDirectory(Path.Combine(_dataFolder, "uploads")).FullName;
            File.WriteAllBytes(Path.Combine(folder, name + ".jpg"), printed);
            if (captured.Length > 0) File.WriteAllBytes(Path.Combine(folder, name + "_captured.jpg"), captured);
            Record("photo", new JObject { ["FileName"] = name, ["DeviceName"] = body["DeviceName"], ["PrintedBytes"] = printed.Length, ["CapturedBytes"] = captured.Length });
        }

        private void SavePhonePhoto(int deviceId, HttpListenerRequest request)
        {
            byte[] body;
            using (var ms = new MemoryStream()) { request.InputStream.CopyTo(ms); body = ms.ToArray(); }
            string boundary = request.ContentType?.Split(new[] { "boundary=" }, StringSplitOptions.None).ElementAtOrDefault(1)?.Trim('"');
            byte[] photo = boundary == null ? null : FilePart(body, Encoding.ASCII.GetBytes("--" + boundary));
            if (photo == null || photo.Length == 0) throw new ArgumentException("no photo");
            string folder = Directory.CreateDirectory(Path.Combine(_dataFolder, "uploads")).FullName;
            string name = $"phone-{deviceId}-{DateTime.Now:yyyyMMddHHmmss}.jpg";
            File.WriteAllBytes(Path.Combine(folder, name), photo);
            lock (_lock) _phonePhotos[deviceId] = photo;
            Record("phone-upload", new JObject { ["DeviceId"] = deviceId, ["FileName"] = name, ["Bytes"] = photo.Length });
        }

        // The content of the first multipart part that carries a file name.
        private static byte[] FilePart(byte[] body, byte[] boundary)
        {
            int start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                int next = headerEnd < 0 ? -1 : IndexOf(body, boundary, headerEnd);
                if (next < 0) return null;
                if (Encoding.UTF8.GetString(body, start, headerEnd - start).Contains("filename="))
                    return body.Skip(headerEnd + 4).Take(next - 2 - (headerEnd + 4)).ToArray();
                start = next;
            }
            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        private void Record(string kind, JObject item)
        {
            item["ReceivedAt"] = DateTime.Now;
            lock (_lock)
            {
                if (!_posted.TryGetValue(kind, out var list)) _posted[kind] = list = new List<JObject>();
                list.Add(item);
                Directory.CreateDirectory(Path.Combine(_dataFolder, "posted"));
                File.AppendAllText(Path.Combine(_dataFolder, "posted", kind + ".jsonl"), item.ToString(Formatting.None) + "\n");
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) return reader.ReadToEnd();
        }

        private static JObject ReadJson(HttpListenerRequest request) => JObject.Parse(ReadBody(request));

        private static void WriteJson(HttpListenerResponse response, object body) => WriteText(response, "application/json", JsonConvert.SerializeObject(body));

        private static void WriteText(HttpListenerResponse response, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = contentType + "; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}

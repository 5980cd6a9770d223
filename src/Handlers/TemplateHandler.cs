/*
 * Fills a device model's menus, payments, flags, documents, languages and poses with image paths
 * into the bundled Resources folder next to the executable, then fetches colour pallets and theme,
 * sticker and layer images from an FTP server into a local AppData cache. InitializeDeviceAsync is
 * the only entry point: it runs the synchronous path-filling steps in order, then runs the pallet
 * download and the media folder sync concurrently. The group name from GetGroupName picks both the
 * local folders and the server folders. Folder syncs share a static semaphore, and the sync
 * deletes cached files the server no longer lists.
 */
using Newtonsoft.Json;
using SelfUI.Enums;
using SelfUI.Models;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace SelfUI.Handlers
{
    /// <summary>
    /// Stateless apart from the shared semaphore; every method writes its results straight into the
    /// passed DeviceModel, its menus or the MainViewModel singleton.
    /// </summary>
    public static class TemplateHandler
    {
        #region Private Member(s)

        /// <summary>
        /// Bundled, read-only images are resolved under the executable's folder, while everything
        /// downloaded lives under LocalAppPath instead.
        /// </summary>
        private static readonly string ExeBasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        // Yerel veri klasörü (Local AppData)
        private static readonly string LocalAppPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI");

        // FTP Credentials
        private const string FtpUsername = "FTP_USERNAME";
        private const string FtpPassword = "FTP_PASSWORD";
        /// <summary>
        /// URLs are built by plain concatenation with no separator inserted, so this setting has to
        /// carry its own trailing slash, e.g. base + "Ralvefen/colors.txt".
        /// </summary>
        private static readonly string FtpBaseAddress = System.Configuration.ConfigurationManager.AppSettings["FtpBaseAddress"];
        #endregion

        #region Initialize Device Templates Method(s)

        /// <summary>
        /// Steps 42 to 57 only assign paths and names, and they run before the network work.
        /// Pallets and media folders then run side by side and write different menu properties
        /// (Pallets versus Themes and Stickers), and the returned task completes only when both
        /// have finished.
        /// </summary>
        [LogAspect]
        public static async Task InitializeDeviceAsync(DeviceModel deviceModel)
        {
            // Raised before any FTP request is created so the parallel folder listings and file
            // downloads are not held to the default per-host connection count.
            ServicePointManager.DefaultConnectionLimit = 50;
            string localResourcesPath = Path.Combine(LocalAppPath, "Resources");
            if (!Directory.Exists(localResourcesPath)) Directory.CreateDirectory(localResourcesPath);

            InitializeLogoTemplates(deviceModel);
            InitializeMenuTemplates(deviceModel);
            InitializePoses(deviceModel);

            // Only Menus get payment templates; OtherMenus are used just for menu images.
            foreach (var menu in deviceModel.Menus)
                InitializePaymentTemplates(menu.Payments); // Payment template'ler local güvenli


            // Only the first PASSPHOTO menu, if any, supplies countries and documents; without
            // one, flags and document icons stay unset.
            var passPhoto = deviceModel.Menus.FirstOrDefault(f => f.Type == MENU_TYPES.PASSPHOTO);
            if (passPhoto != null)
            {
                InitializeCountryTemplates(passPhoto.Countries);
                InitializeDocumentTemplates(passPhoto.Documents);
            }

            InitializeLanguageTemplates(deviceModel.Languages);

            var profileMediaTasks = new List<Task>
            {
                InitializePalletsAsync(deviceModel),
                InitializeMediaFoldersAsync(deviceModel)
            };
            await Task.WhenAll(profileMediaTasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Any group other than RALVEFEN maps to "Velvalin", so a new group value silently shares
        /// Velvalin's images and server folder.
        /// </summary>
        [LogAspect]
        private static string GetGroupName(DeviceModel deviceModel)
        {
            // Any group other than RALVEFEN falls back to "Velvalin". This name picks both the
            // local image folders and the server folder.
            if (deviceModel.Group == GROUP_TYPES.RALVEFEN) return "Ralvefen";
            return "Velvalin";
        }

        /// <summary>
        /// Covers both Menus and OtherMenus. A type missing from the switch leaves folderName
        /// empty, and its ImagePath and ProductPath keep whatever they held. Example: SELFICUTE in
        /// the RALVEFEN group gives Menu/Ralvefen/selficute.jpg and Menu/Product/selficute.png.
        /// </summary>
        [LogAspect]
        private static void InitializeMenuTemplates(DeviceModel deviceModel)
        {
            string groupName = GetGroupName(deviceModel);
            foreach (var menu in deviceModel.Menus.Concat(deviceModel.OtherMenus))
            {
                string folderName = string.Empty;
                switch (menu.Type)
                {
                    case MENU_TYPES.FILMARK: folderName = "filmark"; break;
                    case MENU_TYPES.PASSPHOTO: folderName = "passphoto"; break;
                    case MENU_TYPES.SELFIBOOM: folderName = "selfiboom"; break;
                    case MENU_TYPES.SELFILOOP: folderName = "selfiloop"; break;
                    case MENU_TYPES.SELFIWAVE: folderName = "selfiwave"; break;
                    case MENU_TYPES.SELFIPRIME: folderName = "selfiprime"; break;
                    case MENU_TYPES.SELFIMIX: folderName = "selfimix"; break;
                    case MENU_TYPES.SELFICUTE: folderName = "selficute"; break;
                    case MENU_TYPES.SELFIROLL: folderName = "selfiroll"; break;
                    case MENU_TYPES.SELFI4CUT: folderName = "selfi4cut"; break;
                    case MENU_TYPES.SELFICARD: folderName = "selficard"; break;
                    case MENU_TYPES.SELFIRETRO: folderName = "selfiretro"; break;
                    case MENU_TYPES.VINTAGE: folderName = "vintage"; break;
                    case MENU_TYPES.SELFILOVE: folderName = "selfilove"; break;
                    case MENU_TYPES.CARIBOU_STYLE: folderName = "caribou_style"; break;
                    case MENU_TYPES.SELFIDREAM: folderName = "selfidream"; break;
                }

                if (!string.IsNullOrEmpty(folderName))
                {
                    // The menu tile image varies by group, while the product image below is one
                    // shared file per menu type.
                    menu.ImagePath = Path.Combine(ExeBasePath, "Resources", "Images", "Menu", groupName, $"{folderName}.jpg");
                    menu.ProductPath = Path.Combine(ExeBasePath, "Resources", "Images", "Menu", "Product", $"{folderName}.png");
                }
            }
        }

        /// <summary>
        /// Writes three logo paths on the MainViewModel singleton, so whatever reads those
        /// properties sees the logos of the last device initialised.
        /// </summary>
        [LogAspect]
        private static void InitializeLogoTemplates(DeviceModel deviceModel)
        {
            string generalPath = Path.Combine(ExeBasePath, "Resources", "Images", "General");
            string groupName = GetGroupName(deviceModel); // Ralvefen veya Velvalin

            MainViewModel.Instance.Logo = Path.Combine(generalPath, "logo_temp.png");

            switch (deviceModel.Group)
            {
                case GROUP_TYPES.RALVEFEN:
                    MainViewModel.Instance.SubGroupLogo = Path.Combine(generalPath, "logo_ralvefen.png");
                    MainViewModel.Instance.PrintPaperLogo = Path.Combine(generalPath, "logo_ralvefen.png");
                    break;
                default:
                    // Only RALVEFEN gets its own print-paper logo; every other group prints the
                    // generic logo.
                    MainViewModel.Instance.SubGroupLogo = Path.Combine(generalPath, "logo_velvalin.png");
                    MainViewModel.Instance.PrintPaperLogo = Path.Combine(generalPath, "logo_temp.png");
                    break;
            }
        }

        /// <summary>
        /// CASH and POS each get their own colour, icon and label. BARCODE, FLASK and IRAQ all
        /// share the barcode look. Any other type is left untouched.
        /// </summary>
        [LogAspect]
        private static void InitializePaymentTemplates(List<PaymentModel> paymentModels)
        {
            foreach (var paymentModel in paymentModels)
            {
                switch (paymentModel.Type)
                {
                    case PAYMENT_TYPES.CASH:
                        paymentModel.Color = "#FFD4CB";
                        paymentModel.ImagePath = Path.Combine(ExeBasePath, "Resources", "Images", "Payment", "cash.png");
                        // Translate runs now, so the label is fixed in whatever language is active
                        // when the device is initialised.
                        paymentModel.Name = LanguageViewModel.Instance.Translate("Cash");
                        break;

                    case PAYMENT_TYPES.POS:
                        paymentModel.Color = "#B2B5DB";
                        paymentModel.ImagePath = Path.Combine(ExeBasePath, "Resources", "Images", "Payment", "pos.png");
                        paymentModel.Name = LanguageViewModel.Instance.Translate("Pos");
                        break;

                    case PAYMENT_TYPES.BARCODE:
                    case PAYMENT_TYPES.FLASK:
                    case PAYMENT_TYPES.IRAQ:
                        paymentModel.Color = "#FFC3E8";
                        paymentModel.ImagePath = Path.Combine(ExeBasePath, "Resources", "Images", "Payment", "barcode.png");
                        paymentModel.Name = LanguageViewModel.Instance.Translate("Barcode");
                        break;
                }
            }
        }

        /// <summary>
        /// The code is lowercased with the invariant culture so the file name does not depend on
        /// the machine's culture; for example "IT" always becomes "it.png" even under a Turkish
        /// culture, where "I" would otherwise lower to a dotless i.
        /// </summary>
        [LogAspect]
        private static void InitializeCountryTemplates(List<CountryModel> countryModels)
        {
            foreach (var countryModel in countryModels)
                countryModel.ImagePath = Path.Combine(ExeBasePath, "Resources", "Images", "Flag", $"{countryModel.CountryCode.ToLower(System.Globalization.CultureInfo.InvariantCulture)}.png");
        }

        /// <summary>
        /// Matches exact, case-sensitive Turkish display names; two pairs of document kinds share
        /// one icon, and an unlisted name keeps its existing ImagePath.
        /// </summary>
        [LogAspect]
        private static void InitializeDocumentTemplates(List<DocumentModel> documentModels)
        {
            foreach (var documentModel in documentModels)
            {
                switch (documentModel.Document)
                {
                    case "Vize":
                    case "Göç İşlemleri": documentModel.ImagePath = Path.Combine(ExeBasePath, "Resources", "Images", "General", "visa.png"); break;
                    case "Pasaport": documentModel.ImagePath = Path.Combine(ExeBasePath, "Resources", "Images", "General", "passport.png"); break;
                    case "Sürücü Belgesi": documentModel.ImagePath = Path.Combine(ExeBasePath, "Resources", "Images", "General", "driverlicence.png"); break;
                    case "Kimlik":
                    case "Vesikalık": documentModel.ImagePath = Path.Combine(ExeBasePath, "Resources", "Images", "General", "id.png"); break;
                }
            }
        }

        [LogAspect]
        private static void InitializeLanguageTemplates(List<LanguageModel> languageModels)
        {
            // Same invariant lowercasing as the country flags, so language codes and country codes
            // resolve into the same Flag folder.
            foreach (var languageModel in languageModels)
                languageModel.ImagePath = Path.Combine(ExeBasePath, "Resources", "Images", "Flag", $"{languageModel.LanguageCode.ToLower(System.Globalization.CultureInfo.InvariantCulture)}.png");
        }

        /// <summary>
        /// Appends 1.png to 25.png for each side of the normal poses and 1.png to 4.png for each
        /// side of the love poses, without checking that the files exist.
        /// </summary>
        [LogAspect]
        private static void InitializePoses(DeviceModel deviceModel)
        {
            for (int i = 1; i <= 25; i++)
                deviceModel.LeftPoses.Add(Path.Combine(ExeBasePath, "Resources", "Images", "Pose_Left", $"{i}.png"));

            for (int i = 1; i <= 25; i++)
                deviceModel.RightPoses.Add(Path.Combine(ExeBasePath, "Resources", "Images", "Pose_Right", $"{i}.png"));

            for (int i = 1; i <= 4; i++)
                deviceModel.LoveLeftPoses.Add(Path.Combine(ExeBasePath, "Resources", "Images", "Love_Pose_Left", $"{i}.png"));

            for (int i = 1; i <= 4; i++)
                deviceModel.LoveRightPoses.Add(Path.Combine(ExeBasePath, "Resources", "Images", "Love_Pose_Right", $"{i}.png"));
        }

        /// <summary>
        /// Reads "index,background,foreground" lines from the server when online, caching the text,
        /// or from that cache when offline. It then gives every menu its own copy of the first 20
        /// pallets by index. Any exception is logged, and the menus' Pallets are left as they were.
        /// </summary>
        [LogAspect]
        private static async Task InitializePalletsAsync(DeviceModel deviceModel)
        {
            string groupName = GetGroupName(deviceModel);
            string ftpUrl = $"{FtpBaseAddress}{groupName}/colors.txt";
            string localFilePath = Path.Combine(LocalAppPath, "Resources", "colors.txt");

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));
                string colorContent = string.Empty;

                // When online the server copy always replaces the cache; the cached file is read
                // only when the connectivity check fails.
                bool hasInternet = await ApiHandler.CheckInternetAsync().ConfigureAwait(false);
                if (hasInternet)
                {
                    FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpUrl);
                    request.Method = WebRequestMethods.Ftp.DownloadFile;
                    request.Credentials = new NetworkCredential(FtpUsername, FtpPassword);
                    request.KeepAlive = false;

                    using (FtpWebResponse response = (FtpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        colorContent = await reader.ReadToEndAsync().ConfigureAwait(false);
                        using (StreamWriter writer = new StreamWriter(localFilePath, false, System.Text.Encoding.UTF8))
                            await writer.WriteAsync(colorContent).ConfigureAwait(false);
                    }
                }
                else
                {
                    // Offline with no cache yet, an empty file is written, so the read below
                    // returns "" and every menu ends up with an empty pallet list.
                    if (!File.Exists(localFilePath))
                    {
                        using (StreamWriter fallbackWriter = new StreamWriter(localFilePath, false, System.Text.Encoding.UTF8))
                            await fallbackWriter.WriteAsync(string.Empty).ConfigureAwait(false);
                    }

                    using (StreamReader fileReader = new StreamReader(localFilePath, System.Text.Encoding.UTF8))
                    {
                        colorContent = await fileReader.ReadToEndAsync().ConfigureAwait(false);
                    }
                }

                List<PalleteModel> availablePallets = new List<PalleteModel>();
                // Splitting on both '\r' and '\n' and dropping empty entries handles both Windows
                // and Unix line endings.
                string[] lines = colorContent.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    var parts = line.Split(',');
                    // At least three comma-separated fields and a numeric first field are
                    // required; extra fields are ignored. Example: " 3, #FFF ,#000,x" gives Index
                    // 3, Background "#FFF", Foreground "#000", while a header line such as
                    // "id,bg,fg" fails TryParse and is skipped.
                    if (parts.Length > 2 && int.TryParse(parts[0].Trim(), out int index))
                        availablePallets.Add(new PalleteModel { Index = index, Background = parts[1].Trim(), Foreground = parts[2].Trim(), IsSelected = false });
                }

                // Global (Tüm menüler ortak) renkler için index ve ardından objeyi kopyalıyoruz
                availablePallets = availablePallets.OrderBy(p => p.Index).ToList();

                foreach (var menu in deviceModel.Menus)
                {
                    // Fresh objects per menu keep IsSelected independent, so selecting a pallet in
                    // one menu does not mark it selected in another.
                    menu.Pallets = availablePallets.Take(20)
                                                   .Select(p => new PalleteModel { Index = p.Index, Background = p.Background, Foreground = p.Foreground, IsSelected = false }).ToList();
                }
            }
            catch (Exception ex) { LogHandler.Log($"InitializePalletsAsync ERROR: {ex.Message}", false); }
        }

        /// <summary>
        /// Offline it returns at once, leaving Themes and Stickers untouched. Online it first syncs
        /// each distinct local base folder from the server, waits for all syncs, and only then
        /// builds the theme and sticker lists from what is on disk.
        /// </summary>
        [LogAspect]
        private static async Task InitializeMediaFoldersAsync(DeviceModel deviceModel)
        {
            bool hasInternet = await ApiHandler.CheckInternetAsync().ConfigureAwait(false);
            if (!hasInternet) return;

            string groupName = GetGroupName(deviceModel);
            string globalFtpUrl = $"{FtpBaseAddress}{groupName}/";
            string globalLocalBase = Path.Combine(LocalAppPath, "Resources", "Images", groupName);

            var syncTasks = new List<Task>();
            var processedPaths = new HashSet<string>();

            foreach (var menu in deviceModel.Menus)
            {
                string menuFtpBase = globalFtpUrl;
                string menuLocalBase = globalLocalBase;

                // FILMARK and SELFILOVE have their own server and local folders; every other menu
                // type shares the group folder.
                if (menu.Type == MENU_TYPES.FILMARK)
                {
                    menuFtpBase = $"{FtpBaseAddress}Filmark/";
                    menuLocalBase = Path.Combine(LocalAppPath, "Resources", "Images", "Filmark");
                }
                else if (menu.Type == MENU_TYPES.SELFILOVE)
                {
                    menuFtpBase = $"{FtpBaseAddress}Selfilove/";
                    menuLocalBase = Path.Combine(LocalAppPath, "Resources", "Images", "Selfilove");
                }

                // Dedupes by local folder, so each folder is synced once. Example: three ordinary
                // menus plus one FILMARK menu give two bases and eight sync tasks.
                if (!processedPaths.Contains(menuLocalBase))
                {
                    processedPaths.Add(menuLocalBase);
                    syncTasks.Add(SyncFolderOnlyAsync($"{menuFtpBase}Previews/", Path.Combine(menuLocalBase, "Previews")));
                    syncTasks.Add(SyncFolderOnlyAsync($"{menuFtpBase}Prints/", Path.Combine(menuLocalBase, "Prints")));
                    syncTasks.Add(SyncFolderOnlyAsync($"{menuFtpBase}Layers/", Path.Combine(menuLocalBase, "Layers")));
                    syncTasks.Add(SyncFolderOnlyAsync($"{menuFtpBase}Stickers/", Path.Combine(menuLocalBase, "Stickers")));
                }
            }

            // TÜM DOWNLOADLARIN BİTMESİNİ BEKLE
            await Task.WhenAll(syncTasks).ConfigureAwait(false);

            // The base chosen here has to match the one chosen in the first loop, or menus would
            // read folders that were never synced.
            foreach (var menu in deviceModel.Menus)
            {
                string menuLocalBase = globalLocalBase;

                if (menu.Type == MENU_TYPES.FILMARK)
                {
                    menuLocalBase = Path.Combine(LocalAppPath, "Resources", "Images", "Filmark");
                }
                else if (menu.Type == MENU_TYPES.SELFILOVE)
                {
                    menuLocalBase = Path.Combine(LocalAppPath, "Resources", "Images", "Selfilove");
                }

                string localPreviews = Path.Combine(menuLocalBase, "Previews");
                string localPrints = Path.Combine(menuLocalBase, "Prints");
                string localLayers = Path.Combine(menuLocalBase, "Layers");
                string localStickers = Path.Combine(menuLocalBase, "Stickers");

                // Empty lists come back for folders that do not exist, for example when a server
                // listing failed and the folder was never created.
                var previewFiles = GetLocalImageFiles(localPreviews);
                var printFiles = GetLocalImageFiles(localPrints);
                var layerFiles = GetLocalImageFiles(localLayers);
                var stickerFiles = GetLocalImageFiles(localStickers);

                List<ThemeModel> allThemes = new List<ThemeModel>();
                foreach (var previewFileName in previewFiles)
                {
                    string fileNameNoExt = Path.GetFileNameWithoutExtension(previewFileName);
                    // A print or layer belongs to a preview when the names without extension match
                    // case-insensitively, so "beach.jpg" pairs with "BEACH.png". With no match the
                    // path is null.
                    string matchingPrint = printFiles.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(fileNameNoExt, StringComparison.OrdinalIgnoreCase));
                    string matchingLayer = layerFiles.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(fileNameNoExt, StringComparison.OrdinalIgnoreCase));

                    allThemes.Add(new ThemeModel
                    {
                        Index = 0,
                        Preview = Path.Combine(localPreviews, previewFileName),
                        Print = matchingPrint != null ? Path.Combine(localPrints, matchingPrint) : null,
                        Layer = matchingLayer != null ? Path.Combine(localLayers, matchingLayer) : null,
                        IsSelected = false
                    });
                }

                var allStickers = stickerFiles.Select(s => new StickerModel { Index = 0, Sticker = Path.Combine(localStickers, s), IsSelected = false }).ToList();
                // Themes and stickers are capped at 20 each, in the order Directory.GetFiles
                // returns them, and every item has Index 0.
                var first20Themes = allThemes.Take(20).ToList();
                var first20Stickers = allStickers.Take(20).ToList();

                // Copies are made for each menu, so menus that share a folder still hold separate
                // objects and separate IsSelected flags.
                menu.Themes = first20Themes.Select(t => new ThemeModel { Index = t.Index, Preview = t.Preview, Print = t.Print, Layer = t.Layer, IsSelected = false }).ToList();
                menu.Stickers = first20Stickers.Select(s => new StickerModel { Index = s.Index, Sticker = s.Sticker, IsSelected = false }).ToList();
            }
        }

        /// <summary>
        /// Rejects listing entries that contain any character invalid in a file name, such as '/'
        /// in "../x.png", and the "." and ".." entries. This way a server name can only resolve to
        /// a file directly inside the target folder.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name != "." && name != "..";
        }

        /// <summary>
        /// Returns bare file names, not full paths, limited to .png and .jpg in any letter case;
        /// callers combine them with the folder again.
        /// </summary>
        private static List<string> GetLocalImageFiles(string folderPath)
        {
            if (!Directory.Exists(folderPath)) return new List<string>();
            return Directory.GetFiles(folderPath).Select(Path.GetFileName).Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Makes a local folder mirror the image files of one server folder: it downloads the names
        /// it lacks, then deletes cached names the server no longer lists. The semaphore caps
        /// concurrent folder syncs at four, but the downloads inside one sync run in parallel
        /// without that cap.
        /// </summary>
        [LogAspect]
        private static async Task SyncFolderOnlyAsync(string ftpUrl, string localFolder)
        {
            await _ftpSemaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                // The folder is created before the listing, so it exists even when the listing
                // fails and the method returns early.
                if (!Directory.Exists(localFolder)) Directory.CreateDirectory(localFolder);
                var ftpFiles = new List<string>();

                // Klasör boşsa FtpWebRequest GetResponseAsync içinde WebException fırlatıyor. 
                // Bunu catch edip boş liste değil, bu klasörü atlar hale getiriyoruz ki yerel dosyalar silinmesin.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpUrl);
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                request.Credentials = new NetworkCredential(FtpUsername, FtpPassword);
                request.KeepAlive = false;

                try
                {
                    using (FtpWebResponse response = (FtpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string files = await reader.ReadToEndAsync().ConfigureAwait(false);
                        // Keeps only .png and .jpg entries with plain names. Example: a listing
                        // "a.png", "notes.txt", "../x.png" leaves just "a.png".
                        ftpFiles = files.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)).Where(IsPlainFileName).ToList();
                    }
                }
                catch (WebException wex)
                {
                    LogHandler.Log($"FTP Folder Not Found or Empty (Skipping): {ftpUrl}. Msg: {wex.Message}", false);
                    return; // Bu klasördeki işlemi iptal et, yereldeki dosyalara dokunma
                }

                var localFiles = GetLocalImageFiles(localFolder);
                var downloadTasks = new List<Task>();

                // Download missing files
                foreach (var file in ftpFiles)
                {
                    // Contains is an ordinal, case-sensitive comparison, so names must match the
                    // server's listing exactly. Example: server a.png, b.png and local b.png,
                    // c.jpg download a.png here and delete c.jpg below.
                    if (!localFiles.Contains(file))
                        downloadTasks.Add(DownloadFileAsync($"{ftpUrl}{file}", Path.Combine(localFolder, file)));
                }

                // Deletion waits until every download has finished. A failed download is removed
                // by DownloadFileAsync, so it counts as missing and is fetched again at the next
                // sync.
                await Task.WhenAll(downloadTasks).ConfigureAwait(false);

                // Safe Deletion Procedure: Sadece FTP'den çekilen liste onaylandıktan sonra FTP de olmayanları sil
                foreach (var localFile in localFiles)
                {
                    if (!ftpFiles.Contains(localFile))
                        File.Delete(Path.Combine(localFolder, localFile));
                }
            }
            catch (Exception ex) { LogHandler.Log($"SyncFolderOnlyAsync ERROR: {ex.Message}", false); }
            finally
            {
                // Released in finally so that the early return after a failed listing, and any
                // exception, still free the slot for queued syncs.
                _ftpSemaphore.Release();
            }
        }

        /// <summary>
        /// Errors are logged and not rethrown, so one failed file never faults the Task.WhenAll of
        /// its folder sync.
        /// </summary>
        [LogAspect]
        private static async Task DownloadFileAsync(string ftpFilePath, string localFilePath)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpFilePath);
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential(FtpUsername, FtpPassword);
            // Binary mode keeps image bytes unchanged; an ASCII-mode transfer could rewrite
            // line-ending bytes inside the file.
            request.UseBinary = true;
            request.KeepAlive = false;

            try
            {
                // FileMode.Create truncates any existing file of that name, so a retry always
                // starts from an empty file.
                using (FtpWebResponse response = (FtpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                using (Stream ftpStream = response.GetResponseStream())
                using (FileStream localStream = new FileStream(localFilePath, FileMode.Create))
                {
                    await ftpStream.CopyToAsync(localStream).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"DownloadFileAsync Failed for {ftpFilePath}. Error: {ex.Message}", false);
                // A partly written file would pass for a downloaded one at the next sync.
                File.Delete(localFilePath);
            }
        }

        // Kilit (Semaphore): Aynı anda en fazla 4 klasör senkronizasyonu çalışır, gerisi sıraya alınır.
        private static readonly System.Threading.SemaphoreSlim _ftpSemaphore = new System.Threading.SemaphoreSlim(4, 4);
        #endregion
    }
}

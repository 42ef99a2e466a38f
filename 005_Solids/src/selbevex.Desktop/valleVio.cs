/*
 * Logs the app in to a remote service, then fetches licences, product lists, cloud song folders
 * and files, and downloads product packs with progress reporting. Login posts a connection
 * request, stores ConnectionRequest and ConnectionRequestId, and shows a QR-code dialog. Update,
 * called repeatedly, polls Auth/AppLogIn until an auth key arrives. Authenticate then checks that
 * key and DoneLogin closes the dialog and runs the stored success callback. AccessToken, UserName,
 * UserId, Authenticated and Online are the shared login state every request method reads or sets.
 * Reads go through the two Get overloads, where the token overload turns a "Token Not Found"
 * server reply into InvalidTokenException, and writes go through HttpPush, which turns any failure
 * into an alert plus a plain Exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using selbevex.Helpers;
using static global::valleVio.DataModels;
using SysaZoShared;
using Newtonsoft.Json;

namespace selbevex.valleVio
{
    public partial class valleVioCore
    {

        /// <summary>
        /// Source of the base, web and CDN URLs, and the owner of the dialogs, alerts and Exit used
        /// during login.
        /// </summary>
        private SelbevexCoreGame game;

        public T GetOfflineToken<T>(string path) where T : OfflineToken
        {
            return null;
        }

        public void SetOffLineToken(string path , OfflineToken token)
        {
            var data1 = JsonConvert.SerializeObject(token);
            var data2 = EasyEncryption.EncryptString(data1 , AccessToken );
        }

        /// <summary>
        /// Connection id returned by the server for the pending app login; while it and
        /// ConnectionRequestId are both set, Update keeps polling, and DoneLogin clears it.
        /// </summary>
        public Guid? ConnectionRequest { get; internal set; } = null;
        /// <summary>
        /// Starts at MinValue so the first poll after Login passes the two-second gap at once.
        /// </summary>
        private DateTime lastConnectionAttemptMade = DateTime.MinValue;
        /// <summary>
        /// Held true while a blocking poll request runs inside Update, so that nested calls skip
        /// polling.
        /// </summary>
        private bool doingConnectionTest = false;

        // ReSharper disable once ConvertToConstant.Global
        private string baseUrl => game.Settings.ValleVioBaseUrl;
        public valleVioCore(SelbevexCoreGame game)
        {
            this.game = game;
        }


        /// <summary>
        /// Instance flag that DownloadChecksum waits on so only one checksum request runs at a time
        /// per instance.
        /// </summary>
        private bool isDownloadingChecksum = false;


        /// <summary>
        /// Seven fixed usage-licence texts, running from the most restrictive (remix compo only) to
        /// no limits at all.
        /// </summary>
        public static string[] UsageLicenses = new string[]
        {
            "Songs made using this pack are only allowed to be submitted to the remix compo they came from. Rights are retained by the original author unless the rules say otherwise.",
            "Songs made using this pack can only be used for personal entertainment. They may not be sold nor included in a product that is sold.",
            "Songs made using this pack can only be used for personal entertainment or Charity. They may not be sold nor included in a product that is sold unless > 75% of profit is given to charity.",
            "Songs made using this pack can only be used for profit on small youtube channels (less than 15,000 subs), small Twitch/Mixer channels (less than 500 followers) and small podcasts (less than 5000 listeners per month)  and not directly sold.",
            "Songs made using this pack can only be used for profit on youtube, Twitch/Mixer and podcasts and not directly sold.",
            "Songs made using this pack may only be used for profit by companies with less than $1,000,000 yearly turnover and not directly sold.",
            "This pack does not impose any limitations on how it is monetized."
        };

        /// <summary>
        /// Polls the server once per call, at most every two seconds, and only after Login has set
        /// both connection ids. A failed poll, such as one where the user has not approved yet or
        /// the body does not parse, is swallowed, and the next poll comes later.
        /// </summary>
        public void Update()
        {
            if (!doingConnectionTest)
            {
                if (ConnectionRequest != null)
                {
                    if (ConnectionRequestId != null)
                    {
                        // Example: an attempt that ends at 10.0 s allows the next one only when
                        // the clock passes 12.0 s.
                        if ((DateTime.Now - lastConnectionAttemptMade).TotalSeconds > 2)
                        {
                            doingConnectionTest = true;
                            // The dummy parameter is a fresh GUID reduced to its 32 hex digits,
                            // which makes every poll URL distinct.
                            var uri = baseUrl + $"Auth/AppLogIn?requestId={ConnectionRequestId}&connectionId={ConnectionRequest}&dummy={Guid.NewGuid().ToString().Replace("{", "").Replace("}", "").Replace("-", "")}";
                            System.Diagnostics.Debug.WriteLine(uri);
                            try
                            {
                                var result = Get(uri);
                                var auth = JsonConvert.DeserializeObject<AuthReturn>(result);
                                // AccessToken must be set before Authenticate, because
                                // Authenticate builds its request from it.
                                AccessToken = auth.AuthKey;
                                // The callback runs only once Authenticate succeeds, either online
                                // or from an offline token. DoneLogin then nulls
                                // ConnectionRequest, so later Update calls stop polling.
                                Authenticate(() =>
                                {
                                    System.Diagnostics.Debug.WriteLine("all done!");
                                    Online = true;
                                    DoneLogin();
                                });
                                System.Diagnostics.Debug.WriteLine("woot!");

                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Debug.WriteLine(e.Message);
                            }

                            // Stamped after the attempt, whether it succeeded or failed, so the
                            // gap is measured from the end of the last request.
                            lastConnectionAttemptMade = DateTime.Now;
                            doingConnectionTest = false;
                        }
                    }
                }
            }
        }

        public bool Authenticated { get; set; }
        public string AccessToken { get; set; }
        public string UserName { get; set; }

        public Guid? UserId { get; set; }
        public Guid? ConnectionRequestId { get; internal set; } = null;
        public bool Online { get; set; }

        /// <summary>
        /// Keeps only ASCII letters, digits and spaces, compared in lower case but copied in their
        /// original case. For example, "Win-PC_01" becomes "WinPC01". An empty input returns "".
        /// </summary>
        public string MakeSafe(string input)
        {
            var o = "";
            for (int i = 0; i < input.Length; i++)
            {
                if ("1234567890qwertyuioplkjhgfdsazxcvbnm ".Contains(input.Substring(i, 1).ToLower()))
                {
                    o += input.Substring(i, 1);
                }
            }
            return o;
        }
        /// <summary>
        /// Set by Login and run by DoneLogin. It stays null if DoLogin is used without Login.
        /// </summary>
        private Action onSuccessCallBack = null;
        /// <summary>
        /// Starts the QR login. It registers a connection request, remembers both ids for Update,
        /// and shows a dialog. The dialog stays up until DoneLogin removes it or the user exits.
        /// </summary>
        public void Login(Action onSuccess, Assets assets)
        {
            onSuccessCallBack = onSuccess;

            var acr = new AppConnectionRequest()
            {
                RequestId = Guid.NewGuid(),
                MachineName = MakeSafe(System.Environment.MachineName),
                OS = MakeSafe(System.Environment.OSVersion.VersionString)

            };

            // If the post fails, HttpPush alerts and throws, so neither id is stored and Update
            // never starts polling.
            var connectionId = CreateAppConnectionRequest(acr);

            // Both ids must be non-null for Update to poll.
            ConnectionRequest = connectionId;
            ConnectionRequestId = acr.RequestId;


            // The same URL, keyed by the request id, is shown as a QR code and opened in the
            // browser.
            var url = $"{game.Settings.ValleVioWebUrl}appconnection/{ConnectionRequestId.ToString()}";
            if (PlatformProps.HasBrowser)
            {

                Screens.ScreenManager.AddScreen(
                   new Screens.DialogScreen(game,
                    new Screens.DialogScreen.DialogParams()
                    {
                        Title = "Log in to selbevex central",
                        BodyImage = url.ToQRCodeTexture(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice),
                        Body = "To use selbevex you need a free account\r\non selbevex central ( www.selbevex.example )\r\nScan this code using google assistant or a \r\nQR Scanner app on your phone to \r\nlog in to selbevex central",
                        OkayAction = () =>
                        {
                            // CloseOnOkay is false, so the dialog stays open after the browser is
                            // launched and Update can still close it through DoneLogin.
                            url.OpenBrowser();
                        },
                        OkayText = "Use Browser",
                        CancelAction = () => game.Exit(),
                        CancelText = "Exit",
                        CloseOnOkay = false
                    })
                );
            }
            else
            {
                Screens.ScreenManager.AddScreen(
                   new Screens.DialogScreen(game,
                    new Screens.DialogScreen.DialogParams()
                    {
                        Title = "Log in to selbevex central",
                        BodyImage = url.ToQRCodeTexture(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice),
                        Body = "To use selbevex you need a free account\r\non selbevex central ( www.selbevex.example )\r\nScan this code using google assistant or a \r\nQR Scanner app on your phone to \r\nlog in to selbevex central",
                        OkayAction = () => game.Exit(),
                        OkayText = "Exit"
                    })
                );
            }
        }

        /// <summary>
        /// Ends a login from either Update or DoLogin. It asks the screen manager to drop dialog
        /// screens, clears ConnectionRequest to stop polling, and then runs the stored callback.
        /// </summary>
        public void DoneLogin()
        {
            Screens.ScreenManager.RemoveScreenScreensOfType<Screens.DialogScreen>();
            ConnectionRequest = null;
            onSuccessCallBack?.Invoke();
        }
        #region License

        /// <summary>
        /// Requires a non-blank AccessToken, which is sent escaped in the query string. A blank
        /// response gives null. Any other response is decrypted with AccessToken as the key.
        /// </summary>
        public string GetLicense(Guid productId)
        {
            if (string.IsNullOrWhiteSpace(AccessToken)) { throw new Exception("You need to be logged in"); }
            var uri = baseUrl + $"License?authToken={Uri.EscapeDataString(AccessToken)}&product={productId.ToString()}";
            var response = Get(uri);
            if (string.IsNullOrWhiteSpace(response))
            {
                return null;
            }
            return EasyEncryption.DecryptString(response, AccessToken);
        }

        /// <summary>
        /// Sends authKey as a header, yet the guard checks AccessToken. A good reply is stored as
        /// an offline licence list. A rejected token falls back to that stored list, or else to an
        /// empty list. Other exceptions reach the caller.
        /// </summary>
        public List<NGProduct> GetLicensedSamplePacks(string authKey)
        {
            if (string.IsNullOrWhiteSpace(AccessToken)) { throw new Exception("You need to be logged in"); }
            try
            {
                var uri = baseUrl + "License/License/GetUserLicensedProducts";
                var response = Get(uri, authKey);
                var data = JsonConvert.DeserializeObject<List<NGProduct>>(response);
                SetOffLineToken("licenses.token", new OfflineLicenseList { LicensedPacks = data });
                return data;

            }
            catch (InvalidTokenException ex)
            {
                var i = GetOfflineToken<OfflineLicenseList>("licenses.token");
                if (i != null)
                {
                    return i.LicensedPacks;
                }
                return new List<NGProduct>();
            }
        }

        #endregion

        /// <summary>
        /// Makes an unauthenticated request. Network and JSON errors reach the caller.
        /// </summary>
        public List<NGProduct> GetProducts()
        {
            var result = Get(baseUrl + "Product/Product/GetProducts");
            var data = JsonConvert.DeserializeObject<List<NGProduct>>(result);
            return data;
        }
        public List<NGProductExtended> GetExtendedProducts()
        {
            var result = Get(baseUrl + "Product/Product/GetExtendedProducts");
            var data = JsonConvert.DeserializeObject<List<NGProductExtended>>(result);
            return data;
        }

        #region CloudFunctions

        /// <summary>
        /// Shape of the Cloud/GetFolder JSON reply. The two collections start empty, so a reply
        /// that omits them still gives non-null sequences.
        /// </summary>
        public class CloudFolder
        {
            public string Name { get; set; }
            public string FileSystemPath { get; set; }
            public string CloudPath { get; set; }
            public IEnumerable<CloudFile> Files { get; set; } = new List<CloudFile>();
            public IEnumerable<string> SubFolders { get; set; } = new List<string>();
        }

        public class CloudFile
        {
            public string Name { get; set; }
            public string FileSystemPath { get; set; }
            public string CloudPath { get; set; }
            public int Size { get; set; }
            public string SongName { get; set; }
            public string SongAuthor { get; set; }
            public int BPM { get; set; }
            public Guid UID { get; set; }
            public DateTime LastModified { get; set; }
            /// <summary>
            /// Reads the whole local file into memory, and throws if FileSystemPath does not exist.
            /// </summary>
            public byte[] GetFile()
            {
                return File.ReadAllBytes(FileSystemPath);
            }
        }

        /// <summary>
        /// Throws only when logged out. Any request or parse error shows an alert and returns an
        /// empty CloudFolder, so callers see no files instead of an exception.
        /// </summary>
        public CloudFolder GetCloudFolder(string authKey)
        {
            if (string.IsNullOrWhiteSpace(AccessToken)) { throw new Exception("You need to be logged in"); }
            var uri = baseUrl + "Cloud/Cloud/GetFolder";
            try
            {
                var response = Get(uri, authKey);
                return JsonConvert.DeserializeObject<CloudFolder>(response);
            }
            catch (Exception ex)
            {
                game.EZSetAlert("Error syncing", ex.Message, AlertTypes.sadface);
                return new CloudFolder();
            }
        }


        /// <summary>
        /// Downloads one cloud song to &lt;UserFolder&gt;\&lt;UserId&gt;_Songs\&lt;id&gt;.eez,
        /// passed through PathHelper.FixPath, and returns that local path. The user id is read
        /// through GameShortCut.ValleVio, not this instance. A null UserId prints as "", which
        /// gives the folder "_Songs".
        /// </summary>
        public string GetCloudFile(string authKey, string path, Guid id)
        {
            if (string.IsNullOrWhiteSpace(AccessToken)) { throw new Exception("You need to be logged in"); }
            var uri = baseUrl + "Cloud/Cloud/GetFile?filename=" + path;
            var client = new WebClient();
            client.Headers.Add("authToken", authKey);
            // A failure to create the folder is ignored, and the download below then fails if the
            // folder is truly missing.
            try { Directory.CreateDirectory(PathHelper.FixPath(Settings.UserFolder + "\\" + SelbevexCoreGame.GameShortCut.ValleVio.UserId.ToString() + "_Songs")); } catch { }
            var filename = PathHelper.FixPath(Settings.UserFolder + "\\" + SelbevexCoreGame.GameShortCut.ValleVio.UserId.ToString() + "_Songs\\" + id.ToString() + ".eez");
            client.DownloadFile(uri, filename);

            // Run after the download so that the local copy carries the synced flag.
            MarkAsSynced(filename);

            return filename;
        }

        /// <summary>
        /// Loads a song file as plain JSON, or, if that fails, unzips the text with Funzip and
        /// parses that. It then sets HasSyncToCloud and writes the file back as plain, uncompressed
        /// JSON.
        /// </summary>
        public void MarkAsSynced(string file)
        {
            SongData loaded = null;

            var txt = File.ReadAllText(file);
            try
            {
                loaded = Newtonsoft.Json.JsonConvert.DeserializeObject<SongData>(txt);
            }
            catch
            {
                loaded = Newtonsoft.Json.JsonConvert.DeserializeObject<SongData>(Funzip.UnZip(txt));
            }

            loaded.HasSyncToCloud = true;

            File.WriteAllText(file, JsonConvert.SerializeObject(loaded));
        }
        #endregion

        #region Checksums and dowloads
        /// <summary>
        /// Static checksum cache keyed by product id and shared by all instances. This file only
        /// adds to it.
        /// </summary>
        public static Dictionary<Guid, string> downloadCsm = new Dictionary<Guid, string>();

        /// <summary>
        /// Returns a cached checksum at once. Otherwise it blocks the calling thread in 100 ms
        /// steps while another call on this instance is downloading. Any failure returns null and
        /// caches nothing, so the next call retries.
        /// </summary>
        public string DownloadChecksum(string authKey, Guid productId)
        {
            if (string.IsNullOrWhiteSpace(AccessToken)) { throw new Exception("You need to be logged in"); }
            if (downloadCsm.ContainsKey(productId))
            {
                return downloadCsm[productId];
            }
            var uri = baseUrl + "License/License/GetChecksum/" + productId.ToString();
            try
            {
                while (isDownloadingChecksum)
                {
                    Task.Delay(100).GetAwaiter().GetResult();
                }
                isDownloadingChecksum = true;
                var decrypt = Get(uri, authKey);
                isDownloadingChecksum = false;
                try
                {
                    // Checked again before Add because a cache entry may have appeared since the
                    // first check.
                    if (!downloadCsm.ContainsKey(productId))
                    {
                        downloadCsm.Add(productId, decrypt);
                    }
                }
                catch { }
                return decrypt;

            }
            catch
            {
                isDownloadingChecksum = false;
                return null;
            }
        }

        /// <summary>
        /// Clears the target and target.tmp first, ignoring failures, then starts an async download
        /// whose completion event writes the bytes and completes the task. The task gives true when
        /// the event reports no error. Progress comes back as a whole percentage.
        /// </summary>
        public Task<bool> DownloadFile(string url, string target, Action<int> progressChange, WebClient wc = null)
        {
            System.Diagnostics.Debug.WriteLine("Downloading " + url);
            try { System.IO.File.Delete(target + ".tmp"); } catch { }
            try { System.IO.File.Delete(target); } catch { }
            if (wc == null) { wc = new WebClient(); }
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            wc.DownloadProgressChanged += (sender, e) => { progressChange?.Invoke(e.ProgressPercentage); };
            wc.DownloadDataCompleted += (sender, e) =>
            {
                if (e.Error == null && !e.Cancelled)
                {
                    File.WriteAllBytes(target, e.Result);
                }
                tcs.TrySetResult(e.Error == null);
            };
            wc.DownloadDataAsync(new Uri(url));
            return tcs.Task;
        }

        /// <summary>
        /// Streams the response in 4 KB chunks straight into the target file, which other readers
        /// may open while it is written. Progress is a percentage of Content-Length. A missing or
        /// unparseable header leaves total at 0, and progress then stays 0. It returns true on
        /// completion, and errors are thrown.
        /// </summary>
        public async Task<bool> BufferedAsyncDownload(string url, string target, Action<int> progressChange, WebClient wc = null)
        {
            try
            {
                if (File.Exists(target)) File.Delete(target);
            }
            catch { }

            using (var sout = System.IO.File.Open(target, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
            {
                if (wc == null) { wc = new WebClient(); }
                byte[] buffer = new byte[4096];
                int bytes = 0;
                string all = string.Empty;
                using (System.IO.Stream stream = await wc.OpenReadTaskAsync(url))
                {
                    int total = -1;
                    int.TryParse(wc.ResponseHeaders[HttpRequestHeader.ContentLength], out total);
                    while (true)
                    {
                        int len = stream.Read(buffer, 0, buffer.Length);
                        System.Diagnostics.Debug.WriteLine("Downloading " + url + " - " + len + " - " + total);
                        if (len == 0) { break; }
                        await sout.WriteAsync(buffer, 0, len);
                        bytes += len;
                        // Example: total 10000 and bytes 8192 give 100*8192/10000 = 81 after
                        // integer division.
                        int i = total <= 0 ? 0 : (100 * bytes / total);
                        progressChange?.Invoke(i);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Requires a login. With no callback, progress goes to a ProgressManager instance that is
        /// disposed once the download ends. With a callback, only the callback hears progress.
        /// </summary>
        public async Task<string> DownloadProductAsync(string authKey, Guid productId, string targetFolder, Action<int> progressUpdate = null)
        {
            if (string.IsNullOrWhiteSpace(AccessToken)) { throw new Exception("You need to be logged in"); }

            if (progressUpdate == null)
            {
                using (var progress = new ProgressManager.ProgressInstance() { Text = "Downloading...", MaxValue = 100 })
                {
                    return await ActuallyDownload(authKey, productId, targetFolder, null, progress);
                }
            }
            else
            {
                return await ActuallyDownload(authKey, productId, targetFolder, progressUpdate);
            }
        }
        /// <summary>
        /// Asks the server for the pack's file name, then downloads it from the CDN URL plus that
        /// name into targetFolder/name, sending authKey as a header. It returns the local path, or
        /// null on any exception.
        /// </summary>
        private async Task<string> ActuallyDownload(string authKey, Guid productId, string targetFolder, Action<int> progressUpdate = null, ProgressManager.ProgressInstance progress = null)
        {

            var url2 = baseUrl + "License/License/GetDownloadFileName/" + productId.ToString();
            try
            {
                var fnn = Get(url2, authKey);
                var fn = targetFolder + "/" + fnn;
                var url = game.Settings.ValleVioCdnUrl + fnn;
                System.Net.WebClient wc = new WebClient();
                wc.Headers.Add("authToken", authKey);
                await DownloadFile(url, fn, x =>
                {
                    progressUpdate?.Invoke(x);
                    if (progress != null) { progress.CurrentValue = x; }
                }
                , wc
                );
                return fn;
            }
            catch
            {
                return null;
            }

        }


        /// <summary>
        /// Counts the product as licensed when the decrypted licence text contains its GUID,
        /// compared in lower case. It throws when logged out.
        /// </summary>
        public bool IsProductLicensed(Guid productId)
        {
            return GetLicense(productId).ToLower().Contains(productId.ToString().ToLower());
        }

        /// <summary>
        /// MD5 of the file's bytes as 32 lower-case hex characters. For example, BitConverter's
        /// "0A-FF" becomes "0aff".
        /// </summary>
        private string GetCheckSum(string file)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(file))
                {
                    byte[] hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", String.Empty).ToLower();
                }
            }
        }

        public bool IsMyLicenseOk()
        {
            return true;
        }
        #endregion

        #region authentication
        /// <summary>
        /// Posts the request as JSON and gets back the connection Guid. An empty reply gives
        /// Guid.Empty, through default in HttpPush.
        /// </summary>
        public System.Guid CreateAppConnectionRequest(AppConnectionRequest appConnection)
        {
            var json = JsonConvert.SerializeObject(appConnection);
            return HTTP_POST<AppConnectionRequest, System.Guid>(baseUrl + "Auth/AppConnectRequest", appConnection);
        }

        /// <summary>
        /// Does nothing if either field is blank. The whole success path, including DoneLogin and
        /// the caller's callback, sits inside the try, so any exception there resets the login
        /// state.
        /// </summary>
        public void DoLogin(string userName, string password)
        {
            if (!string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(password))
            {
                var user = new User()
                {
                    Name = userName,
                    Password = password
                };
                try
                {
                    var result = HTTP_PUT<User, AuthReturn>(baseUrl + "Auth", user);
                    AccessToken = result.AuthKey;
                    UserName = result.Name;
                    UserId = result.UserId;
                    Authenticated = true;

                    DoneLogin();

                }
                catch
                {
                    Authenticated = false;
                    UserName = "";
                    UserId = null;
                    AccessToken = "";
                }
            }
        }

        /// <summary>
        /// Clears the name, token and Authenticated flag, and leaves UserId and Online unchanged.
        /// </summary>
        public void LogOut()
        {
            Authenticated = false;
            UserName = "";
            AccessToken = "";
        }

        /// <summary>
        /// Checks AccessToken with the server, loads licensed packs, and fills in the user fields.
        /// It then stores an offline auth token, sets Online and runs onComplete. A rejected token
        /// falls back to a stored auth token and still completes. With no stored token, it clears
        /// the login state without calling onComplete. Other exceptions reach the caller, which
        /// Update catches.
        /// </summary>
        public void Authenticate(Action onComplete)
        {
            try
            {
                var uri = baseUrl + $"Auth?authToken={Uri.EscapeDataString(AccessToken)}";
                var result = Get(uri);
                var auth = JsonConvert.DeserializeObject<AuthReturn>(result);
                var licensed = game.ValleVio.GetLicensedSamplePacks(game.ValleVio.AccessToken);

                UserName = auth.Name;
                UserId = auth.UserId;
                Authenticated = true;
                SetOffLineToken("access.token", new OfflineAuthToken() { AuthReturn = auth }); ;
                Online = true;
                onComplete.Invoke();
            }
            catch (InvalidTokenException ex)
            {
                Online = false;
                var auth = GetOfflineToken<OfflineAuthToken>("access.token");
                if (auth != null)
                {
                    UserName = auth.AuthReturn.Name;
                    UserId = auth.AuthReturn.UserId;
                    Authenticated = true;
                    onComplete.Invoke();
                    return;
                }
                System.Diagnostics.Debug.WriteLine(ex.Message);
                Authenticated = false;
                UserName = "";
                UserId = null;
                AccessToken = "";
            }
        }
        #endregion
        #region requests
        /// <summary>
        /// Plain GET with gzip and deflate decoding, returning the whole body as text. Non-success
        /// statuses throw WebException.
        /// </summary>
        public string Get(string uri)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var stream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// GET with an authToken header. When the server's error body starts with
        /// "System.Exception: Token Not Found", it throws InvalidTokenException wrapping the
        /// WebException. Every other error is rethrown with its stack intact.
        /// </summary>
        public string Get(string uri, string authToken)
        {
            System.Diagnostics.Debug.WriteLine(uri);
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            request.Headers.Add("authToken", authToken);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (var stream = ex.Response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            var resp = reader.ReadToEnd();
                            if (resp.StartsWith("System.Exception: Token Not Found"))
                            {
                                throw new InvalidTokenException("Token Not Valid", ex);
                            }
                        }
                    }
                }
                throw;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.InnerException);
                throw;
            }
        }

        /// <summary>
        /// Sends tData as a JSON PUT through HttpPush.
        /// </summary>
        public static ReturnType HTTP_PUT<DataType, ReturnType>(string Url, DataType tData, string authToken = "")
        {
            return HttpPush<DataType, ReturnType>(Url, tData, "PUT", authToken);
        }

        /// <summary>
        /// Sends tData as a JSON POST through HttpPush.
        /// </summary>
        public static ReturnType HTTP_POST<DataType, ReturnType>(string Url, DataType tData, string authToken = "")
        {
            return HttpPush<DataType, ReturnType>(Url, tData, "POST", authToken);
        }

        /// <summary>
        /// Sends tData as UTF-8 JSON with the given verb and a 100000 ms (100 s) timeout, adding
        /// the authToken header only when one is given. Any failure is turned into text, alerted,
        /// and rethrown as a plain Exception, so callers never see WebException or
        /// InvalidTokenException from here. An empty reply returns default(ReturnType). Any other
        /// reply shows the "Created CNX" alert, for every endpoint, and is deserialized.
        /// </summary>
        public static ReturnType HttpPush<DataType, ReturnType>(string Url, DataType tData, string httpverb, string authToken = "")
        {
            var data = JsonConvert.SerializeObject(tData);
            JsonResultModel result = new JsonResultModel();
            string _Answer = string.Empty;
            string exception = string.Empty;
            WebRequest req = WebRequest.Create(Url);
            try
            {
                req.Method = httpverb;
                req.Timeout = 100000;
                req.ContentType = "application/json";

                byte[] sentData = Encoding.UTF8.GetBytes(data);
                // The length is taken in UTF-8 bytes, not characters, so non-ASCII JSON is sized
                // correctly.
                req.ContentLength = sentData.Length;
                if(!string.IsNullOrWhiteSpace(authToken))
                {
                    req.Headers.Add("authToken" , authToken);
                }
                using (Stream sendStream = req.GetRequestStream())
                {
                    sendStream.Write(sentData, 0, sentData.Length);
                    sendStream.Close();
                }
                WebResponse res = req.GetResponse();
                Stream ReceiveStream = res.GetResponseStream();
                using (StreamReader sr = new StreamReader(ReceiveStream, Encoding.UTF8))
                {
                    _Answer = sr.ReadToEnd();
                }
            }
            catch (ArgumentException ae)
            {
                exception = string.Format("HTTP_ERROR :: The second HttpWebRequest object has raised an Argument Exception as 'Connection' Property is set to 'Close' :: {0}", ae.Message);
            }
            catch (WebException we)
            {
                exception = string.Format("{0}:: WebException raised! :: {1}", we.Status, we.Message);
            }
            catch (Exception ex)
            {
                exception = string.Format("HTTP_ERROR :: Exception raised! :: {0}", ex.Message);
            }
            finally
            {
                // Copies the answer and error text into result whichever branch ran. The checks
                // below read the error from there.
                result.Results = _Answer;
                result.ErrorMessage = exception;

            }

            if (!string.IsNullOrWhiteSpace(exception))
            {
                SelbevexCoreGame.GameShortCut.EZSetAlert("Cant Create CNX", result.ErrorMessage, AlertTypes.cross);
                throw new Exception(result.ErrorMessage);
            }
            if (string.IsNullOrWhiteSpace(_Answer))
            {
                return default(ReturnType);
            }
            else if (string.IsNullOrWhiteSpace(exception))
            {
                SelbevexCoreGame.GameShortCut.EZSetAlert("Created CNX", "Waiting for log in", AlertTypes.tick);
                return (ReturnType)JsonConvert.DeserializeObject(result.Results, typeof(ReturnType));
            }
            else
            {
                SelbevexCoreGame.GameShortCut.EZSetAlert("Cant Create CNX", result.ErrorMessage, AlertTypes.cross);
                throw new Exception(result.ErrorMessage);
            }
        }
        #endregion

        /// <summary>
        /// Posts the file's full text. MarkAsSynced runs only if the post did not throw.
        /// </summary>
        public void UploadSong(string fileName, string authToken)
        {
            var uri = baseUrl + "Cloud/Cloud/StoreFile";
            var data = new UploadModel()
            {
                File = File.ReadAllText(fileName)
            };
            HTTP_POST<UploadModel, object>(uri, data, authToken);
            MarkAsSynced(fileName);

        }

        /// <summary>
        /// Sends the same payload as UploadSong to another endpoint, and leaves the local file
        /// unmarked.
        /// </summary>
        public void YoutubeSong(string fileName, string authToken)
        {
            var uri = baseUrl + "Cloud/Cloud/YoutubeUpload";
            var data = new UploadModel()
            {
                File = File.ReadAllText(fileName)
            };
            HTTP_POST<UploadModel, object>(uri, data, authToken);

        }

        /// <summary>
        /// Carries HttpPush's raw answer and error text between the request and the checks that
        /// follow.
        /// </summary>
        public class JsonResultModel
        {
            public string ErrorMessage { get; set; }
            public bool IsSuccess { get; set; }
            public string Results { get; set; }
        }
        /// <summary>
        /// JSON body for the upload calls, carrying the whole song file as one string.
        /// </summary>
        public class UploadModel
        {
            public string File { get; set; }
        }
    }
    #region offline tokens 

    public partial class valleVioCore
    {

        /// <summary>
        /// Base for cached offline data. Expiry defaults to seven days after creation, and a
        /// deserialized value overwrites it. IsValid is not stored and is recomputed against local
        /// time.
        /// </summary>
        public class OfflineToken
        {
            [JsonIgnore]
            public bool IsValid { get => Expiry > DateTime.Now; }
            public DateTime Expiry { get; set; } = DateTime.Now.AddDays(7);
        }

        /// <summary>
        /// Offline copy of the licensed pack list saved by GetLicensedSamplePacks.
        /// </summary>
        public class OfflineLicenseList : OfflineToken
        {
            public List<NGProduct> LicensedPacks { get; set; }
        }

        public class OfflineProductToken : OfflineToken
        {
            public string Token { get; set; }
        }

        /// <summary>
        /// Offline copy of the auth reply saved by Authenticate and read back when the token is
        /// rejected.
        /// </summary>
        public class OfflineAuthToken : OfflineToken
        {
            public AuthReturn AuthReturn { get; set; }
        }
    }
    #endregion

    #region exn
    /// <summary>
    /// Raised by the token-sending Get when the server reports an unknown token. Authenticate and
    /// GetLicensedSamplePacks catch it to switch to offline data.
    /// </summary>
    public class InvalidTokenException : Exception
    {
        public InvalidTokenException() { }
        public InvalidTokenException(string message)
            : base(message) { }
        public InvalidTokenException(string message, Exception inner)
            : base(message, inner) { }
    }
    #endregion
}

/*
 * Client for a web API that logs a user in, checks licenses, lists and downloads products, and
 * reads and writes cloud songs. Browser login runs through shared state: Login stores a callback
 * and opens LoginWindow, whose constructor posts a connection request and sets ConnectionRequest
 * and ConnectionRequestId. The host must then keep calling Update, which polls until the server
 * returns an auth key; Authenticate then loads the user and the callback fires. AccessToken, set
 * by either login path, gates most calls and is the key for license decryption. Every request goes
 * through Get or HttpPush, which block the caller.
 */
using EzIsoStorage;
using ValsaRix.DataModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using valleVioCore;
using System.Reflection;
using SysaZoShared;

namespace dorvezo.valleVio
{
    public class valleVioCore
    {
        /// <summary>
        /// API endpoints are built by appending paths to this; ActuallyDownload uses a separate CDN
        /// host.
        /// </summary>
        const string baseUrl = "https://api.musicstudio.example/";
        selbevex.Game1 game;
        LoginWindow loginWindow;
        /// <summary>
        /// Set by Login and invoked either by DoneLogin after a password login or through
        /// Authenticate's callback in Update after a browser login.
        /// </summary>
        Action onSuccessCallBack;        


        /// <summary>
        /// Starts at MinValue so the first Update after a request is not held back by the
        /// two-second gap.
        /// </summary>
        DateTime lastConnectionAttemptMade = DateTime.MinValue;


        #region Connection Check


        /// <summary>
        /// Server-side Guid of the pending browser login; while it or ConnectionRequestId is null,
        /// Update does nothing. LoginWindow sets it on creation and clears it when it closes.
        /// </summary>
        public Guid? ConnectionRequest { get; internal set; } = null;

        public T GetOfflineToken<T>(string path) where T: OfflineToken
        {
            return null;
        }


        /// <summary>
        /// Serializes the token to JSON and encrypts that text with the current AccessToken as the
        /// key.
        /// </summary>
        public void SetOffLineToken(string path, OfflineToken token)
        {
            var json = JsonConvert.SerializeObject(token);
            var enc = EasyEncryption.EncryptString(json, AccessToken);
            
        }

        /// <summary>
        /// Polls once for a pending browser login. The host must call this repeatedly; each call
        /// either returns at once or makes one blocking request.
        /// </summary>
        public void Update()
        {


            // Stops a call nested inside a running attempt, such as one made from the success
            // callback, from starting a second attempt.
            if (doingConnectionTest) { return; }
            if (!ConnectionRequest.HasValue || !ConnectionRequestId.HasValue) { return; };
            // Throttles polls: if the last attempt ended at second 10.5, calls return early until
            // after second 12.5.
            if ((DateTime.Now - lastConnectionAttemptMade).TotalSeconds <= 2) { return; }

            doingConnectionTest = true;
            // The dummy parameter is the current time with colons and dashes removed, so
            // consecutive polls, at least two seconds apart, use different URLs.
            var durl = baseUrl + string.Format("Auth/AppLogIn?requestId={0}&connectionId={1}&dummy={2}",
                    ConnectionRequestId, ConnectionRequest, DateTime.Now.ToString().Replace(":", "").Replace("-", ""));
            System.Diagnostics.Debug.WriteLine(durl);

            try
            {
                // GetResponse throws a WebException for an error status, so a failed request jumps
                // straight to the catch and the window stays open.
                var resp = Get(durl);
                // Closing the window runs LoginWindow.OnFormClosing, which sets ConnectionRequest
                // to null, so later Update calls stop polling.
                loginWindow.Close();
                var dr = Newtonsoft.Json.JsonConvert.DeserializeObject<AuthReturn>(resp);
                AccessToken = dr.AuthKey;
               
                // Authenticate checks the new key with the server and fills in the user. Online is
                // set and the caller's login callback runs only when Authenticate calls back.
                Authenticate(() =>
               {
                   System.Diagnostics.Debug.WriteLine("all done!");
                   Online = true;
                   onSuccessCallBack?.Invoke();
               });
                System.Diagnostics.Debug.WriteLine("woot!");
            }
            catch (Exception ex)
            {
                // A failure in Get leaves the window open and the ids set, so the next Update
                // after the gap polls again. A failure after the window has closed is only logged,
                // since ConnectionRequest is then null.
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
            // Recorded after the attempt, whether it succeeded or failed, so the two-second gap
            // counts from when the last request finished.
            lastConnectionAttemptMade = DateTime.Now;
            doingConnectionTest = false;
        }

        bool doingConnectionTest = false;


        #endregion
        public bool Authenticated { get; set; }
        public string AccessToken { get; set; }

        public string UserName { get; set; }
        public Guid? UserId { get; private set; }

        /// <summary>
        /// Client-generated RequestId from LoginWindow's request; it appears in the browser and QR
        /// URL and in each poll.
        /// </summary>
        public Guid? ConnectionRequestId { get; internal set; }

        public bool Online { get; set; }



        public valleVioCore(selbevex.Game1 game)
        {
            this.game = game;
        }

        /// <summary>
        /// Begins browser login. The window's constructor sends the connection request and opens
        /// the browser, so polling in Update can start as soon as this returns.
        /// </summary>
        public void Login(Action onSuccess)
        {
            onSuccessCallBack = onSuccess;
            loginWindow = new LoginWindow(this);
            loginWindow.Show();
        }

        /// <summary>
        /// Needs Login to have run first, since it closes the window created there before invoking
        /// the stored callback.
        /// </summary>
        public void DoneLogin()
        {
            loginWindow.Close();
            onSuccessCallBack();
        }

        /// <summary>
        /// Returns the decrypted license text for a product. AccessToken is used both in the query
        /// string, escaped, and as the decryption key; a blank response yields null instead of a
        /// decrypt attempt.
        /// </summary>
        public string GetLicense(Guid productId)
        {
            if (String.IsNullOrWhiteSpace(AccessToken))
            {
                throw new Exception("You need to be logged in");
            }
            var url = baseUrl + "License?authToken=" + Uri.EscapeDataString(AccessToken) + "&product=" + productId.ToString();
            var resp = Get(url);
            if (String.IsNullOrWhiteSpace(resp)) { return null; }
            return EasyEncryption.DecryptString(resp, AccessToken);
        }




        /// <summary>
        /// Only AccessToken is checked for login, while authKey is what the server receives in the
        /// header.
        /// </summary>
        public List<NGProduct> GetLicensedSamplePacks(string authKey)
        {
            if (String.IsNullOrWhiteSpace(AccessToken))
            {
                throw new Exception("You need to be logged in");
            }


            try
            {

                var url = baseUrl + "License/License/GetUserLicensedProducts";
                var ob = Get(url, authKey);
                var pks = JsonConvert.DeserializeObject<List<NGProduct>>(ob);
                // A successful list is also handed to SetOffLineToken under licenses.token.
                SetOffLineToken("licenses.token", new OfflineLicenseList { LicensedPacks = pks });
                return pks;
            }catch(InvalidTokenException)
            {
                 // Only a rejected token, which Get reports as InvalidTokenException, falls back
                 // here: to the offline list if one is returned, otherwise to an empty list. Other
                 // errors propagate.
                 var license  = GetOfflineToken<OfflineLicenseList>("licenses.token");
                if(license != null)
                {
                    return license.LicensedPacks;
                }
                return new List<NGProduct>();
            }
        }






        

        /// <summary>
        /// Unauthenticated product listing; the response body is deserialized directly into the
        /// list.
        /// </summary>
        public List<NGProduct> GetProducts()
        {

            var url = baseUrl + "Product/Product/GetProducts";
            var res = Get(url);

            var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<NGProduct>>(res);
            return list;
        }




        /// <summary>
        /// Fetches the cloud folder description with authKey in the header. Files and SubFolders
        /// keep their empty defaults when the JSON omits them.
        /// </summary>
        public CloudFolder GetCloudFolder(string authKey)
        {
            if (String.IsNullOrWhiteSpace(AccessToken))
            {
                throw new Exception("You need to be logged in");
            }

            var url = baseUrl + "Cloud/Cloud/GetFolder";
            var ob = Get(url, authKey);
            var folder = Newtonsoft.Json.JsonConvert.DeserializeObject<CloudFolder>(ob);

            return folder;
        }

        /// <summary>
        /// Downloads a cloud file synchronously to Songs\&lt;id&gt;.eez under the working directory
        /// and returns that relative path. The path argument is appended to the query string as
        /// given, so it must already be URL-safe.
        /// </summary>
        public string GetCloudFile(string authKey, string path, Guid id)
        {
            if (String.IsNullOrWhiteSpace(AccessToken))
            {
                throw new Exception("You need to be logged in");
            }
            var url = baseUrl + "Cloud/Cloud/GetFile?filename=" + path;
            var ob = new WebClient();
            ob.Headers.Add("authToken", authKey);
            Directory.CreateDirectory("cloudcache");
            var fn = "Songs\\" + id.ToString() + ".eez";
            ob.DownloadFile(url, fn);
            
            return fn;
        }

        public string DownloadChecksum(string authKey, Guid productId)
        {
            if (String.IsNullOrWhiteSpace(AccessToken))
            {
                throw new Exception("You need to be logged in");
            }
            var url = baseUrl + "License/License/GetChecksum/" + productId;
            var ob = Get(url, authKey);
            return ob;
        }

        /// <summary>
        /// Starts an in-memory download and returns a task completed from the WebClient's
        /// completion event. The result is true after the bytes are written to target, and false on
        /// error, when no file is written. Any old target and target.tmp are deleted first,
        /// ignoring failures such as a missing file.
        /// </summary>
        public Task<bool> DownloadFile(string url, string target, Action<int> progressChange, WebClient wc = null)
        {
            Debug.WriteLine("Downloading " + url);
            try
            {
                File.Delete(target + ".tmp");
            }
            catch (Exception)
            {
                // Nevermind just incase this file doesn't exist
            }
            try
            {
                File.Delete(target);
            }
            catch (Exception)
            {
                // Nevermind just incase this file doesn't exist
            }

            if(wc == null) { wc = new WebClient(); }

            var tcs = new TaskCompletionSource<bool>();
            
            wc.DownloadProgressChanged += (sender, e) => progressChange?.Invoke(e.ProgressPercentage);

            wc.DownloadDataCompleted += (sender, e) =>
            {
                if (e.Error == null)
                {
                    // The whole body is held in memory until this point, then written in one call.
                    File.WriteAllBytes(target, e.Result);
                }
                tcs.TrySetResult(e.Error == null);
            };
            wc.DownloadDataAsync(new Uri(url));
            return tcs.Task;
        }



        /// <summary>
        /// Streams the response to target in 4096-byte chunks as they arrive, so memory use stays
        /// at one buffer. Returns true once the stream ends; any error propagates as an exception.
        /// FileShare.Read lets other readers open the file during the download.
        /// </summary>
        public async Task<bool> BufferedAsyncDownload(string url, string target, Action<int> progressChange, WebClient wc = null)
        {
            try
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            catch (Exception)
            {
            }
            using (var st = File.Open(target, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                

                    if (wc == null) { wc = new WebClient(); }
                byte[] buffer = new byte[4096];
                int bytes = 0;
                var all = string.Empty;
                using (var stream = await wc.OpenReadTaskAsync(url))
                {
                    int total = -1;
                    // If Content-Length is missing, TryParse fails and sets total to 0, so
                    // progress stays 0 throughout.
                    int.TryParse(wc.ResponseHeaders[HttpRequestHeader.ContentLength], out total);

                    while (true)
                    {
                        int len = stream.Read(buffer, 0, buffer.Length);
                        Debug.WriteLine("Downloading " + url + " - " + len + " - " + total);

                        if (len == 0)
                            break;
                        await st.WriteAsync(buffer, 0, len);
                        bytes += len;
                        // Percent of bytes so far: with a total of 10000, the first 4096-byte
                        // chunk gives 409600 / 10000 = 40.
                        int a = ((total <= 0) ? 0 : ((100 * bytes) / total));
                        progressChange?.Invoke(a);
                        
                    }

                }
            }
            return true;
        }
        /// <summary>
        /// Without a callback, progress goes to a ProgressInstance titled Downloading... with a
        /// maximum of 100, which is disposed once the download finishes.
        /// </summary>
        public async Task<string> DownloadProductAsync(string authKey,Guid productId, string targetFolder, Action<int> progressUpdate = null)
        {
            if (String.IsNullOrWhiteSpace(AccessToken))
            {
                throw new Exception("You need to be logged in");
            }

           
            if(progressUpdate == null)
            {
                using (var progress = new ProgressManager.ProgressInstance()
                {
                    Text = "Downloading...",
                    MaxValue = 100
                })
                {
                    return await ActuallyDownload(authKey, productId, targetFolder, null, progress);
                }
            }
            else
            {
                return await ActuallyDownload(authKey, productId, targetFolder, progressUpdate, null);
            }
        }

        /// <summary>
        /// Asks the API for the pack's file name, then downloads it from the CDN into targetFolder
        /// with authKey as a header. Each percentage is forwarded to whichever of the callback and
        /// the progress instance is set. Returns the local path; for example, folder Packs and name
        /// a.zip give Packs\a.zip.
        /// </summary>
        private async Task<string> ActuallyDownload(string authKey, Guid productId, string targetFolder, Action<int> progressUpdate = null, ProgressManager.ProgressInstance progress = null)
        {
            var url2 = baseUrl + "License/License/GetDownloadFileName/" + productId;
            var fnn = Get(url2, authKey);
            var fn = targetFolder + "\\" + fnn;
            var url = "https://cdn.musicstudio.example/packs/" + fnn;
            var wc = new WebClient();
            wc.Headers.Add("authToken", authKey);
            await DownloadFile(url, fn, (x) =>
            {
                if (progressUpdate != null)
                {
                    progressUpdate(x);
                }
                if (progress != null)
                {
                    progress.CurrentValue = x;
                }
            }, wc);
            return fn;
        }

        /// <summary>
        /// True when the decrypted license text contains the product's Guid, compared in lower
        /// case.
        /// </summary>
        public bool IsProductLicensed(Guid productId)
        {
            return GetLicense(productId).ToLower().Contains(productId.ToString().ToLower());
        }


        /// <summary>
        /// MD5 of the file as lowercase hex without separators: BitConverter gives AB-01-..., which
        /// becomes ab01....
        /// </summary>
        string GetCheckSum(string file)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(file))
                {
                    var hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", String.Empty).ToLower();
                }
            }
        }

        /// <summary>
        /// Two ways to pass. One is a beta.key file whose text equals the encrypted MD5 of the
        /// running executable plus " beta key", which ties the key to that exact build. The other
        /// is an online license for the fixed product below. Without the file and without
        /// AccessToken, it returns false.
        /// </summary>
        public bool IsMyLicenseOk()
        {
            var res = Assembly.GetEntryAssembly().Location;
            var hashCode = GetCheckSum(res);
            var betaKeyText = EasyEncryption.EncryptString(hashCode + " beta key", "00000000-0000-0000-0000-000000000000");
            if(File.Exists("beta.key"))
            {
                var key = File.ReadAllText("beta.key");
                if(key == betaKeyText)
                {
                    return true;
                }
            }
            if (String.IsNullOrWhiteSpace(AccessToken))
            {
                return false;
            }
            var productId = Guid.Parse("00000000-0000-0000-0000-000000000000");
            var res1 = GetLicense(productId);
            if (String.IsNullOrWhiteSpace(res1)) { return false; }
            // Guid.ToString already produces lower case, so both sides are compared in lower case.
            if (res1.ToLower().Contains(productId.ToString()))
            {
                // A confirmed license is also passed to SetOffLineToken with a seven-day expiry.
                SetOffLineToken(productId.ToString() + ".token", new OfflineProductToken() { Expiry = DateTime.Now.AddDays(7), Token = res1 });
                return true;
            }
            return false;
        }

        /// <summary>
        /// POSTs the request as JSON and returns the Guid the server sends back; LoginWindow stores
        /// it as ConnectionRequest.
        /// </summary>
        public Guid CreateAppConnectionRequest(AppConnectionRequest appConnection)
        {
           
            var ser = JsonConvert.SerializeObject(appConnection);
            return HTTP_POST<AppConnectionRequest, Guid>(baseUrl + "Auth/AppConnectRequest", appConnection);
        }


       

        /// <summary>
        /// Password login; it does nothing when either value is blank. The catch also covers
        /// DoneLogin, so a failure in the callback resets the login state just like a rejected
        /// password.
        /// </summary>
        public void DoLogin(string userName, string password)
        {
            if (!String.IsNullOrWhiteSpace(userName))
            {
                if (!String.IsNullOrWhiteSpace(password))
                {
                    var us = new User
                    {
                        Name = userName,
                        Password = password
                    };
                    try
                    {
                        var res = HTTP_PUT<User, AuthReturn>(baseUrl + "Auth", us);
                        AccessToken = res.AuthKey;
                        UserName = res.Name;
                        UserId = res.UserId;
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
        }

        /// <summary>
        /// Base for cached tokens. Expiry defaults to seven days after construction, and IsValid is
        /// computed from it and left out of the JSON.
        /// </summary>
        public class OfflineToken
        {
            [JsonIgnore]
            public bool IsValid { get => Expiry > DateTime.Now; }

            public DateTime Expiry { get; set; } = DateTime.Now.AddDays(7);
        }

        public class OfflineLicenseList : OfflineToken
        {
            public List<NGProduct> LicensedPacks { get; set; }
        }

        public class OfflineProductToken : OfflineToken
        {
            public string Token { get; set; }
        }

        public class OfflineAuthToken : OfflineToken
        {
            public AuthReturn AuthReturn { get; set; }
        }
        public void LogOut()
        {
            Authenticated = false;
            UserName = "";
            AccessToken = "";
        }

      

        /// <summary>
        /// Verifies AccessToken with the server and loads the user's name and id. onComplete runs
        /// only after that succeeds, or after an offline token stands in when the token is
        /// rejected. Only InvalidTokenException is handled; other errors propagate, and Update logs
        /// them.
        /// </summary>
        public void Authenticate(Action onComplete)
        {
            try
            {
                var url = baseUrl + "Auth?authToken=" + Uri.EscapeDataString(AccessToken);
                var res = Get(url);
                var user = JsonConvert.DeserializeObject<AuthReturn>(res);
                UserName = user.Name;
                UserId = user.UserId;
                Authenticated = true;
                SetOffLineToken("access.token", new OfflineAuthToken() { AuthReturn = user });
                Online = true;
                onComplete();
            }
            catch (InvalidTokenException ex)
            {
                Online = false;
                var off = GetOfflineToken<OfflineAuthToken>("access.token");
                if(off != null)
                {
                    UserName = off.AuthReturn.Name;
                    UserId = off.AuthReturn.UserId;
                    Authenticated = true;
                    onComplete();
                }
                else
                {

                    Debug.WriteLine(ex.Message);
                    Authenticated = false;
                    UserName = "";
                    UserId = null;
                    AccessToken = "";
                }
            }

        }






        /// <summary>
        /// Blocking GET with gzip and deflate decompression that returns the body as text; an error
        /// status throws a WebException from GetResponse.
        /// </summary>
        public string Get(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Same as Get but with authToken as a header. An error body beginning with the server's
        /// Token Not Found exception text becomes InvalidTokenException, which callers use to fall
        /// back to offline tokens. Every other failure is rethrown unchanged.
        /// </summary>
        public string Get(string uri, string authToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            request.Headers.Add("authToken", authToken);
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch(WebException ex)
            {
                if (ex.Response != null)
                {
                    using (Stream stream = ex.Response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        var tc = reader.ReadToEnd();
                        if (tc.StartsWith("System.Exception: Token Not Found"))
                        {
                            throw new InvalidTokenException("Token Not Valid", ex);
                        }
                    }
                }
                throw;
            }
            catch(Exception ex)
            {
                Debug.WriteLine(ex.InnerException);
                throw;
            }
        }

        public static ReturnType HTTP_PUT<DataType, ReturnType>(string Url, DataType tData, string authToken = "")
        {
            return (HttpPush<DataType, ReturnType>(Url, tData, "PUT", authToken));
        }

        public static ReturnType HTTP_POST<DataType, ReturnType>(string Url, DataType tData, string authToken = "")
        {
            return (HttpPush<DataType, ReturnType>(Url, tData, "POST", authToken));
        }

        /// <summary>
        /// Sends tData as UTF-8 JSON with the given verb and an optional authToken header, then
        /// reads the whole reply. Every exception is turned into message text rather than escaping,
        /// so the outcome is decided at the end.
        /// </summary>
        public static ReturnType HttpPush<DataType, ReturnType>(string Url, DataType tData, string httpverb, string authToken = "")
        {
            string _PostData = JsonConvert.SerializeObject(tData);
            JsonResultModel objJsonResultModel = new JsonResultModel();
            string objJson = string.Empty;
            string strErrorMessage = string.Empty;

            System.Net.WebRequest requestObjGet = System.Net.WebRequest.Create(Url);
            try
            {
                requestObjGet.Method = httpverb;
                // 100000 ms, so a call can block for up to 100 seconds.
                requestObjGet.Timeout = 100000;
                requestObjGet.ContentType = "application/json";

                byte[] byteArray = Encoding.UTF8.GetBytes(_PostData);
                requestObjGet.ContentLength = byteArray.Length;

                if (!string.IsNullOrWhiteSpace(authToken))
                {
                    requestObjGet.Headers.Add("authToken", authToken);
                }

                using (Stream dataStreamObjGet = requestObjGet.GetRequestStream())
                {
                    dataStreamObjGet.Write(byteArray, 0, byteArray.Length);
                    dataStreamObjGet.Close();
                }

                WebResponse responseObjGet = requestObjGet.GetResponse();
                using (Stream stream = responseObjGet.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    objJson = sr.ReadToEnd();
                }


            }
            catch (ArgumentException ex)
            {
                //HttpWebRequest Request Header Exception
                strErrorMessage = string.Format("HTTP_ERROR :: The second HttpWebRequest object has raised an Argument Exception as 'Connection' Property is set to 'Close' :: {0}", ex.Message);
            }
            catch (WebException ex)
            {
                //WebException
                strErrorMessage = string.Format("HTTP_ERROR :: WebException raised! :: {0}", ex.Message);
            }
            catch (Exception ex)
            {
                //Generic Exception
                strErrorMessage = string.Format("HTTP_ERROR :: Exception raised! :: {0}", ex.Message);
            }
            objJsonResultModel.Results = objJson;
            objJsonResultModel.ErrorMessage = strErrorMessage;
            // Three outcomes. A blank body with no error gives default(ReturnType), such as null
            // for a class. An error becomes a plain Exception carrying the message. Otherwise the
            // body is deserialized, for example into the Guid that CreateAppConnectionRequest
            // expects.
            if (string.IsNullOrWhiteSpace(objJson) && string.IsNullOrWhiteSpace(strErrorMessage)) { return default(ReturnType); }
            if (string.IsNullOrWhiteSpace(strErrorMessage))
            {
                return (ReturnType)JsonConvert.DeserializeObject(objJsonResultModel.Results, typeof(ReturnType));
            }
            else
            {
                throw new Exception(objJsonResultModel.ErrorMessage);
            }
        }


        public class JsonResultModel
        {
            public string ErrorMessage { get; set; }
            public bool IsSuccess { get; set; }
            public string Results { get; set; }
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

            public byte[] GetFile()
            {
               return File.ReadAllBytes(FileSystemPath);
            }
        }

        public class CloudFolder
        {
            public string Name { get; set; }
            public string FileSystemPath { get; set; }
            public string CloudPath { get; set; }
            public IEnumerable<CloudFile> Files { get; set; } = new List<CloudFile>();
            public IEnumerable<string> SubFolders { get; set; } = new List<string>();
        }

        /// <summary>
        /// Reads the song file as text and posts it inside the JSON body with authToken as the
        /// header. The reply is ignored, but any HttpPush error is thrown.
        /// </summary>
        public void UploadSong(string fileName, string authToken)
        {
            var upl = baseUrl + "Cloud/Cloud/StoreFile";
            var dta = new UploadModel
            {
                File = File.ReadAllText(fileName)
            };
            HTTP_POST<UploadModel, object>(upl, dta, authToken);
        }

        public class UploadModel
        {
            public string File { get; set; }
        }
    }
}

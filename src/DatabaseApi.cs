/*
 * Fetches banner configurations, caches banner images on disk and reports view and click
 * statistics to a web service from a Unity component. Every HTTP post runs through the PostJson
 * coroutine, which lets only one post run at a time using the postJsonCompleted flag and leaves
 * the parsed reply in the shared jsonObj field for the caller to read afterwards. Statistics that
 * fail to post are appended to a pending file under BaseDirectory and later sent as one batch, and
 * the file is deleted only when the batch succeeds. Banner computes its cache file names from an
 * MD5 of its URL, so BaseDirectory and the banner's BannerApi reference must be set before images
 * are refreshed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Zallelia.Dbtool.Client
{
    [AddComponentMenu("")]
    public partial class BannerApi : MonoBehaviour
    {                
        public const string Version = "More apps - Unity - Version 0.1";

        // members
        readonly JsonWebAsync jsonWebAsync = new JsonWebAsync();
        private bool hasBanner = false;
        private object jsonObj = null;
        /// <summary>
        /// Static, so every BannerApi instance shares one serializer, and each constructor call
        /// replaces it; ReferenceLoopHandling.Error makes serialization throw on object cycles
        /// instead of looping.
        /// </summary>
        private static JsonSerializer serializer;
        private DateTime LastGetBannerConfig;
        /// <summary>
        /// Starts true so that the first PostJson does not wait; it is false only while a post is
        /// in flight.
        /// </summary>
        private bool postJsonCompleted = true;
        /// <summary>
        /// Guards SubmitPendingStatistics so that two overlapping calls cannot send the same
        /// pending file twice.
        /// </summary>
        private bool submittingInProgress = false;

        public event EventHandler GetBannerConfigIntervalElapsed;

        public string BaseDirectory { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string GameID { get; set; }
        public static bool Logging { get; set; }
        public static LogType LogType { get; set; }
        public TimeSpan GetBannerConfigInterval { get; set; }

        public Banner[] BannerArray { get; private set; }

        public BannerApi()
        {
            BannerArray = new Banner[0];
            serializer = new JsonSerializer();
            serializer.ReferenceLoopHandling = ReferenceLoopHandling.Error;
            // Logging and LogType are static, so constructing any instance resets the log settings
            // for all of them.
            Logging = true;
            LogType = LogType.Error;
        }
        
        void Start()
        {
            LastGetBannerConfig = DateTime.Now;            
        }

        private void Update()
        {            
            // A zero or negative interval turns the check off. Otherwise the event fires on every
            // frame once the interval has passed, until GetBannerConfig resets
            // LastGetBannerConfig; with a 30 s interval and no reset, each frame after 30 s raises
            // it.
            if (GetBannerConfigInterval > TimeSpan.Zero && DateTime.Now - LastGetBannerConfig > GetBannerConfigInterval)
            {                
                OnGetBannerConfigIntervalElapsed();
            }
        }

        public bool HasBannerConfig()
        {
            return hasBanner;
        }

        public bool DidRequestFail()
        {
            // Reports failure when no banner is held and no post is in flight, which is also true
            // before any request has been made.
            return !hasBanner && postJsonCompleted;
        }

        public void GetBannerConfig(int width, int height, int numberOfBanners)
        {            
            // Cleared before posting so that HasBannerConfig reads false while this request is
            // pending.
            hasBanner = false;            
            LastGetBannerConfig = DateTime.Now;

            var requestArguments = new Dictionary<string, object>
            {
                { "ExistingGameId", GameID },
                { "BannerWidth", width },
                { "BannerHeight", height },
                { "NumberOfBanners", numberOfBanners }
            };

            StartCoroutine(PostJson("http://banner-service.example/api/Banner/GetBanners", SerializeJson(requestArguments), false));            
        }
        
        public IEnumerator RefreshAllBanners(Banner[] banners)
        {
            foreach (var banner in banners)
            {
                // Each banner finishes downloading before the next starts, so at most one image
                // download runs at a time.
                yield return StartCoroutine(RefreshBanner(banner));
            }
        }
                    

        public IEnumerator RefreshBanner(Banner banner)
        {
            // Creates the cache folders that ImagePath and VersionPath point into; CreateDirectory
            // does nothing when they already exist.
            Directory.CreateDirectory(Path.Combine(Path.Combine(BaseDirectory, "BannerCache"), "Versions"));
            Directory.CreateDirectory(Path.Combine(Path.Combine(BaseDirectory, "BannerCache"), "Banners"));
            
            // Downloads again when the image is missing or the stored version text differs from
            // Version, so for example a stored "2" with Version 3 triggers a download.
            if (!File.Exists(banner.ImagePath) || File.ReadAllText(banner.VersionPath) != banner.Version.ToString())
            {
                // Assigns a process-wide callback that accepts a certificate only when no SSL
                // policy errors are reported, replacing any callback set elsewhere.
                ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == SslPolicyErrors.None; };
                banner.DownloadState = Banner.DownloadStates.Downloading;
                var www = new WWW(banner.BannerUrl); 
                
                yield return StartCoroutine(DownloadWWW(www, banner.ImagePath));
                
                if (!string.IsNullOrEmpty(www.error))
                {
                    Log(LogType.Error, "Could not download image at URL '{0}' because of error: {1}.", banner.BannerUrl, www.error);
                    banner.DownloadState = Banner.DownloadStates.Failed;
                }
                else
                {
                    // The version file is written only after a successful download, so a failed
                    // download is retried on the next refresh.
                    File.WriteAllText(banner.VersionPath, banner.Version.ToString());
                    banner.DownloadState = Banner.DownloadStates.Successful;
                }
            }
            else
            {
                banner.DownloadState = Banner.DownloadStates.Successful;
            }
        }
                
        public void SetStatisticView(Banner banner)
        {
            SetStatistic(banner, "VIEW");
        }

        public void SetStatisticClick(Banner banner)
        {
            SetStatistic(banner, "CLICK");
        }

        public void OpenBannerUrl(Banner banner)
        {
            if (banner.AdvertisingLink != null)
            {
                Application.OpenURL(banner.AdvertisingLink);
            }

            // StartCoroutine runs the flush up to its first yield, so when a pending file exists
            // its post claims postJsonCompleted before the click's post, which then waits its
            // turn.
            StartCoroutine(SubmitPendingStatistics());
            SetStatisticClick(banner);
        }

        public IEnumerator SubmitPendingStatistics()
        {
            if (submittingInProgress)
            {
                yield break;
            }

            submittingInProgress = true;

            var pendingStatisticsFilePath = Path.Combine(BaseDirectory, Path.Combine("BannerCache", "PendingStatistics.txt"));

            if (File.Exists(pendingStatisticsFilePath))
            {
                Log(LogType.Log, "Submitting pending staticstics");

                // Each line holds one JSON object appended by SubmitStatisticJson with a trailing
                // CRLF; ReadAllLines splits on those line endings.
                var fileContents = File.ReadAllLines(pendingStatisticsFilePath);
                var lineCount = fileContents.Length;

                var request = new object[lineCount];

                for (var i = 0; i < lineCount; i++)
                {
                    request[i] = JObject.Parse(fileContents[i]);
                }

                var requestJsonArray = new JArray(request);
                var json = SerializeJson(requestJsonArray);

                yield return StartCoroutine(SubmitStatisticJson(json, true));
            }

            submittingInProgress = false;
        }

        protected void OnGetBannerConfigIntervalElapsed()
        {
            if (GetBannerConfigIntervalElapsed != null) GetBannerConfigIntervalElapsed(this, EventArgs.Empty);
        }

        private void SetStatistic(Banner banner, string tag)
        {            
            var requestArguments = new Dictionary<string, object>
            {
                { "Tag", tag },
                { "GameId", GameID },
                { "BannerId", banner.BannerId },
                { "Url", banner.AdvertisingLink },
                { "Ocurred", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) }
            };

            StartCoroutine(SubmitStatisticJson(SerializeJson(requestArguments), false));
        }

        private IEnumerator SubmitStatisticJson(string request, bool isMultipleRequest)
        {
            // A single statistic goes to the base endpoint and a batch goes to its "/Multiple"
            // path.
            yield return StartCoroutine(PostJson("http://banner-service.example/api/Statistic" + (isMultipleRequest ? "/Multiple" : ""), request, true));

            var resultArray = jsonObj as JArray;
            var resultElement = resultArray != null ? resultArray[0] : null;
            var resultField = resultElement != null ? resultElement["Success"] : null;
            // Success counts only when jsonObj is a JSON array whose first element has a boolean
            // "Success" field that is true, so [{"Success":true}] succeeds, while a bare object or
            // a missing or null reply counts as failure.
            var success = resultField != null && resultField.Type == JTokenType.Boolean && (bool)resultField;
            Log(LogType.Log, "Json Post returned with result: {0}", success);

            // A batch deletes the pending file only on success and leaves it for a later retry on
            // failure. A single statistic is appended to that file only on failure.
            if (isMultipleRequest)
            {
                if (success)
                {
                    Log(LogType.Log, "Cache was sent to server. Deleting cache.");
                    File.Delete(Path.Combine(Path.Combine(BaseDirectory, "BannerCache"), "PendingStatistics.txt"));
                }
            }
            else if (!success)
            {
                Log(LogType.Log, "Request failed. Caching and retrying later.");
                File.AppendAllText(Path.Combine(Path.Combine(BaseDirectory, "BannerCache"), "PendingStatistics.txt"), request + "\r\n");
            }

            yield return null;
        }
                
        private IEnumerator PostJson(string url, string postString, bool isForStatistic)
        {
            // Polls once per frame until the current post clears the flag; this serialises all
            // posts so that jsonObj belongs to one request at a time.
            while (!postJsonCompleted)
            {
                Log(LogType.Log, "Waiting for PostJson");
                yield return null;
            }
            
            Log(LogType.Log, "Posting Json to URL: {0}", url);            
            postJsonCompleted = false;            
            // Cleared so that a caller never reads the previous request's reply when this one
            // fails.
            jsonObj = null;

            var request = (HttpWebRequest)WebRequest.Create(url);
            var data = Encoding.UTF8.GetBytes(postString);

            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = data.Length;
            request.Credentials = new NetworkCredential(Username, Password);
            // Sends the credentials with the first request instead of waiting for an
            // authentication challenge.
            request.PreAuthenticate = true;
            
            IAsyncResult asyncResult;
            try
            {
                asyncResult = request.BeginGetRequestStream(null, null);
            }
            catch (Exception ex)
            {
                Log(LogType.Warning, "Unable to create request. Exception: {0}", ex);                
                hasBanner = false;                
                postJsonCompleted = true;
                yield break;
            }

            // Yields each frame rather than blocking, so Unity keeps running while the request
            // stream opens.
            while (!asyncResult.IsCompleted)
            {
                yield return null;
            }

            try
            {
                using (var stream = request.EndGetRequestStream(asyncResult))
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Warning, "Unable to create request. Exception: {0}", ex);
                hasBanner = false;
                postJsonCompleted = true;
                yield break;
            }
            

            // Waits for the response coroutine; a null webResponse afterwards is treated as a
            // failed request.
            yield return StartCoroutine(jsonWebAsync.GetResponse(request));
            
            var response = jsonWebAsync.requestState.webResponse;
            if (response == null)
            {
                Log(LogType.Warning, "Response failed.");
                postJsonCompleted = true;
                yield break;
            }
            
            // postJsonCompleted is set only after the reply has been handled, so waiting posts
            // cannot overwrite jsonObj before this one finishes.
            BuildJsonBanner(response, isForStatistic);            
            
            postJsonCompleted = true;
        }

        /// <summary>
        /// Formats each of the 16 hash bytes as two lowercase hex digits, giving a 32-character
        /// string; the same URL always maps to the same cache file name.
        /// </summary>
        internal static String ComputeMD5(string str)
        {
            var md5 = MD5.Create();
            var buffer = md5.ComputeHash(Encoding.UTF8.GetBytes(str));

            var hash = "";
            for (var i = 0; i < buffer.Length; i++)
            {
                hash += buffer[i].ToString("x2");
            }

            return hash;
        }
        

        private static string SerializeJson(object json)
        {
            using (var stream = new MemoryStream())
            {
                // Disposing the writer flushes it into the memory stream; ToArray still returns
                // the bytes after the stream is closed.
                using (var sWriter = new StreamWriter(stream))
                {
                    Log(LogType.Log, "Serializing Json: {0}", json);
                    serializer.Serialize(sWriter, json);
                }

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static IEnumerator DownloadWWW(WWW www, string path)
        {
            yield return www;

            if (!string.IsNullOrEmpty(www.error)) yield break;

            try
            {
                File.WriteAllBytes(path, www.bytes);
            }
            catch (Exception e)
            {
                Log(LogType.Error, "Could not write png to disk. Path: {0}; Error: {1}", path, e);
                // Rethrown after logging, so a disk write failure stops the RefreshBanner
                // coroutine before any state is recorded.
                throw;
            }
        }

        protected static void Log(LogType type, string format, params object[] args)
        {
            // Unity's LogType order is Error, Assert, Warning, Log, Exception, so the default
            // threshold of Error lets every message through, while a threshold of Log passes only
            // Log messages. An Assert or Exception that passes the filter reaches the default
            // branch and throws.
            if (Logging && type >= LogType)
            {
                switch (type)
                {
                    case LogType.Error:
                        Debug.LogError(string.Format(format, args));
                        break;
                    case LogType.Warning:
                        Debug.LogWarning(string.Format(format, args));
                        break;
                    case LogType.Log:
                        Debug.Log(string.Format(format, args));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("type", type, null);
                }
            }
        }        
    }

    public class Banner
    {
        /// <summary>
        /// Required is an alias of Downloading, and both equal zero, so a new Banner starts in that
        /// state until RefreshBanner sets it.
        /// </summary>
        public enum DownloadStates { Downloading, Required = Downloading, Successful, Failed }

        /// <summary>
        /// Must be set before ImagePath or VersionPath are read, since both take BaseDirectory from
        /// it.
        /// </summary>
        internal BannerApi BannerApi;

        public string BannerId { get; set; }
        public string BannerUrl { get; set; }
        public string AdvertisingLink { get; set; }
        public int Version { get; set; }

        public string ImagePath
        {
            // The image and its version file share the MD5 of BannerUrl as their name, in separate
            // Banners and Versions folders.
            get { return Path.Combine(Path.Combine(Path.Combine(BannerApi.BaseDirectory, "BannerCache"), "Banners"), BannerApi.ComputeMD5(BannerUrl) + ".png"); }
        }

        public DownloadStates DownloadState { get; set; }

        /// <summary>
        /// True only after a download finished or the cached image was found to be current.
        /// </summary>
        public bool ImageDownloaded { get { return DownloadState == DownloadStates.Successful; } }

        internal string VersionPath
        {
            get { return Path.Combine(Path.Combine(Path.Combine(BannerApi.BaseDirectory, "BannerCache"), "Versions"), BannerApi.ComputeMD5(BannerUrl) + ".txt"); }
        }        
    }
    
    /// <summary>
    /// This class represent the current status of the current HTTP request
    /// </summary>
    public class RequestState
    {
        /// Holds Initialized HttpWebRequest
        public HttpWebRequest webRequest;

        /// Holds the response from the HttpWebRequest
        public HttpWebResponse webResponse;

        /// Holds the error message of the request.
        public String errorMessage;

        /// This is the default constructor.
        public RequestState()
        {
            // Initialize the HttpWebRequest and HttpWebResponse to NULL
            webRequest = null;
            webResponse = null;

            // Initialize the error message to NULL
            errorMessage = null;
        }
    }
}

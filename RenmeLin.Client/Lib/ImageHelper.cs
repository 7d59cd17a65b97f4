/*
 * Resolves an alert image URI for each country code and memoizes the first result per lower-cased
 * code. A download is tried first and stored to disk through CacheManager, then a Resource
 * compiled into this assembly, then a default asset. Init warms the cache by starting GetAlert for
 * each country. GetAlert also replaces a cached file URI with the default when that file no longer
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using RenmeLin.Common;
using RenmeLin.Models;

namespace RenmeLin.Client.Lib
{
    public class ImageHelper
    {
        /// <summary>
        /// Created on the first GetInstance call and reused afterwards.
        /// </summary>
        private static ImageHelper singletonInstance;

        static ImageHelper()
        {
        }

        /// <summary>
        /// Values are either absolute file URIs from CacheManager or relative pack URIs for bundled
        /// assets.
        /// </summary>
        private readonly Dictionary<string, Uri> _alertCache = new Dictionary<string, Uri>();

        public static Uri DefaultImageUri
        {
            get { return new Uri("/RenmeLin.Client;component/Assets/alert_happy.png", UriKind.Relative); }
        }

        public static ImageHelper GetInstance()
        {
            if (singletonInstance == null)
            {
                singletonInstance = new ImageHelper();
            }
            return singletonInstance;
        }

        /// <summary>
        /// The returned tasks are not awaited, so Init returns before the downloads complete.
        /// </summary>
        public void Init(IEnumerable<Country> countries)
        {
            foreach (Country country in countries)
            {
                GetAlert(country.Code);
            }
        }

        public async Task<Uri> GetAlert(string country)
        {
            try
            {
                // The lower-cased code is used for the cache key and for all three URL and
                // resource templates.
                country = country.ToLowerInvariant();
                if (!_alertCache.ContainsKey(country))
                {
                    var alert = await GetAlertFromWeb(country);
                    if (alert == null)
                    {
                        alert = GetAlertLocal(country);
                    }
                    if (alert == null)
                    {
                        alert = DefaultImageUri;
                    }
                    // Checked again because the await lets another call for the same code store an
                    // entry first, and Add throws on a duplicate key.
                    if (!_alertCache.ContainsKey(country))
                    {
                        _alertCache.Add(country, alert);
                        Logger.Log(string.Format("Country: {0} - {1}", country, alert.ToString()));
                    }
                }
            }
            catch { }
            var uri = _alertCache[country];
            // A downloaded file may have been deleted since it was cached. The default is returned
            // for that call, but the stale file URI stays in the cache, so this check runs on
            // every call.
            if (uri.IsAbsoluteUri && uri.IsFile)
            {
                if (!File.Exists(uri.LocalPath))
                {
                    uri = DefaultImageUri;
                }
            }
            return uri;
        }
        const string ALERT_URL = "https://alerts.example/windows_images/alert_{0}.png";
        const string ALERT_LOCAL = "/RenmeLin.Client;component/assets/alert_{0}.png";
        /// <summary>
        /// ALERT_ASSET is matched against the keys of the assembly's ".g" resource set, and
        /// ALERT_LOCAL is the pack path to the same file: for example, "us" gives
        /// "assets/alert_us.png" and "/RenmeLin.Client;component/assets/alert_us.png".
        /// </summary>
        const string ALERT_ASSET = "assets/alert_{0}.png";

        private async Task<Uri> GetAlertFromWeb(string country)
        {
            try
            {
                var url = string.Format(ALERT_URL, country);
                var request = (HttpWebRequest)WebRequest.Create(url);

                // An unknown length arrives as -1 and makes the MemoryStream constructor throw, so
                // null is returned and the bundled asset is tried.
                using (var response = await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (var memoryStream = new MemoryStream((int)response.ContentLength))
                {
                    responseStream.CopyTo(memoryStream);
                    var cache = memoryStream.ToArray();
                    // CacheManager stores the bytes and returns a file name, which is turned into
                    // an absolute file URI.
                    var filename = CacheManager.GetInstance().Add(cache);
                    return new Uri(filename, UriKind.Absolute);
                }
            }
            catch (Exception)
            {

            }
            // Reached after any failure, such as a network error, an error status or a bad length,
            // so the caller falls back to the bundled asset.
            return null;
        }

        private Uri GetAlertLocal(string country)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            
            if (ResourceExists(assembly, string.Format(ALERT_ASSET, country)))
            {
                return new Uri(string.Format(ALERT_LOCAL, country), UriKind.Relative);
            }
            return null;
        }

        private bool ResourceExists(Assembly assembly, string resourcePath)
        {
            return GetResourcePaths(assembly).Contains(resourcePath);
        }

        /// <summary>
        /// Yields the keys of the "&lt;assembly name&gt;.g" resource set for the current culture.
        /// Because this is an iterator, the finally block runs when enumeration ends or when
        /// Contains disposes the enumerator after a match.
        /// </summary>
        private IEnumerable<object> GetResourcePaths(Assembly assembly)
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            var resourceName = assembly.GetName().Name + ".g";
            var resourceManager = new System.Resources.ResourceManager(resourceName, assembly);

            try
            {
                // With tryParents set to true, the lookup falls back to neutral-culture resources
                // when no culture-specific set exists.
                var resourceSet = resourceManager.GetResourceSet(culture, true, true);
                foreach (System.Collections.DictionaryEntry resource in resourceSet)
                {
                    yield return resource.Key;
                }
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }
        }
    }
}

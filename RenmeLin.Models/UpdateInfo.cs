/*
 * Data-contract record of an update: version text, a URL and a LocalPath that is set after
 * construction.
 */
using System;
using System.Runtime.Serialization;

namespace RenmeLin.Models
{
    [DataContract(Name = "UpdateInfo")]
    [KnownType(typeof(string))]
    public class UpdateInfo
    {
        [DataMember]
        public string Version
        {
            get;
            set;
        }

        [DataMember]
        public string Url
        {
            get;
            set;
        }

        [DataMember]
        public string LocalPath
        {
            get;
            set;
        }

        public UpdateInfo(string version, string url)
        {
            Version = version;
            Url = url;
        }

        /// <summary>
        /// True only when both version strings parse and this one is strictly greater. For example,
        /// "2.1" against "2.0.5" is true, while equal versions or an unparsable string on either
        /// side give false.
        /// </summary>
        public bool IsNewer(UpdateInfo info)
        {
            bool result = false;
            System.Version thisVersion;
            System.Version otherVersion = null;

            // TryParse sets the out value to null on failure, and the null checks below rely on
            // that.
            System.Version.TryParse(Version, out thisVersion);
            System.Version.TryParse(info.Version, out otherVersion);

            if (thisVersion != null && otherVersion != null && thisVersion > otherVersion)
                result = true;

            return result;
        }
    }
}

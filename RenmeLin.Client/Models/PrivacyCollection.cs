/*
 * Tallies tracking traffic by kind: AddStreamData sends each StreamData by its Category to the
 * analytics, ads or social counters, and social entries are split further by URL substring.
 * Analytics, ads and unmatched social entries also keep one PrivacyItem per distinct Text in the
 * three Dict collections. The Last views return the ten most recently modified items. The
 * constructor creates those collections and subscribes to their changes so the Last views refresh.
 * The three StreamData lists are never created here, so they must be assigned from outside before
 * AddStreamData can trim them.
 */
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.ObjectModel;
using System.Linq;

using RenmeLin.Common;
using RenmeLin.Maintenance;
using RenmeLin.Models;

namespace RenmeLin.Client.Models
{
    /// <summary>
    /// The collection of infos the user want to know about its data privacy
    /// </summary>
    public class PrivacyCollection : ModelBase
    {
        /// <summary>
        /// These names are passed to RaisePropertyChanged and must match the property names
        /// exactly, or bindings never see the change.
        /// </summary>
        public const string PropertyNbFacebook = "NbFacebook";
        public const string PropertyNbGooglePlus = "NbGooglePlus";
        public const string PropertyNbTwitter = "NbTwitter";
        public const string PropertyNbLinkedIn = "NbLinkedIn";
        public const string PropertyNbOtherSocial = "NbOtherSocial";
        public const string PropertyNbAnalytics = "NbAnalytics";
        public const string PropertyNbAdvertising = "NbAdvertising";

        public const string PropertyOtherSocialCollection = "OtherSocialCollection";
        public const string PropertyAnalyticsCollection = "AnalyticsCollection";
        public const string PropertyAdvertisingCollection = "AdvertisingCollection";

        public const string PropertyDictAnalytics = "DictAnalytics";
        public const string PropertyLastDictAnalytics = "LastDictAnalytics";

        public const string PropertyDictAdvertising = "DictAdvertising";
        public const string PropertyLastDictAdvertising = "LastDictAdvertising";

        public const string PropertyDictOtherSocial = "DictOtherSocial";
        public const string PropertyLastDictOtherSocial = "LastDictOtherSocial";

        private int _nbFacebook;
        private int _nbGooglePlus;
        private int _nbTwitter;
        private int _nbLinkedin;
        private int _nbOtherSocial;
        private int _nbAnalytics;
        private int _nbAdvertising;

        /// <summary>
        /// These lists stay null until assigned from outside; AddStreamData only trims them and
        /// never adds to them.
        /// </summary>
        private ObservableCollection<StreamData> _otherSocialCollection;
        private ObservableCollection<StreamData> _analyticsCollection;
        private ObservableCollection<StreamData> _advertisingCollection;
        /// <summary>
        /// These hold per-Text tallies; the constructor creates them and hooks their
        /// CollectionChanged.
        /// </summary>
        private ObservableCollection<PrivacyItem> _dictAnalytics;
        private ObservableCollection<PrivacyItem> _dictAdvertising;
        private ObservableCollection<PrivacyItem> _dictOtherSocial;

        /// <summary>
        /// This is the page size for the Last views; the trimming in AddStreamData uses its own
        /// literal 10.
        /// </summary>
        public int Take { get { return 10; } }
        /// <summary>
        /// Like every setter below, it raises a notification only when the value differs, so Clear
        /// setting an already zero counter raises nothing.
        /// </summary>
        public int NbFacebook
        {
            get { return _nbFacebook; }
            set
            {
                if (_nbFacebook != value)
                {
                    _nbFacebook = value;
                    RaisePropertyChanged(PropertyNbFacebook);
                }
            }
        }

        public int NbGooglePlus
        {
            get { return _nbGooglePlus; }
            set
            {
                if (_nbGooglePlus != value)
                {
                    _nbGooglePlus = value;
                    RaisePropertyChanged(PropertyNbGooglePlus);
                }
            }
        }

        public int NbTwitter
        {
            get { return _nbTwitter; }
            set
            {
                if (_nbTwitter != value)
                {
                    _nbTwitter = value;
                    RaisePropertyChanged(PropertyNbTwitter);
                }
            }
        }

        public int NbLinkedIn
        {
            get { return _nbLinkedin; }
            set
            {
                if (_nbLinkedin != value)
                {
                    _nbLinkedin = value;
                    RaisePropertyChanged(PropertyNbLinkedIn);
                }
            }
        }

        public int NbOtherSocial
        {
            get { return _nbOtherSocial; }
            set
            {
                if (_nbOtherSocial != value)
                {
                    _nbOtherSocial = value;
                    RaisePropertyChanged(PropertyNbOtherSocial);
                }
            }
        }

        public int NbAnalytics
        {
            get { return _nbAnalytics; }
            set
            {
                if (_nbAnalytics != value)
                {
                    _nbAnalytics = value;
                    RaisePropertyChanged(PropertyNbAnalytics);
                }
            }
        }

        public int NbAdvertising
        {
            get { return _nbAdvertising; }
            set
            {
                if (_nbAdvertising != value)
                {
                    _nbAdvertising = value;
                    RaisePropertyChanged(PropertyNbAdvertising);
                }
            }
        }

        /// <summary>
        /// Assigning a new list raises the property change, but no CollectionChanged handler is
        /// attached to it.
        /// </summary>
        public ObservableCollection<StreamData> OtherSocialCollection
        {
            get { return _otherSocialCollection; }
            set
            {
                if (_otherSocialCollection != value)
                {
                    _otherSocialCollection = value;
                    RaisePropertyChanged(PropertyOtherSocialCollection);
                }
            }
        }

        public ObservableCollection<StreamData> AnalyticsCollection
        {
            get { return _analyticsCollection; }
            set
            {
                if (_analyticsCollection != value)
                {
                    _analyticsCollection = value;
                    RaisePropertyChanged(PropertyAnalyticsCollection);
                }
            }
        }

        public ObservableCollection<StreamData> AdvertisingCollection
        {
            get { return _advertisingCollection; }
            set
            {
                if (_advertisingCollection != value)
                {
                    _advertisingCollection = value;
                    RaisePropertyChanged(PropertyAdvertisingCollection);
                }
            }
        }

        /// <summary>
        /// The Last view is derived from this collection, so replacing it raises both names. The
        /// CollectionChanged handler is attached only to the instance the constructor creates.
        /// </summary>
        public ObservableCollection<PrivacyItem> DictAnalytics
        {
            get { return _dictAnalytics; }
            set
            {
                if (_dictAnalytics != value)
                {
                    _dictAnalytics = value;
                    RaisePropertyChanged(PropertyDictAnalytics);
                    RaisePropertyChanged(PropertyLastDictAnalytics);
                }
            }
        }

        /// <summary>
        /// Each read sorts again by LastModification, newest first, and keeps the first Take items.
        /// With 12 items it yields the 10 latest, and ties keep insertion order. Reading while
        /// DictAnalytics is null throws.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PrivacyItem> LastDictAnalytics
        {
            get
            {
                return DictAnalytics.OrderByDescending(a => a.LastModification).Take(Take);
            }
        }

        public ObservableCollection<PrivacyItem> DictAdvertising
        {
            get { return _dictAdvertising; }
            set
            {
                if (_dictAdvertising != value)
                {
                    _dictAdvertising = value;
                    RaisePropertyChanged(PropertyDictAdvertising);
                    RaisePropertyChanged(PropertyLastDictAdvertising);
                }
            }
        }

        /// <summary>
        /// This works the same way as LastDictAnalytics, over the advertising tallies.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PrivacyItem> LastDictAdvertising
        {
            get
            {
                return DictAdvertising.OrderByDescending(a => a.LastModification).Take(Take);
            }
        }
        
        public ObservableCollection<PrivacyItem> DictOtherSocial
        {
            get { return _dictOtherSocial; }
            set
            {
                if (_dictOtherSocial != value)
                {
                    _dictOtherSocial = value;
                    RaisePropertyChanged(PropertyDictOtherSocial);
                    RaisePropertyChanged(PropertyLastDictOtherSocial);
                }
            }
        }

        /// <summary>
        /// This works the same way as LastDictAnalytics, over the other-social tallies.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PrivacyItem> LastDictOtherSocial
        {
            get
            {
                return DictOtherSocial.OrderByDescending(a => a.LastModification).Take(Take);
            }
        }

        /// <summary>
        /// Assigning through the setters raises notifications. The handlers are attached after
        /// assignment, to these exact instances.
        /// </summary>
        public PrivacyCollection()
        {
            DictAnalytics = new ObservableCollection<PrivacyItem>();
            DictAdvertising = new ObservableCollection<PrivacyItem>();
            DictOtherSocial = new ObservableCollection<PrivacyItem>();

            DictAnalytics.CollectionChanged += DictAnalytics_CollectionChanged;
            DictAdvertising.CollectionChanged += DictAdvertising_CollectionChanged;
            DictOtherSocial.CollectionChanged += DictOtherSocial_CollectionChanged;
        }

        /// <summary>
        /// Clearing fires a CollectionChanged reset, which the handlers turn into Last-view
        /// notifications. The StreamData lists are left untouched.
        /// </summary>
        public void Clear()
        {
            if (DictAnalytics != null)
            {
                DictAnalytics.Clear();
            }
            if (DictAdvertising != null)
            {
                DictAdvertising.Clear();
            }
            if (DictOtherSocial != null)
            {
                DictOtherSocial.Clear();
            }
            NbAdvertising = 0;
            NbAnalytics = 0;
            NbFacebook = 0;
            NbGooglePlus = 0;
            NbLinkedIn = 0;
            NbOtherSocial = 0;
            NbTwitter = 0;
        }

        /// <summary>
        /// Any add, remove or reset makes bindings query LastDictOtherSocial again. A Count change
        /// on an existing item fires nothing here, which is why AddStreamData raises it explicitly.
        /// </summary>
        void DictOtherSocial_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(PropertyLastDictOtherSocial);
        }

        /// <summary>
        /// This is the advertising counterpart of the handler above.
        /// </summary>
        void DictAdvertising_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(PropertyLastDictAdvertising);
        }

        /// <summary>
        /// This is the analytics counterpart of the handler above.
        /// </summary>
        void DictAnalytics_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
           RaisePropertyChanged(PropertyLastDictAnalytics);
        }

        /// <summary>
        /// The Category match is exact and case-sensitive. Any other category changes no counter
        /// and trims nothing. A null data throws before the switch.
        /// </summary>
        public void AddStreamData(StreamData data)
        {
            ObservableCollection<StreamData> collectionToReduce = null;
            // Only the analytics, ads and other-social paths set collectionToReduce; the four
            // named networks only bump a counter.
            switch (data.Category)
            {
                case "analytics" :
                    NbAnalytics++;
                    collectionToReduce = AnalyticsCollection;

                    // A linear search by exact Text keeps one PrivacyItem per distinct Text.
                    var c = DictAnalytics.FirstOrDefault(b => b.Text == data.Text); //On met à jour
                    if (c != null)
                    {
                        // For example, a second analytics entry with the same Text raises this
                        // Count from 1 to 2. Changing Count does not fire CollectionChanged, so
                        // the Last view is notified by hand on the next line.
                        c.Count++;
                        RaisePropertyChanged(PropertyLastDictAnalytics);
                    }
                    else
                    {
                        // Add fires CollectionChanged, and the handler then raises
                        // LastDictAnalytics, so no explicit notification is needed here.
                        c = new PrivacyItem(data.Text, 1);
                        DictAnalytics.Add(c);
                    }
            
                    Logger.Log(string.Format("Analytics {0}: {1}", data.Text, c.Count));
                    break;
                case "ads":
                    NbAdvertising++;
                    collectionToReduce = AdvertisingCollection;

                    // This is the same find-or-create tally as the analytics case, over
                    // DictAdvertising.
                    var a = DictAdvertising.FirstOrDefault(b => b.Text == data.Text); //On met à jour
                    if (a != null)
                    {
                        a.Count++;
                        RaisePropertyChanged(PropertyLastDictAdvertising);
                    }
                    else
                    {
                        a = new PrivacyItem(data.Text, 1);
                        DictAdvertising.Add(a);
                    }
            
                    Logger.Log(string.Format("Ads {0}: {1}", data.Text, a.Count));
             
                    break;
                case "social":
                    // The checks are ordered, case-sensitive substring tests, and the first match
                    // wins. A URL containing both "facebook" and "twitter" counts only as
                    // Facebook, and any URL containing "google" counts as Google. A null Url
                    // throws here.
                    if (data.Url.Contains("facebook"))
                    {
                        NbFacebook++;
                        Logger.Log(string.Format("Facebook: {0}", NbFacebook));
                    }
                    else if (data.Url.Contains("twitter"))
                    {
                        NbTwitter++;
                        Logger.Log(string.Format("Twitter: {0}", NbTwitter));
                    }
                    else if (data.Url.Contains("google"))
                    {
                        NbGooglePlus++;
                        Logger.Log(string.Format("Google: {0}", NbGooglePlus));
                    }
                    else if (data.Url.Contains("linkedin"))
                    {
                        NbLinkedIn++;
                        Logger.Log(string.Format("Linkedin: {0}", NbLinkedIn));
                    }
                    else
                    {
                        // Only social URLs that match none of the four names reach the per-Text
                        // tally.
                        NbOtherSocial++;
                        collectionToReduce = OtherSocialCollection;

                        // This is the same find-or-create tally as the analytics case, over
                        // DictOtherSocial.
                        var social = DictOtherSocial.FirstOrDefault(b => b.Text == data.Text); //On met à jour
                        if (social != null)
                        {
                            social.Count++;
                            RaisePropertyChanged(PropertyLastDictOtherSocial);
                        }
                        else
                        {
                            social = new PrivacyItem(data.Text, 1);
                            DictOtherSocial.Add(social);
                        }

                        Logger.Log(string.Format("OtherSocial {0}: {1}", data.Text, social.Count));
                    }
                    break;
            }

            // The stream lists are not created in the constructor, so a null one is skipped. While
            // a list holds more than ten items, the item past the tenth is removed.
            if (collectionToReduce != null)
            {
                while (collectionToReduce.Count > 10)
                {
                    // Removing index 10 each pass keeps the first ten items in their order. With
                    // 13 items, three passes remove the items at original positions 10, 11 and 12.
                    collectionToReduce.RemoveAt(10);
                }
            }
        }
    }
}

/*
 * Drives a panel of privacy counters, two expandable lists (analytics and advertising) and four
 * per-network filter toggle buttons, all bound to a PrivacyCollection that is taken from
 * DataContext when the control loads. Loaded fixes the scroll area's minimum and maximum heights,
 * subscribes to the collection's change events and registers the Messenger handlers, so the
 * handlers here that read the collection depend on it having run. Opening or closing a list goes
 * through LaunchCollectionAnimation, which resizes the list, caps the grid row and sends
 * MainWindow the distance to shift by. Each toggle flips a local flag, dims its button and sends
 * the new state to the API, and the reply is only logged.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenmeLin.Api;
using RenmeLin.Client.Lib;
using RenmeLin.Client.Models;
using RenmeLin.Common;
using RenmeLin.Models;

namespace RenmeLin.Client.Views.UserControls
{
    /// <summary>
    /// Interaction logic for Privacy.xaml
    /// </summary>
    public partial class Privacy : UserControl
    {
        /// <summary>
        /// Pixel height given to each list row, so a list of n items is set to 37 × n.
        /// </summary>
        private int _privacyItemHeight = 37;
        /// <summary>
        /// Number of extra rows the scroll area may grow by before grid row 1 is capped.
        /// </summary>
        private int _nbVisiblePrivacyItem = 4;
        /// <summary>
        /// These two flags track which list is expanded, and the click handlers keep at most one of
        /// them true. That rule is what stops OnAnalyticsClick and OnAdvertisingClick from calling
        /// each other without end.
        /// </summary>
        private bool _analyticsOpen = false;
        private bool _advertisingOpen = false;
        private double _maxScrollHeight;
        private double _minScrollHeight;
        PrivacyCollection collection;

        public Privacy()
        {
            InitializeComponent();
            this.Loaded += Privacy_Loaded;
        }

        private void Privacy_Loaded(object sender, RoutedEventArgs e)
        {
            // The minimum is the scroll area's height as first laid out, and the maximum allows
            // four more rows: with a measured 100 the maximum is 100 + 4 × 37 = 248.
            _minScrollHeight = scroll.ActualHeight;
            _maxScrollHeight = _minScrollHeight + _privacyItemHeight * _nbVisiblePrivacyItem;
            // DataContext must already be a PrivacyCollection here, because the subscriptions
            // below dereference it.
            collection = this.DataContext as PrivacyCollection;

            collection.PropertyChanged += collection_PropertyChanged;
            collection.DictAnalytics.CollectionChanged += DictAnalytics_CollectionChanged;

            collection.DictAdvertising.CollectionChanged += DictAdvertising_CollectionChanged;

            // CheckBeginInvokeOnUI runs SetFilters at once when already on the UI thread and
            // queues it on the dispatcher otherwise, since SetFilters writes to buttons.
            Messenger.Default.Register<FilterSet>(this, (param) =>
            {
                GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    SetFilters(param);
                });
            });

            // "MESS_PRIVACY_CLOSE" collapses both lists to zero height, returns both buttons to
            // their closed state and clears both flags. Any other string is ignored.
            Messenger.Default.Register<string>(this, (param) =>
            {
                switch (param)
                {
                    case "MESS_PRIVACY_CLOSE":
                        LaunchCollectionAnimation(lstAdvertising, 0);
                        LaunchCollectionAnimation(lstAnalytics, 0);
                        VisualStateManager.GoToState(btnAdvertising, "PrivacyClosed", true);
                        VisualStateManager.GoToState(btnAnalytics, "PrivacyClosed", true);
                        _analyticsOpen = false;
                        _advertisingOpen = false;
                        break;
                }
            });
        }

        /// <summary>
        /// Maps each count property to its counter control and passes true to UpdateCounter.
        /// "NbGooglePlus" and any unknown name change nothing.
        /// </summary>
        private void collection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "NbAnalytics":
                    ucAnalytics.UpdateCounter(collection.NbAnalytics, true);
                    break;

                case "NbAdvertising":
                    ucAdvertising.UpdateCounter(collection.NbAdvertising, true);
                    break;

                case "NbFacebook":
                    ucNbFacebook.UpdateCounter(collection.NbFacebook, true);
                    break;

                case "NbLinkedIn":
                    ucNbLinkedin.UpdateCounter(collection.NbLinkedIn, true);
                    break;

                case "NbTwitter":
                    ucNbTwitter.UpdateCounter(collection.NbTwitter, true);
                    break;

                case "NbGooglePlus":
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// While the advertising list is open, its height follows the dictionary only up to
        /// collection.Take entries. Past that count the list keeps its last height.
        /// </summary>
        private void DictAdvertising_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_advertisingOpen && collection.DictAdvertising.Count <= collection.Take)
            {
                LaunchCollectionAnimation(lstAdvertising, collection.DictAdvertising.Count);
            }
        }

        /// <summary>
        /// Same rule as the advertising handler, applied to the analytics list.
        /// </summary>
        private void DictAnalytics_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_analyticsOpen && collection.DictAnalytics.Count <= collection.Take)
            {
                LaunchCollectionAnimation(lstAnalytics, collection.DictAnalytics.Count);
            }
        }

        /// <summary>
        /// Whether the list opens or closes is decided by its current height being 0, not by
        /// _analyticsOpen. An open advertising list is closed first by replaying its click. Nothing
        /// happens while the analytics dictionary is null or empty, and the opened height counts
        /// LastDictAnalytics items rather than DictAnalytics items.
        /// </summary>
        private void OnAnalyticsClick(object sender, RoutedEventArgs e)
        {
            if (_advertisingOpen)
            {
                OnAdvertisingClick(sender, e);
            }

            if (collection != null && collection.DictAnalytics != null && collection.DictAnalytics.Count > 0)
            {
                if (lstAnalytics.Height == 0)
                {
                    LaunchCollectionAnimation(lstAnalytics, collection.LastDictAnalytics.Count());
                    VisualStateManager.GoToState(btnAnalytics, "PrivacyOpen", true);
                    _analyticsOpen = true;
                }
                else
                {
                    LaunchCollectionAnimation(lstAnalytics, 0);
                    VisualStateManager.GoToState(btnAnalytics, "PrivacyClosed", true);
                    _analyticsOpen = false;
                }
            }
        }

        /// <summary>
        /// Mirror of OnAnalyticsClick for the advertising list: it closes an open analytics list
        /// first and sizes the list from LastDictAdvertising.
        /// </summary>
        private void OnAdvertisingClick(object sender, RoutedEventArgs e)
        {
            if (_analyticsOpen)
            {
                OnAnalyticsClick(sender, e);
            }

            if (collection != null && collection.DictAdvertising != null && collection.DictAdvertising.Count > 0)
            {
                if (lstAdvertising.Height == 0)
                {
                    LaunchCollectionAnimation(lstAdvertising, collection.LastDictAdvertising.Count());
                    VisualStateManager.GoToState(btnAdvertising, "PrivacyOpen", true);
                    _advertisingOpen = true;
                }
                else
                {
                    LaunchCollectionAnimation(lstAdvertising, 0);
                    VisualStateManager.GoToState(btnAdvertising, "PrivacyClosed", true);
                    _advertisingOpen = false;
                }
            }
        }

        /// <summary>
        /// Each filter flag starts true, shown as full opacity, until SetFilters overwrites it.
        /// </summary>
        bool isFacebook = true;
        /// <summary>
        /// The flag flips before the request, so the button shows the new state at once: opacity 1
        /// when on, 0.6 when off. A new client is built per click and given the user and password
        /// restored by Utils.SafeRestore. The continuation only writes a log entry and never
        /// touches controls or the flag.
        /// </summary>
        private void OnFacebookClick(object sender, RoutedEventArgs e)
        {
            isFacebook = !isFacebook;
            btnFacebook.Opacity = (isFacebook) ? 1 : 0.6;
            RenmeLinClient api = new RenmeLinClient();
            var task = api.SetSingleFilter(isFacebook, "facebook", Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"));

            task.ContinueWith((taskResult) =>
            {
                // The nested Result holds the reply. On success the log shows the filter value
                // carried in the reply, not the local flag. A faulted or cancelled task, or a null
                // reply, logs the failure message instead.
                if (task.Status == TaskStatus.RanToCompletion && task.Result.Result != null)
                {
                    Logger.Log("filter facebook enabled " + task.Result.Result.Filters.IsFacebook, Logger.LogType.VPN_EVENT);
                }
                else
                {
                    Logger.Log("filter facebook failed to set", Logger.LogType.VPN_EVENT);
                }
            });
        }

        bool isTwitter = true;
        /// <summary>
        /// Same flow as OnFacebookClick with the "twitter" filter name.
        /// </summary>
        private void OnTwitterClick(object sender, RoutedEventArgs e)
        {
            isTwitter = !isTwitter;
            btnTwitter.Opacity = (isTwitter) ? 1 : 0.6;
            RenmeLinClient api = new RenmeLinClient();
            var task = api.SetSingleFilter(isTwitter, "twitter", Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"));

            task.ContinueWith((taskResult) =>
            {
                if (task.Status == TaskStatus.RanToCompletion && task.Result.Result != null)
                {
                    Logger.Log("filter twitter enabled " + task.Result.Result.Filters.IsTwitter, Logger.LogType.VPN_EVENT);
                }
                else
                {
                    Logger.Log("filter twitter failed to set", Logger.LogType.VPN_EVENT);
                }
            });
        }

        bool isGooglePlus = true;
        /// <summary>
        /// Same flow as the other toggles, except that opacity is applied to the clicked button
        /// itself rather than to a named field.
        /// </summary>
        private void OnGooglePlusClick(object sender, RoutedEventArgs e)
        {
            isGooglePlus = !isGooglePlus;
            ((Button)sender).Opacity = (isGooglePlus) ? 1 : 0.6;
            RenmeLinClient api = new RenmeLinClient();
            var task = api.SetSingleFilter(isGooglePlus, "googleplus", Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"));
            task.ContinueWith((taskResult) =>
            {
                if (task.Status == TaskStatus.RanToCompletion && task.Result.Result != null)
                {
                    Logger.Log("filter googleplus enabled " + task.Result.Result.Filters.IsGooglePlus, Logger.LogType.VPN_EVENT);
                }
                else
                {
                    Logger.Log("filter googleplus failed to set", Logger.LogType.VPN_EVENT);
                }
            });
        }

        bool isLinkedIn = true;
        /// <summary>
        /// Same flow as OnFacebookClick with the "linkedin" filter name.
        /// </summary>
        private void OnLinkedInClick(object sender, RoutedEventArgs e)
        {
            isLinkedIn = !isLinkedIn;
            btnLinkedIn.Opacity = (isLinkedIn) ? 1 : 0.6;
            RenmeLinClient api = new RenmeLinClient();
            var task = api.SetSingleFilter(isLinkedIn, "linkedin", Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"));

            task.ContinueWith((taskResult) =>
            {
                if (task.Status == TaskStatus.RanToCompletion && task.Result.Result != null)
                {
                    Logger.Log("filter linkedin enabled " + task.Result.Result.Filters.IsLinkedin, Logger.LogType.VPN_EVENT);
                }
                else
                {
                    Logger.Log("filter linkedin failed to set", Logger.LogType.VPN_EVENT);
                }
            });
        }

        /// <summary>
        /// Copies all four flags from the FilterSet, then updates the opacity of btnFacebook,
        /// btnTwitter and btnLinkedIn.
        /// </summary>
        public void SetFilters(FilterSet filterSet)
        {
            isFacebook = filterSet.IsFacebook;
            isTwitter = filterSet.IsTwitter;
            isLinkedIn = filterSet.IsLinkedin;
            isGooglePlus = filterSet.IsGooglePlus;

            btnFacebook.Opacity = (isFacebook) ? 1 : 0.6;
            btnTwitter.Opacity = (isTwitter) ? 1 : 0.6;
            btnLinkedIn.Opacity = (isLinkedIn) ? 1 : 0.6;
        }

        /// <summary>
        /// The order matters because GetGridMaxLength measures the scroll area from the list
        /// heights that SetCollectionHeight has just assigned. The offset is delivered only to
        /// recipients of type MainWindow.
        /// </summary>
        private void LaunchCollectionAnimation(ItemsControl lst, int count)
        {
            double pushOffset = SetCollectionHeight(lst, count);
            gridRoot.RowDefinitions[1].MaxHeight = GetGridMaxLength();
            Messenger.Default.Send<double, MainWindow>(pushOffset);
        }

        /// <summary>
        /// Caps grid row 1 at the maximum once the lists push the modelled scroll height past it.
        /// Otherwise it removes the cap by setting PositiveInfinity.
        /// </summary>
        private double GetGridMaxLength()
        {
            if (GetScrollHeight() > _maxScrollHeight)
            {
                return _maxScrollHeight;
            }
            else
            {
                return double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Returns how far the content changes size within the cap, then applies the new height.
        /// Example with min 100, max 248 and the other list closed: opening 3 items from height 0
        /// gives new 111 and predicted 211 ≤ 248, so the push is 111. Opening 6 items gives
        /// predicted 322 &gt; 248, so the push is only 248 − 100 = 148. Closing those 6 gives
        /// predicted 100, and because 322 already exceeds 248, the push is 100 − 248 = −148,
        /// undoing it.
        /// </summary>
        private double SetCollectionHeight(ItemsControl lst, int count)
        {
            double pushOffset = 0;

            double newHeight = _privacyItemHeight * count;
            double heightOffset = newHeight - lst.Height;

            double predictedScrollHeight = GetScrollHeight() + heightOffset;
            if (predictedScrollHeight <= _maxScrollHeight)
            {
                bool isMoreThanMax = GetScrollHeight() - _maxScrollHeight > 0;
                if (isMoreThanMax)
                {
                    pushOffset = predictedScrollHeight - _maxScrollHeight;
                }
                else
                {
                    pushOffset = heightOffset;
                }
            }
            else
            {
                // When the scroll height is already above the maximum and still growing,
                // overOffset is negative and the push stays 0.
                double overOffset = _maxScrollHeight - GetScrollHeight();
                if (overOffset >= 0)
                {
                    pushOffset = overOffset;
                }
            }

            lst.Height = newHeight;
            return pushOffset;
        }

        private double GetCollectionsHeight()
        {
            // Adds the assigned Height of every ItemsControl that FindVisualChildren returns under
            // scroll, so both lists count.
            return scroll.FindVisualChildren<ItemsControl>().Sum((a) => a.Height);
        }

        private double GetScrollHeight()
        {
            // The height is computed as the loaded height plus the list heights, not read from
            // layout, so it is current as soon as a list's Height is assigned.
            return GetCollectionsHeight() + _minScrollHeight;
        }
    }
}

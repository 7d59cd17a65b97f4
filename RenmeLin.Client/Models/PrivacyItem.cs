/*
 * Bindable item pairing a text with a count and the time the count last changed; each setter
 * raises its notification only when the value actually differs.
 */
using System;
using RenmeLin.Models;

namespace RenmeLin.Client.Models
{
    public class PrivacyItem : ModelBase
    {
        public const string PropertyText = @"Text";
        private string _text;
        public string Text
        {
            get { return _text; }
            set
            {
                if (_text != value)
                {
                    _text = value;
                    RaisePropertyChanged(PropertyText);
                }
            }
        }
        public const string PropertyCount = @"Count";
        private int _count;
        public int Count
        {
            get { return _count; }
            set
            {
                if (_count != value)
                {
                    _count = value;
                    RaisePropertyChanged(PropertyCount);
                    // A real change of Count also stamps the local time, which raises a second
                    // notification for LastModification.
                    LastModification = DateTime.Now;
                }
            }
        }

        public const string PropertyLastModification = @"LastModification";
        private DateTime _lastModification;
        public DateTime LastModification
        {
            get { return _lastModification; }
            set
            {
                if (_lastModification != value)
                {
                    _lastModification = value;
                    RaisePropertyChanged(PropertyLastModification);
                }
            }
        }

        public PrivacyItem(string text, int count)
        {
            Text = text;
            Count = count;
            // Needed when count is 0: the field already holds 0, so the Count setter sees no
            // change and sets no time; for a non-zero count this just stamps it again.
            LastModification = DateTime.Now;
        }
    }

    
}

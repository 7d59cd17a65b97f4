using System.ComponentModel;

namespace RenmeLin.Models
{
    /// <summary>
    /// Base of the bindable models; callers raise only when a value really changed. It carries no
    /// data contract, so VPNServer crosses WCF as a plain type.
    /// </summary>
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SocialCam.ViewModels
{
    /// <summary>
    /// Base of the view models: change notification for bindings and a Dispose that derived view
    /// models extend.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Without an argument the name of the calling property is raised.
        /// </summary>
        public void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Drops every binding listener, so a disposed view model no longer updates the views.
        /// </summary>
        public virtual void Dispose()
        {
            PropertyChanged = null;
        }
    }
}

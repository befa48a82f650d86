using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace SocialCam.ViewModels
{
    /// <summary>
    /// The in-app message list (MyTostMessage): each message stays for its seconds, or until it or
    /// the list is tapped.
    /// </summary>
    public class MyTostMessageViewModel : ViewModelBase
    {
        /// <summary>
        /// Height of one row; the list grows with its messages up to MAX_ROWS of them.
        /// </summary>
        private const int ROW_HEIGHT = 36;
        private const int MAX_ROWS = 5;

        public ObservableCollection<MyTostMessageItem> Infos { get; } = new ObservableCollection<MyTostMessageItem>();

        public bool IsVisible { get { return Infos.Count > 0; } }

        public double Height { get { return Math.Min(Infos.Count, MAX_ROWS) * ROW_HEIGHT; } }

        public ICommand AllClearMsgCmd
        {
            get
            {
                return new Command(obj =>
                {
                    Infos.Clear();
                    ListChanged();
                });
            }
        }

        /// <summary>
        /// Shows msg for tsec seconds with the icon of its type, newest on top.
        /// </summary>
        public void AddMessage(string msg, int tsec, InfoType type)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var item = new MyTostMessageItem { Message = msg, InfoTypeValue = (int)type };
                item.ClearMsgCmd = new Command(obj => Remove(item));
                Infos.Insert(0, item);
                ListChanged();
                Device.StartTimer(TimeSpan.FromSeconds(tsec), () =>
                {
                    Remove(item);
                    return false;
                });
            });
        }

        private void Remove(MyTostMessageItem item)
        {
            if (Infos.Remove(item))
                ListChanged();
        }

        private void ListChanged()
        {
            RaisePropertyChanged("IsVisible");
            RaisePropertyChanged("Height");
        }
    }

    /// <summary>
    /// One message of the list; InfoTypeValue is its InfoType as a number.
    /// </summary>
    public class MyTostMessageItem
    {
        public string Message { get; set; }

        public int InfoTypeValue { get; set; }

        public ICommand ClearMsgCmd { get; set; }
    }
}

using System;
using System.Collections.ObjectModel;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Labs.Services.Media;

namespace SocialCam.ViewModels
{
    /// <summary>
    /// A picture of the gallery: taken here, picked from the phone or received in a chat. URL is
    /// its address on the image server once it is uploaded or downloaded.
    /// </summary>
    public class ImageViewModel : ViewModelBase
    {
        private readonly byte[] thumbnail;
        private bool isOnMultiSelect;
        private string recivedByText;

        /// <summary>
        /// Raised by a picture whose IsOnMultiSelect changes.
        /// </summary>
        public static event EventHandler OnMultiSelected;

        /// <summary>
        /// thumbnail is the small JPEG the strips show.
        /// </summary>
        public ImageViewModel(MediaFile mediaFile, string takenBy, byte[] thumbnail)
        {
            ThisMediaFile = mediaFile;
            TakenBy = takenBy;
            this.thumbnail = thumbnail;
            DevicePath = mediaFile.Path;
            ID = Guid.NewGuid();
        }

        public Guid ID { get; set; }

        public string URL { get; set; }

        public string DevicePath { get; set; }

        public MediaFile ThisMediaFile { get; private set; }

        /// <summary>
        /// Such as "jpg".
        /// </summary>
        public string FileExtension { get { return Path.GetExtension(DevicePath).TrimStart('.'); } }

        public string TakenBy { get; private set; }

        public ImageSource MyImage { get { return ImageSource.FromStream(() => ThisMediaFile.Source); } }

        public ImageSource MyThumbnailImage { get { return ImageSource.FromStream(() => new MemoryStream(thumbnail)); } }

        /// <summary>
        /// Turn of the picture on screen, in degrees.
        /// </summary>
        public double Rotatation { get; set; }

        /// <summary>
        /// The picture's box in the gallery strip.
        /// </summary>
        public View UI { get; set; }

        public bool IsOnMultiSelect
        {
            get { return isOnMultiSelect; }
            set
            {
                if (isOnMultiSelect != value)
                {
                    isOnMultiSelect = value;
                    RaisePropertyChanged();
                    OnMultiSelected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool IsRemoved { get; set; }

        /// <summary>
        /// True while the picture is being shared.
        /// </summary>
        public bool IsBusy { get; set; }

        /// <summary>
        /// How far sharing has come, such as "Sharing..." or "Shared with...".
        /// </summary>
        public string RecivedByText
        {
            get { return recivedByText; }
            set { recivedByText = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// The chats the picture went to.
        /// </summary>
        public ObservableCollection<ImageReceiver> Receivers { get; } = new ObservableCollection<ImageReceiver>();

        public void AddReceiver(string id, string name, bool isGroup)
        {
            Receivers.Add(new ImageReceiver { ID = id, Name = name });
        }
    }

    /// <summary>
    /// A chat a picture went to; ID is the chat's Id.
    /// </summary>
    public class ImageReceiver : ViewModelBase
    {
        private bool isAcknowledge;

        public string ID { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Whether the receiver has confirmed the picture: its receipt came back.
        /// </summary>
        public bool IsAcknowledge
        {
            get { return isAcknowledge; }
            set { isAcknowledge = value; RaisePropertyChanged(); }
        }
    }
}

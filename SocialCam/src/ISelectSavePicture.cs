/*
 * Declares asynchronous picture services that build image view models from media files or device
 * paths, plus clipboard, saving, multi-selection and resizing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SocialCam.ViewModels;
using Xamarin.Forms.Labs.Services.Media;

namespace SocialCam
{
    public interface ISelectSavePicture
    {      
        bool SetTextInClipBoard(String value);
        Task SavePictureToDisk(string Url, IMessageItem rMsgVM);

        Task<List<MediaFile>> SelectMultipleFiles();
        /// <summary>
        /// The overloads resize raw bytes by quality, or resize a media file to a height and width.
        /// </summary>
        Task<byte[]> Resizer(byte[] imageBytes, int quality);
        Task<byte[]> Resizer(MediaFile ThisMediaFile, int height, int width);

        Task<ImageViewModel> ProcessImage(MediaFile ThisMediaFile, string TakenBy, bool isCameraCalled);        
        Task<ImageViewModel> LoadImage(String DevicePath);
    }
}

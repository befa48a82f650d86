/*
 * Copies text to the clipboard, downloads an image into the DCIM folder, and turns image files
 * into ImageViewModel objects with a small JPEG thumbnail. A download flows from the public
 * SavePictureToDisk through the WebClient completion handler into the private overload. That
 * overload writes the file, asks the media scanner to index it and, when a message item is given,
 * runs ProcessImage and hands the result to MainViewModel. ProcessImage corrects the EXIF
 * rotation, then builds the thumbnail with a two-pass bitmap decode sized by
 * CalculateInSampleSize. FileByteStream keeps image bytes in memory so that each MediaFile can
 * open fresh read streams over them.
 */
using SocialCam.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms.Labs.Services.Media;
using Android.Support.V4.App;
using Android.Content;
using Xamarin.Forms;
using Android.Net;
using Java.IO;
using Android.Graphics;
using System.Net;
using Android.OS;

namespace SocialCam.Droid
{
    public class SelectSavePicture : ISelectSavePicture
    {
        /// <summary>
        /// Sets value as plain text with an empty label, and returns false instead of throwing if
        /// getting the clipboard or setting the clip fails.
        /// </summary>
        public bool SetTextInClipBoard(string value)
        {
            try
            {
                var clipboard = (ClipboardManager)Forms.Context.GetSystemService(Context.ClipboardService);
                clipboard.PrimaryClip = ClipData.NewPlainText("", value);
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Starts a background download of the full-size image. The file is saved and processed
        /// later, in the completion handler.
        /// </summary>
        public async Task SavePictureToDisk(string MainUrl, IMessageItem rMsgVM)
        {
            try
            {
                // Removes every "_thumb" from the URL, so ".../a_thumb.jpg" becomes ".../a.jpg"
                // and the full-size image is fetched.
                string downloadUrl = MainUrl.Replace("_thumb", "");
                System.Uri url = new System.Uri(downloadUrl);
                WebClient webClient = new WebClient();

                webClient.DownloadDataCompleted += (s, e) =>
                {
                    try
                    {
                        byte[] bytes = e.Result;
                        // The extension is that of the URL's path, e.g. "…/p.jpeg?v=1" gives
                        // "jpeg".
                        string ext = System.IO.Path.GetExtension(url.AbsolutePath).TrimStart('.');
                        // Names the file SOR_ plus the local time down to milliseconds, then the
                        // extension. A path without an extension leaves ext empty, so the name
                        // ends in a dot.
                        string filename = "SOR_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "." + ext;
                      
                        SavePictureToDisk(filename, bytes, rMsgVM, MainUrl);
                    }
                    catch (Exception ex)
                    {
                        // A failed or cancelled download is told to the user.
                        MainViewModel.Instance.ToastMessageCommand.Execute(ex.GetBaseException().Message);
                    }
                };
                webClient.DownloadDataAsync(url);

                // Returns after a brief delay without waiting for the download, so the outcome is
                // seen only through the completion handler.
                await Task.Delay(10);
            }
            catch { }
        }
        /// <summary>
        /// Writes the bytes to the root of DCIM, overwriting any file with the same name, and
        /// broadcasts a media scan so gallery apps list the file. All exceptions are written to the
        /// console.
        /// </summary>
        private async void SavePictureToDisk(string filename, byte[] imageData, IMessageItem rMsgVM, string Url)
        {
            var path = System.IO.Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDcim).AbsolutePath,  filename);
            try
            {
                var c = Forms.Context;
                System.IO.File.WriteAllBytes(path, imageData);
                    Intent mediaScanIntent = new Intent(Intent.ActionMediaScannerScanFile);
                    mediaScanIntent.SetData(Android.Net.Uri.FromFile(new Java.IO.File(path)));
                c.SendBroadcast(mediaScanIntent);

                // Only when a message item is given is the image also turned into a view model.
                // Its ID is copied from the item, and URL is the original URL, still containing
                // any "_thumb".
                if (rMsgVM!=null)
                {
                    // The MediaFile reads from the bytes already downloaded rather than re-reading
                    // the file just written.
                    var nst = new FileByteStream(imageData);
                    var newMediaFile = new Xamarin.Forms.Labs.Services.Media.MediaFile(path, () => { return nst.OpenStreamForReadAsync(); });

                    var newImage = await ProcessImage(newMediaFile, rMsgVM.Title2, false);
                    newImage.ID = rMsgVM.ID;
                    newImage.URL = Url;
                    OnImageSaved(newImage, rMsgVM);
                }
              
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
            }
           
        }
        private void OnImageSaved(ImageViewModel newImage, IMessageItem rMsgVM)
        {
            // MainViewModel.OnImageSaved runs on a thread pool thread, not on the caller's thread.
            Task.Run(() =>
            {
                    MainViewModel.Instance.OnImageSaved(newImage, rMsgVM);
            });
        }
        public Task<List<Xamarin.Forms.Labs.Services.Media.MediaFile>> SelectMultipleFiles()
        {
            return null;
        }
        /// <summary>
        /// Decodes the bytes and re-encodes them as JPEG at the given quality (0 to 100), keeping
        /// the pixel size. ToArray still works after Close on a MemoryStream.
        /// </summary>
        public async Task<byte[]> Resizer(byte[] imageBytes, int quality)
        {
            var img = BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
            using (var stream = new MemoryStream())
            {
                await img.CompressAsync(Bitmap.CompressFormat.Jpeg, quality, stream);
                stream.Close();
                imageBytes = stream.ToArray();
            };
            return imageBytes;
        }
        /// <summary>
        /// Reads the whole media source into memory, then decodes twice. The first pass uses
        /// InJustDecodeBounds only to fill OutWidth and OutHeight. The second uses the power-of-two
        /// sample size, so the bitmap stays near the requested size before it is re-encoded as JPEG
        /// at quality 100.
        /// </summary>
        public async Task<byte[]> Resizer(Xamarin.Forms.Labs.Services.Media.MediaFile mf, int requiredWidth, int requiredHeight)
        {
            byte[] ret = new byte[10];
            try
            {
                byte[] imageBytes;
                using (var stream = new MemoryStream())
                {
                    mf.Source.CopyTo(stream);
                    imageBytes = stream.ToArray();
                    var _quality = CalcQuality(stream.Length);
                }
                var options = new BitmapFactory.Options { InJustDecodeBounds = true };
                await BitmapFactory.DecodeByteArrayAsync(imageBytes, 0, imageBytes.Length, options);
                options.InSampleSize = CalculateInSampleSize(options, requiredWidth, requiredHeight);
                options.InJustDecodeBounds = false;
                var img = await BitmapFactory.DecodeByteArrayAsync(imageBytes, 0, imageBytes.Length, options);
                using (var stream = new MemoryStream())
                {
                    await img.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, stream);// 100
                    stream.Close();
                    ret = stream.ToArray();
                };

                return ret;
            }
            catch
            {
                // On any failure the result is the ten-byte zero-filled array created at the
                // start, not null.
                return ret;
            }
        }      
        /// <summary>
        /// Same two-pass decode as the MediaFile overload, but starting from bytes already in
        /// memory. ProcessImage uses it for rotated images.
        /// </summary>
        async Task<byte[]> Resizer(byte[] imageBytes, int requiredWidth, int requiredHeight)
        {
            byte[] ret = new byte[10];
            try
            {
                var _quality = CalcQuality(imageBytes.Length);


                var options = new BitmapFactory.Options { InJustDecodeBounds = true };

                await BitmapFactory.DecodeByteArrayAsync(imageBytes, 0, imageBytes.Length, options);
                options.InSampleSize = CalculateInSampleSize(options, requiredWidth, requiredHeight);

                options.InJustDecodeBounds = false;
                var img = await BitmapFactory.DecodeByteArrayAsync(imageBytes, 0, imageBytes.Length, options);
                using (var stream = new MemoryStream())
                {
                    await img.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, stream);// 100
                    stream.Close();
                    ret = stream.ToArray();
                };

                return ret;
            }
            catch
            {
                return ret;
            }
        }
        /// <summary>
        /// Doubles the sample size while both half dimensions, divided by it, still exceed the
        /// request, and returns 1 when the image already fits. For example, 4000x3000 with 170x170
        /// requested gives halves 2000 and 1500, which pass at 1, 2, 4 and 8. At 16, 1500/16 =
        /// 93.75 stops the loop, so the result is 16 and the decode is about 250x187.
        /// </summary>
        public static int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            float height = options.OutHeight;
            float width = options.OutWidth;
            double inSampleSize = 1D;

            if (height > reqHeight || width > reqWidth)
            {
                int halfHeight = (int)(height / 2f);
                int halfWidth = (int)(width / 2f);

                while (halfHeight / inSampleSize > reqHeight && halfWidth / inSampleSize > reqWidth)
                {
                    inSampleSize *= 2D;
                }
            }

            return (int)inSampleSize;
        }

        /// <summary>
        /// Builds the view model from a possibly rotated image. With no rotation, the original file
        /// and a thumbnail of it are used. Otherwise the rotated bitmap is encoded as JPEG and
        /// wrapped in a new MediaFile with the same path, the thumbnail is made from those bytes,
        /// and the original MediaFile is disposed. A media scan is broadcast only when
        /// isCameraCalled is true.
        /// </summary>
        public async Task<ImageViewModel> ProcessImage(Xamarin.Forms.Labs.Services.Media.MediaFile ThisMediaFile, string TakenBy, bool isCameraCalled)
        {
            var bmp = await RotateImage(ThisMediaFile);
            Xamarin.Forms.Labs.Services.Media.MediaFile mediaFile;
            byte[] tbytes;
            if (bmp == null)
            {
                mediaFile = ThisMediaFile;
                tbytes = await Resizer(ThisMediaFile, 170, 170);
            }
            else
            {
                var imgData = await GetBytes(bmp);
                tbytes = await Resizer(imgData, 170, 170);
                var nst = new FileByteStream(imgData);
                mediaFile = new Xamarin.Forms.Labs.Services.Media.MediaFile(ThisMediaFile.Path, () => { return nst.OpenStreamForReadAsync(); });
                ThisMediaFile.Dispose();
            }
            if (isCameraCalled)
            {
                BroadCast(mediaFile.Path);
            }

            return new ImageViewModel(mediaFile, TakenBy, tbytes);
        }

        /// <summary>
        /// Returns null when the file does not exist. Otherwise the whole file is read into memory
        /// once and processed with an empty TakenBy and no media scan.
        /// </summary>
        public async Task<ImageViewModel> LoadImage(string DevicePath)
        {
            ImageViewModel imageViewModel = null;
            if (System.IO.File.Exists(DevicePath))
            {
                var nst = new FileByteStream(DevicePath);
                var mediaFile = new Xamarin.Forms.Labs.Services.Media.MediaFile(DevicePath, () => { return nst.OpenStreamForReadAsync(); });
                imageViewModel = await ProcessImage(mediaFile, "", false);
            }
            return imageViewModel;
        }

        /// <summary>
        /// Returns a rotated bitmap only for EXIF orientation values 6, 3 and 8, turning them by
        /// 90, 180 and 270 degrees. Any other value, a failed decode or any exception yields null,
        /// which ProcessImage treats as no rotation needed.
        /// </summary>
        private async Task<Bitmap> RotateImage(Xamarin.Forms.Labs.Services.Media.MediaFile ThisMediaFile)
        {
            try
            {
                int orientation = (int)ThisMediaFile.Exif.Orientation;

                int? angle = null;
                switch (orientation)
                {
                    case 6:
                        angle = 90;
                        break;
                    case 3:
                        angle = 180;
                        break;
                    case 8:
                        angle = 270;
                        break;
                }
                if (angle != null)
                {
                    var img = await getBitmapImage(ThisMediaFile);
                    if (img != null)
                    {
                        return rotateImage(img, angle.Value);
                    }

                }
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Fully decodes the media source, and returns null if reading or decoding throws.
        /// </summary>
        private async Task<Bitmap> getBitmapImage(Xamarin.Forms.Labs.Services.Media.MediaFile ThisMediaFile)
        {
            Bitmap img = null;
            try
            {
                byte[] bytes;
                using (var stream = new MemoryStream())
                {
                    ThisMediaFile.Source.CopyTo(stream);
                    bytes = stream.ToArray();
                }
                var options = new BitmapFactory.Options();
                options.InJustDecodeBounds = false;
                img = await BitmapFactory.DecodeByteArrayAsync(bytes, 0, bytes.Length, options);
                bytes = null;
            }
            catch { }
            return img;
        }
        /// <summary>
        /// The source bitmap is recycled, so the caller must use only the returned one. Passing
        /// true for filter smooths the rotated pixels.
        /// </summary>
        private static Bitmap rotateImage(Bitmap img, int degree)
        {
            Matrix matrix = new Matrix();
            matrix.PostRotate(degree);
            Bitmap rotatedImg = Bitmap.CreateBitmap(img, 0, 0, img.Width, img.Height, matrix, true);
            img.Recycle();
            return rotatedImg;
        }
        /// <summary>
        /// Encodes as JPEG at quality 100, so a rotated image is always stored as JPEG bytes,
        /// whatever its original format.
        /// </summary>
        private async Task<byte[]> GetBytes(Bitmap image)
        {
            var stream = new MemoryStream();
            await image.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, stream);
            stream.Close();
            return stream.ToArray();
        }
        /// <summary>
        /// Maps a byte length to a JPEG quality by size in megabytes: up to 2 MB gives 100, under 5
        /// MB gives 90, and anything larger gives 60. For example, 3,145,728 bytes is 3 MB and
        /// gives 90.
        /// </summary>
        private int CalcQuality(long len)
        {
            float filesize= len / 1024f / 1024f;

            if (filesize <= 2)
            {
                return 100;
            }
            if (filesize < 5)
            {
                return 90;
            }
            return 60;
        }

        /// <summary>
        /// Without a path, writes to DCIM/Camera as SOC_ plus a millisecond timestamp and .jpg,
        /// encoded as JPEG at quality 100. The bitmap is recycled afterwards, so it must not be
        /// used again. Returns a MediaFile over the file's bytes, read once, or null on any
        /// failure.
        /// </summary>
        private async Task<Xamarin.Forms.Labs.Services.Media.MediaFile> SaveFile(Bitmap image, string filePath = "")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {    
                    var dir = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDcim).AbsolutePath + "/Camera";
                    
                    var filename = "SOC_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".jpg";
                    filePath = System.IO.Path.Combine(dir, filename);
                }

                var fileStream = new FileStream(filePath, FileMode.Create);
                await image.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, fileStream);
                fileStream.Close();

                image.Recycle();
                BroadCast(filePath);

                var nst = new FileByteStream(filePath);
                return new Xamarin.Forms.Labs.Services.Media.MediaFile(filePath, () => { return nst.OpenStreamForReadAsync(); });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the media scanner to index the file so that gallery apps show it.
        /// </summary>
        private void BroadCast(string filePath)
        {
            var mediaScanIntent = new Intent(Intent.ActionMediaScannerScanFile);
            var contentUri = Android.Net.Uri.FromFile(new Java.IO.File(filePath));
            mediaScanIntent.SetData(contentUri);
            Forms.Context.SendBroadcast(mediaScanIntent);
        }
    }

    /// <summary>
    /// Holds a whole image in a byte array. The path constructor reads the file at once, so later
    /// changes to the file are not seen.
    /// </summary>
    public class FileByteStream
    {
        byte[] FileByte = null;
        public FileByteStream(string filePath)
        {
            FileByte = System.IO.File.ReadAllBytes(filePath);
        }
        public FileByteStream(byte[] bytes)
        {

            FileByte = bytes;
        }
        /// <summary>
        /// Each call wraps the same array in a new non-resizable MemoryStream, so callers get
        /// independent positions without the bytes being copied.
        /// </summary>
        public Stream OpenStreamForReadAsync()
        {

            lock (this.FileByte.SyncRoot)
            {
                return new System.IO.MemoryStream(this.FileByte);
            }
        }
    }
}

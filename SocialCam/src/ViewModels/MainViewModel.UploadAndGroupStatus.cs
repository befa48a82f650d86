/*
 * Shares captured images and tells the hub which groups this phone is in. CheckInternet starts a
 * background upload only when a nearby user or social group is enabled. ResizeAndUpload either
 * sends the stream as it is or resizes it first through a platform service, and both paths end in
 * UploadImage, which posts a multipart form and turns the reply into a full URL. InitializeData
 * loads stored chats, attaches the change handler, refreshes the UI and then connects. When
 * SocialGroups changes, a new InfomGroup is built and sent by SendGroupStatus on Channel1, along
 * with bye notices for groups being left.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SignalR = Microsoft.AspNet.SignalR.Client;

using Xamarin.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SocialCam.Services;
using SocialCam.Helpers;
using SocialCam.ViewModels;
using SocialCam.Models;
using System.IO;

namespace SocialCam.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        private async void CheckInternet(ImageViewModel newImage)
        {
            // An image that is already sharing is skipped. IsBusy is set below and is never
            // cleared in this method.
            if (newImage.IsBusy)
                return;

            // With no enabled nearby user or group, the image stays local and its status text is
            // left unchanged.
            if (NearByUsers.Any(ss => ss.IsEnabled) || SocialGroups.Any(g => g.IsEnabled))
            {
                newImage.RecivedByText = "S...";
                newImage.IsBusy = true;

                // The stream read, the resize and the HTTP post run off the caller's thread.
                // Because this method is async void, upload exceptions never reach a caller.
                await Task.Run(() => ResizeAndUpload(newImage));
            }
        }

        private async Task ResizeAndUpload(ImageViewModel newImage, bool CheckSize = true)
        {
            Stream ms = newImage.ThisMediaFile.Source;
            // The size is measured in megabytes, so a 3,145,728-byte stream gives 3.0, which is
            // then compared with UPLOAD_SIZE_LIMIT.
            float filelength = ms.Length / 1024f / 1024f;
            // When CheckSize is false the length counts as 0, so the stream is uploaded unchanged
            // whatever its size.
            if (!CheckSize) filelength = 0;
            if (filelength <= UPLOAD_SIZE_LIMIT)
            {
                newImage.RecivedByText = "Sharing...";

                // On this path the status text stays "Sharing..." after the upload. Only the
                // resize path sets a final message.
                newImage.URL = await UploadImage(ms, newImage.FileExtension);
            }
            else
            {
                byte[] Image_Byte;
                using(MemoryStream m = new MemoryStream())
                {
                    // CopyTo reads from the stream's current position into a byte array, which is
                    // the form the resizer takes along with QualityValue.
                    ms.CopyTo(m);
                    Image_Byte = m.ToArray();
                }

                newImage.RecivedByText = "Sha...";
                var bit = await DependencyService.Get<ISelectSavePicture>().Resizer(Image_Byte, QualityValue);

                newImage.RecivedByText = "Sharing...";

                // The resized result goes through the same upload as an unresized stream.
                newImage.URL = await UploadImage(bit, newImage.FileExtension);
                // A null or blank URL is how UploadImage reports failure.
                newImage.RecivedByText = string.IsNullOrWhiteSpace(newImage.URL) ? "Sorry, problem sharing the image." : "Done.";
            }
        }

        public async Task<string> SendImg(byte[] image, string imgExt)
        {
            // Wraps the bytes in a stream so that byte-array callers share UploadImage's path and
            // get the same URL or null back.
            var ms = new MemoryStream(image);
            string url = await UploadImage(ms, imgExt);
            ms.Dispose();
            return url;
        }

        public async Task<string> UploadImage(Stream ms, string imgExt)
        {
            using (var hc = new HttpClient())
            {
                // The file name is the full phone plus the extension, so a phone x and "jpg" give
                // "x.jpg".
                var fileName = string.Format("{0}.{1}", MyInfo.FullPhone, imgExt);
                // A new GUID is sent as the AccessToken header on each request.
                hc.DefaultRequestHeaders.TryAddWithoutValidation("AccessToken", Guid.NewGuid().ToString());
                using (var formContent = new MultipartFormDataContent())
                {
                    string fileServer = "";
                    var fileContent = new StreamContent(ms);
                    formContent.Add(fileContent, 
                        "socialcam",
                        fileName);
                    
                    // Any exception from the post or from reading the reply is swallowed. This
                    // leaves fileServer empty, so the method returns null.
                    try
                    {
                        var rm = await hc.PostAsync(FILE_SERVER_LOC + "/api/soc/upload", formContent);
                        if (rm.IsSuccessStatusCode)
                        {
                            // The body is read only on a success status. Any other status also
                            // leaves fileServer empty.
                            fileServer = await rm.Content.ReadAsStringAsync();
                        }
                        rm.Dispose();
                    }
                    catch { 
                    }
                    // The caller's stream is disposed here, so it cannot be reused after the
                    // upload.
                    ms.Dispose();
                    fileContent.Dispose();
                    // A reply of "/a.jpg" becomes FILE_SERVER_LOC + "/a.jpg". An empty or blank
                    // reply gives null.
                    return !string.IsNullOrWhiteSpace(fileServer) ? 
                        FILE_SERVER_LOC + fileServer : null;
                }
            }
        }

        public Task InitializeData(int delayConnectServer = 2000)
        {
            return Task.Run(async () =>
            {
                await Task.Delay(50);
                // If loading fails, AllGroupsAndUsers and SocDic are left as they were.
                if (Dataloader.Load_AllEntities())
                {
                    AllGroupsAndUsers = new ObservableCollection<IChat>(Dataloader.AllGroupsAndUsers);
                    SocDic = Dataloader.SocDic;
                    await Task.Delay(50);
                }
                // A load that fails again keeps Reload offered, and only connects.
                else
                {
                    ConnectServer();
                    return;
                }
                
                // The handler is attached after the collection is replaced, so it is bound to the
                // loaded collection rather than the one it replaced; NearByUsers keeps the one the
                // start attached.
                AllGroupsAndUsers.CollectionChanged += AllGroupsAndUsers_CollectionChanged;
                
                await Task.Delay(100);
                // The property change and the ChatLoadFailed flag update bound UI, so they run on
                // the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    RaisePropertyChanged("AllGroupsAndUsers");
                    ChatLoadFailed = false;

                });
                // The search view model is handed the same collection instance that the handler is
                // attached to.
                ContactSearchVM.SetAllChat(AllGroupsAndUsers);
                // Connecting waits delayConnectServer milliseconds (2000 by default) after the
                // data is in place.
                await Task.Delay(delayConnectServer);
                ConnectServer();
            });
        }

        private void ContactInitError(Exception ex)
        {
            DisplayInAppToastMessage(string.Format("Failed to initialize contacts.{0}{1}",
                        Environment.NewLine, ex.Message), InfoType.contact);
        }

        private static readonly object _UsersLock = new object();
        private async void LetsSayHeyToAll(SocialCam.Models.MyInfo user)
        {
            var newUserJoinTheTable = await AddFriend(user);

            // Task.Run returns at once, so the lock guards only the scheduling of the send, not
            // the send itself.
            lock (_UsersLock)
            {
                if (newUserJoinTheTable == true)
                {
                    // send LetsSay to the new UserJoinTheTable
                    Task.Run(() =>
                    {
                        try
                        {
                            // letsSay holds the view model's own MyInfo object, so assigning
                            // InGroups also changes MyInfo itself.
                            InfomOne letsSay = new InfomOne() { MyInfo = MyInfo, ToConnectionId = user.MyConnectionId };
                            letsSay.MyInfo.InGroups = MyGroupIds.ToList();

                            // The hello goes out on Channel2 to the new user's connection id, and
                            // any failure is ignored.
                            Client.SendToServer("Channel2", JsonConvert.SerializeObject(letsSay));
                        }
                        catch
                        {

                        }
                    });
                }
            }
        }

        private async Task<bool> SendGroupStatus()
        {
            // Returns false without sending when the hub is not connected or no InfomGroup has
            // been built yet.
            if (IsConnected && MyInfomGroup != null)
            {
                MyInfomGroup.MyInfo.MyConnectionId = MyInfo.MyConnectionId;
                MyInfomGroup.MyInfo.InGroups = MyInfomGroup.AddMeToGroups;
                // ByeList is rebuilt on every call, so byes from an earlier send are not repeated.
                MyInfomGroup.ByeList = new List<DisconnectObj>();
                if (MyInfomGroup.RemoveFromGroups.Count > 0)
                {
                    // remove a group me from created groups
                    var removableFriend = NearByUsers.ToList();  // create more instance for using else query will be dead
                    foreach (var rGrpId in MyInfomGroup.RemoveFromGroups)
                    {
                        // For each group left, only the first nearby user found in that group gets
                        // a bye.
                        var removableConn = removableFriend.FirstOrDefault(a => a.InGroups.Contains(rGrpId));
                        if (removableConn != null)
                        {
                            DisconnectObj bye = new DisconnectObj()
                            {
                                ToConnId = removableConn.MyConnectionId,
                                RemoveConnId = MyInfo.MyConnectionId,
                                GroupId = rGrpId
                            };
                            MyInfomGroup.ByeList.Add(bye);  // go bye 

                            // remove nearby from view
                            RemoveFriend(bye.ToConnId, bye.GroupId);
                        }
                    }
                }

                // The whole InfomGroup, byes included, is sent on Channel1, and the server's bool
                // result is returned.
                return await Client.SendToServer<bool>("Channel1", JsonConvert.SerializeObject(MyInfomGroup));                
            }

            return false;
        }

        /// <summary>
        /// The groups listed are the groups this phone is in: on each change they become MyGroupIds
        /// and the groups to join on the hub, whose users are told hello there.
        /// </summary>
        private void SocialGroups_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // MyGroupIds is rebuilt from scratch on any kind of change, whether an add, a remove
            // or a reset.
            MyGroupIds.Clear();
            SocialGroups.ForEach(g => MyGroupIds.Add(g.Id));
            MyInfomGroup = new InfomGroup { MyInfo = MyInfo, AddMeToGroups = MyGroupIds.ToList() };
            // The send is not awaited, so its result and any exception are dropped by this
            // handler.
            SendGroupStatus().ConfigureAwait(false);
        }
    }
}

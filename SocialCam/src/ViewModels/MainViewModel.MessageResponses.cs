/*
 * Handles the chat's message traffic with the server: it sends an image the user captured, and
 * applies the server's lists of received, edited, deleted and undelivered messages to the chats in
 * AllGroupsAndUsers. It also moves a chat to the top of that list. Each handler is async void, so
 * it returns to its caller at its first await and then works in the background with short delays
 * between steps. Changes to the chats, toasts and bound properties are posted to the UI thread
 * through Device.BeginInvokeOnMainThread. Most errors end in a catch that either shows a toast or
 * does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SocialCam.Helpers;
using SocialCam.Models;
using SocialCam.Services;
using Xamarin.Forms;

namespace SocialCam.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Shows the image message in the chat at once, then uploads if needed and sends it to the
        /// server only once a URL exists. A failure is told to the user, as a missing URL is; the
        /// caller never sees an error.
        /// </summary>
        async void UpdateCapturedImageStatus(IChat tempSelectedEntity, ImageViewModel capturedImage, int delayInMilisec)
        {
            try
            {
				// The caller gets control back here, before TypedMessage is read and cleared.
				await Task.Delay (10);
				// Whitespace-only text is replaced by the Hash_SOC_IMG marker. TypedMessage is
				// then cleared so the next message starts empty.
				string message =  string.IsNullOrWhiteSpace(TypedMessage) ? Hash_SOC_IMG : TypedMessage;
				TypedMessage = string.Empty;
                var newMsgVM = new SentMsgViewModel
                    {
						ID = capturedImage.ID,
						SenderID = MyInfo.FullPhone, 
						Title2 = ME, 
						Header = "New Image", 
						Message = message, 
						DevicePath = capturedImage.DevicePath,
						BelongsTo = tempSelectedEntity

                    };
                    newMsgVM.UpdateImage(capturedImage);
                    // The message goes into the chat before any upload, so it appears at once with
                    // its local DevicePath and no Link.
                    Add_NewActivity_On_Entity(tempSelectedEntity, newMsgVM, true);

				await Task.Delay (delayInMilisec);
                // The upload runs only when the image has no URL yet. The second check below
                // covers an upload that still left URL empty.
                if (string.IsNullOrWhiteSpace (capturedImage.URL)) await ResizeAndUpload(capturedImage, true);
                if (string.IsNullOrWhiteSpace(capturedImage.URL))
                {
                    Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayInAppToastMessage("Sorry, problem sharing the image.", InfoType.info, 5);
							capturedImage.RecivedByText = string.Format("Sorry, problem sharing the image.");
                        });
                    return;
                }
                newMsgVM.Link = capturedImage.URL;
                 
                // Builds the wire payload as an anonymous object. CreatedDate is sent in UTC, and
                // IsGroupMsg is true only for chats whose Type is Group.
                var TextMsg = new
                {
                    Mid = newMsgVM.ID,
                    From = newMsgVM.SenderID,
					FromFirstName = MyInfo.FirstName,
                    Header = newMsgVM.Header,
                    Message = newMsgVM.Message,
                    Link = newMsgVM.Link,
                    CreatedDate = newMsgVM.CreatedDate.ToUniversalTime(),
                    IsGroupMsg = tempSelectedEntity.Type == ItemType.Group,
                    ReceiverID = tempSelectedEntity.Id
                };

                // The JSON string goes out on "ChannelM" with the SendMessage method.
                // ActivitPersist runs right after the send is started.
                Client.SendToServer("ChannelM", InvokMethod.SendMessage, null, JsonConvert.SerializeObject(TextMsg));
                tempSelectedEntity.ActivitPersist();

                Device.BeginInvokeOnMainThread(() =>
                    {
                        // Link was set earlier without a notification, so this raise lets the
                        // bound view show the image link.
                        newMsgVM.RaisePropertyChanged("Link");
                        capturedImage.AddReceiver(tempSelectedEntity.Id, tempSelectedEntity.Title, tempSelectedEntity is GroupViewModel);
						capturedImage.RecivedByText = "Shared with...";
                    });
            }
            catch (Exception ex)
            {
                Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayInAppToastMessage("Sorry, problem sharing the image.", InfoType.info, 5);
                        capturedImage.RecivedByText = string.Format("Sorry, problem sharing the image.");
                    });
            }
        }

        /// <summary>
        /// The status JSON is handled on the UI thread, and any exception it throws is discarded
        /// there.
        /// </summary>
        void ProcessResonseOnReceivedMsg(string json)
        {
            Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        OnReceivedMessageStatus(json);
                    }
                    catch (Exception ex)
                    {
                    }

                });
        }

        async void ProcessResonseOnEdittedMsg(string json)
        {
            await Task.Delay (500);
            // The payload is a JSON array of strings. Each string is a separate status, posted to
            // the UI thread as its own call.
            foreach(var item in JsonConvert.DeserializeObject<List<string>>(json))
            {
                Device.BeginInvokeOnMainThread(() =>
                    {
                        OnReceivedMessageStatus(item);
                    });
            }
        }

        async void ProcessResonseOnDeletedIM(string json)
        {
            try
            {
                var obj = JsonConvert.DeserializeObject<JObject >(json);
                // Parsing Mid as a Guid and then formatting it back gives the lowercase hyphenated
                // form used for the lookup. For example, "{ABC…}" with braces becomes "abc…"
                // without them.
                var messageID = Guid.Parse(obj.Property("Mid").Value.ToString());
                var queryID = obj.Property("RId").Value.ToString();
                // RId names the chat that holds the message, matched against the Id of each entry
                // in AllGroupsAndUsers.
                var thisChat = AllGroupsAndUsers.FirstOrDefault(s => s.Id == queryID);
                await Task.Delay(800);

                var msg = thisChat.GetThisActivity(messageID.ToString());
                // An ID that is not in the chat is ignored. Otherwise the message is removed, and
                // its text is shown and passed to CopyFormContentCmd.
                if (msg != null)
                {
                    thisChat.RemoveActivity(msg);
                    Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayInAppToastMessage(string.Format("This message cannot be sent{0}{1}{2}so deleted.", Environment.NewLine, msg.Message, Environment.NewLine), InfoType.delete, 5);
                            CopyFormContentCmd.Execute(msg.Message);
                        });
                }
            }
            catch { }
        }
         
        async void ProcessResonseOnRecMsg(string json)
        {
				// Each array entry is itself a JSON object string. Only entries with an RId
				// property are turned into messages.
				foreach (var item in JsonConvert.DeserializeObject<List<string>>(json))
				{
                    try
                    {
                        var fullJson = JsonConvert.DeserializeObject<JObject>(item);
                        if (fullJson.Property("RId") != null)
                        {
                            var rMsgVM = ProcessRecevicedMsgPacket(item, false);
                            if (rMsgVM != null)
                            {
                                var thisChat = rMsgVM.BelongsTo;
                                if (thisChat != null)
                                {
                                    // A message whose ID the chat already holds is skipped. This
                                    // continue also skips the 100 ms delay below.
                                    if (thisChat.Activities.Any(a=>a.ID==rMsgVM.ID)) continue;
                                    AttachReceivedMessage(rMsgVM);
                                }
                            }
                        }
                        await Task.Delay(100);
                    }
                    catch { }
				}
        }
         
        async void ProcessUnreachedMessages(string json)
        {
			try
			{
                var list = JsonConvert.DeserializeObject<List<string>>(json);
                Device.BeginInvokeOnMainThread(() =>
                    {
                        // The count includes every entry, even ones that later fail to parse or
                        // turn out to be duplicates.
                        DisplayInAppToastMessage(string.Format("You have {0} unread messages.", list.Count), InfoType.info, 5);
                    });
				var rReceivedMsgVmList = new List<ReceivedMsgViewModel>();

                foreach (var item in list)
				{
					try
					{
                        // Each packet is parsed before anything is attached, so the whole batch
                        // can be sorted first. A null result is kept in the list and skipped
                        // later.
                        rReceivedMsgVmList.Add(ProcessRecevicedMsgPacket(item,false));
					}
					catch(Exception ex)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                DisplayInAppToastMessage(string.Format("OnUnreached Message0: {0}", ex.Message), InfoType.info, 5);
                            });
					}
				} 

                // Sorts the batch oldest first by ReceivedOn. A null message or ReceivedOn sorts
                // before any value.
                foreach (var rMsgVM in rReceivedMsgVmList.OrderBy(a => a?.ReceivedOn))
				{
                        if (rMsgVM != null)
                        {
                            var thisChat = rMsgVM.BelongsTo;
                            // The duplicate check runs before posting to the UI thread. Unlike
                            // ProcessResonseOnRecMsg, this method still attaches a message whose
                            // BelongsTo is null.
                            if (thisChat != null && thisChat.Activities.Any(a => a.ID == rMsgVM.ID)) continue;
                            Device.BeginInvokeOnMainThread(() =>
                                {
                                    try
                                    {
                                        AttachReceivedMessage(rMsgVM);
                                    }
                                    catch (Exception ex)
                                    {
                                        Device.BeginInvokeOnMainThread(() =>
                                            {
                                                DisplayInAppToastMessage(string.Format("OnUnreached Message1: {0}", ex.Message), InfoType.info, 5);
                                            });
                                    }
                                });
                        }
                        // The 30 ms gap also runs after a null entry.
                        await Task.Delay(30);
				}

			}
			catch (Exception ex)
			{
               
			}
        }
  
		async void ShuffleList(IChat thisChat)
		{
			await Task.Delay (500);
            // The index is read here, before the move is posted to the UI thread.
            var fromPos = AllGroupsAndUsers.IndexOf(thisChat);
			// An index of 0 means the chat is already first, and -1 means it is not in the list;
			// both are skipped. For example, from index 3 the chat moves to 0, and the entries
			// that were at 0 to 2 shift down one place.
			if (fromPos > 0)
			{
				Device.BeginInvokeOnMainThread(() =>
                    {
                        AllGroupsAndUsers.Move(fromPos, 0);
                        // Every chat's IsOnTop is cleared before it is set on this chat, so only
                        // one chat is flagged.
                        AllGroupsAndUsers.ForEach(a => a.IsOnTop = false);
                        thisChat.IsOnTop = true;
                    });
			}
		}



    }
}

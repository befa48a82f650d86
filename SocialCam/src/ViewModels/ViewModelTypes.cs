/*
 * Declares callback delegates for location, broadcast, viewer and view-name changes, plus the
 * InfoType categories.
 */
using SocialCam.Views;
using System;
using Xamarin.Forms;
using XamarinMapExt;
using XamarinMapExt.Models;

namespace SocialCam.ViewModels
{
    /// <summary>
    /// Receives the current GPS location together with a custom map pin.
    /// </summary>
    public delegate void OnLocationChangedHandled(GpsLocation CurrentLocation, MyCustomPin MyPin);
    public delegate void OnBroadcastTriggerHandled(Boolean IsBroadCasting);
    public delegate void OnViewerAppearHandled(Boolean HasViewer);
    public delegate void OnViewChangedDelegate(String ViewName);

    /// <summary>
    /// none is the first member, so it is the default value of an unset InfoType.
    /// </summary>
    public enum InfoType
    {
        none,
        broadcast,
        camera,
        connection,
        contact,
        delete,
        image,
        imp,
        info,
        location,
        message,
        save
    };

}

/*
 * Handles taps on the group buttons: each handler pulses its button, then runs a command on the
 * shared MainViewModel instance.
 */
using Newtonsoft.Json;
using SocialCam.Models;
using SocialCam.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
    public partial class ChatManagementControl : ContentView
    {

        #region ADD or Delete New Groups
        /// <summary>
        /// Static, so a single lock object is shared by every ChatManagementControl instance.
        /// </summary>
        private static object _groupsLock = new object();

        #endregion



        #region New group button handlers

        private async void btnAddSocialCamGrp_Clicked(object sender, EventArgs e)
        {
            // Scales to 115% and back, 50 ms each; the command runs only after both awaits, about
            // 100 ms after the tap.
            await SocialcamGrpBtn.ScaleTo(1.15, 50, Easing.CubicInOut);
            await SocialcamGrpBtn.ScaleTo(1.0, 50, Easing.Linear);

            
            // Passes the literal "BUTTON" as the parameter, where the other two handlers pass the
            // sender.
            MainViewModel.Instance.AddSocialCamGrpCmd.Execute("BUTTON");

        }



        private async void btnEnterGroup_Clicked(object obj, EventArgs e)
        {
            await EnterGrpBtn.ScaleTo(1.15, 50, Easing.CubicInOut);

            await EnterGrpBtn.ScaleTo(1.0, 50, Easing.Linear);

            MainViewModel.Instance.EnterGroupCmd.Execute(obj);
        }


        private async void btnCreateGrp_Clicked(object obj, EventArgs e)
        {
            await CreateGrpBtn.ScaleTo(1.15, 50, Easing.CubicInOut);

            await CreateGrpBtn.ScaleTo(1.0, 50, Easing.Linear);

            MainViewModel.Instance.CreateGroupCmd.Execute(obj);

        }

        #endregion
    }
}

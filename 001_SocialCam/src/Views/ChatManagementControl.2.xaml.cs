using Newtonsoft.Json;
using SocialCam.Controls;
using SocialCam.Models;
using SocialCam.Services;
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
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatManagementControl : ContentView
    {

        #region Constructor

        public ChatManagementControl()
        {

            InitializeComponent();


          
        }
        #endregion

        #region ADD or Delete New Groups
        private static object _groupsLock = new object();

        bool grpAvailable = false;
        /// <summary>
        /// Setting this always strips the JOIN cards, whatever value is assigned; only the getter
        /// reflects the value.
        /// </summary>
        public bool GroupAvailable
        {
            set
            {
                grpAvailable = value;
                
                if (GrpPanel.Children != null)
                {
                    // Copies the JOIN cards into a new collection first, so removing them from
                    // GrpPanel.Children below doesn't change the sequence being walked. Cast
                    // throws if any child isn't a FlipCardView.
                    ObservableCollection<SocialCam.Controls.FlipCardView> views = new ObservableCollection<Controls.FlipCardView>(GrpPanel.Children.Cast<SocialCam.Controls.FlipCardView>().Where(i => i.CardType == CardType.JOIN));
                    if (views != null)
                    {
                        foreach (var item in views)
                        {

                            GrpPanel.Children.Remove(item);
                        }
                    }
                    // With the JOIN cards gone, spacing is zeroed so no gaps are left between the
                    // remaining cards.
                    GrpPanel.Spacing = 0;
                }
            }

            get { return grpAvailable; }
        }

        #endregion



        #region tapped event handlers

        void GrpDefault_Tapped(object sender, EventArgs e)
        {

            Debug.WriteLine("Default group Tapped");
            // The tapped default card is removed before the group is added, so it can't be tapped
            // again to add the same group twice.
            GrpPanel.Children.Remove((SocialCam.Controls.FlipCardView)sender);
            MainViewModel.Instance.AddGroup("Default Miscellanious", "ChatWithAll");
        }

        

        void ChatGrp_Tapped(object sender, EventArgs e)
        {
            MainViewModel.Instance.AddGroup("Default Miscellanious", "ChatWithAll");
        }
        void WallGrp_Tapped(object sender, EventArgs e)
        {
            MainViewModel.Instance.AddGroup("WallPost", "WallPost");
        }
        #endregion

        #region New group BButton handDlers

        private async void btnAddSocialCamGrp_Clicked(object sender, EventArgs e)
        {
            // Each button grows to 1.15 and shrinks back over two 50 ms steps, about 100 ms in
            // all; the command runs only after the pulse finishes.
            await SocialcamGrpBtn.ScaleTo(1.15, 50, Easing.CubicInOut);
            await SocialcamGrpBtn.ScaleTo(1.0, 50, Easing.Linear);

            
            MainViewModel.Instance.AddSocialCamGrpCmd.Execute("BUTTON");

        }



        private async void btnEnterGroup_Clicked(object obj, EventArgs e)
        {
            await EnterGrpBtn.ScaleTo(1.15, 50, Easing.CubicInOut);

            await EnterGrpBtn.ScaleTo(1.0, 50, Easing.Linear);

            // The tapped button is passed on as the command parameter.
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

/*
 * Shows the social images as a strip of thumbnails and wires tap gestures to the shared
 * MainViewModel singleton. The private constructor takes the singleton, builds the XAML,
 * subscribes to the image collection and attaches a tap command to each button. The public
 * constructor chains to it and stores the back-button callback. Collection Add and Remove events
 * are moved to the main thread, where an ImageBox is created or removed and linked to its view
 * model through its UI property.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;




using System.Collections.Specialized;
using SocialCam.ViewModels;

namespace SocialCam.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GalleryPage : ContentPage
	{
		
		/// <summary>
		/// Holds MainViewModel.Instance, assigned in the private constructor before anything reads
		/// it.
		/// </summary>
		MainViewModel ViewModel{get;set;}

		private  BackBtnDelegate backBtnDelegate;

        public GalleryPage(BackBtnDelegate backBtnDelegate):this()
        {
            this.backBtnDelegate = backBtnDelegate;
            // ViewModel is already set here because this() has run, so the binding context is the
            // singleton.
            this.BindingContext = ViewModel;
        }
		/// <summary>
		/// Size requests for each thumbnail ImageBox built when an image is added.
		/// </summary>
		private double ITEM_WIDTH=70;
		private double ITEM_HEIGHT=65;
        /// <summary>
        /// Can-execute flag shared by every tap command below; each handler sets it false while it
        /// runs and true afterward.
        /// </summary>
        private bool EnableTouch = true;
		private GalleryPage()
		{
			ViewModel = MainViewModel.Instance;
			InitializeComponent();
			// Subscribed after InitializeComponent, so relativeLayout and the XAML-named buttons
			// exist before any change is handled.
			ViewModel.SocialImages.CollectionChanged += SocialImages_CollectionChanged;
			
			// For Overlap Mode Changing
			if(Device.RuntimePlatform != "Android")
			{
				// On platforms other than Android, tapping the image view runs SetOverlapModeCmd
				// with the argument 1.
				ImgView.GestureRecognizers.Add(
                    		new TapGestureRecognizer
		      		{
		                NumberOfTapsRequired = 1,
                    		 	Command = new Command(
                        		(obj) =>
                        		{
					     					EnableTouch = false;
	                        				ViewModel.SetOverlapModeCmd.Execute(1);
					                        EnableTouch = true;
                        		},
					(obj)=>{
						return EnableTouch;
						}
					)
			      	});
			}
			ShareBtn.GestureRecognizers.Add(
                    new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 1,
                        Command = new Command(
                        (obj) =>
                        {
			     				EnableTouch = false;
			     				// DoAnimate only queues the animation on the main thread, so the
			     				// view model call runs without waiting for it to finish.
			     				DoAnimate(ShareBtn);
                            ViewModel.OnShareCurrentSocialImage();
							EnableTouch = true;
                        },
					(obj)=>{
						return EnableTouch;
						}
					)
                    });

			DeleteBtn.GestureRecognizers.Add(
                    new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 1,
                        Command = new Command(
                        (obj) =>
                        {
					     					EnableTouch = false;
			     							DoAnimate(DeleteBtn);
                            ViewModel.OnDeleteCurrentSocialImage();
					     					EnableTouch = true;
                        },
					(obj)=>{
						return EnableTouch;
						}
					)
                    });

			SetProfilePicBtn.GestureRecognizers.Add(
                    new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 1,
                        Command = new Command(
                        (obj) =>
                        {
			     				EnableTouch = false;
			     				DoAnimate(SetProfilePicBtn);
                            // The meaning of the false argument lies in the view model.
                            ViewModel.SetProfilePic(false);
					     					EnableTouch = true;
                        },
					(obj)=>{
						return EnableTouch;
						}
					)
                    });

			GalleryBtn.GestureRecognizers.Add(
                    new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 1,
                        Command = new Command(
                        (obj) =>
                        {
			     				EnableTouch = false;
			     				DoAnimate(GalleryBtn);
			     				// The gesture parameter obj is passed straight on to
			     				// SelectPictureCmd.
			     				ViewModel.SelectPictureCmd.Execute(obj);
					     					EnableTouch = true;
                        },
					(obj)=>{
						return EnableTouch;
						}
					)
                    });
		}


		 protected override void OnAppearing()
        {
            base.OnAppearing();
        }

		/// <summary>
		/// The 0.9 shrink and the return to 1 run one after the other, each over 25 ms.
		/// </summary>
		void DoAnimate(View view,double scale =0.9,UInt32 TimeMili=25)
		{
			// The caller returns at once, and awaiting the first ScaleTo makes the shrink finish
			// before the restore starts.
			Device.BeginInvokeOnMainThread(async () =>
			                               {
				await view.ScaleTo(scale, TimeMili);
				await view.ScaleTo(1, TimeMili);
		});
		}
		/// <summary>
		/// Returning true tells Xamarin.Forms the press is handled; only the final branch returns
		/// false and lets the default back behaviour run.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			base.OnBackButtonPressed();
			if(ViewModel.LockPreview)
			{
                backBtnDelegate("GalleryPage");
			}
            else if(ViewModel.IsBroadCasting)
            {
                ViewModel.ExitOnBroadcast();
            }
            else if (ViewModel.IsDirty())
            {
                // Clearing the flag sends the next press to the last branch, so leaving a dirty
                // gallery takes two presses, the first showing the toast.
                ViewModel.ClearDirty();
                ViewModel.ToastMessageCommand.Execute("Press back again to exit.");
            }
			else
			{
                // Back To Home On Back
                backBtnDelegate("GalleryPage");
				return(false);
			}
			return true;
		}


		/// <summary>
		/// Handles only Remove and Add, and only the first entry of OldItems or NewItems; other
		/// actions, such as Reset, change nothing on screen.
		/// </summary>
		private void SocialImages_CollectionChanged(
                    object sender,
                    NotifyCollectionChangedEventArgs e)
          {
                
             lock (_imagesLock)
             {
                   try
                   {



						//Remove
                       if (e.Action == NotifyCollectionChangedAction.Remove)
                       {
                               Device.BeginInvokeOnMainThread(() =>
                                  {

                                      // The ImageBox is found through obj.UI, which was set when
                                      // the item was added, then removed from relativeLayout and
                                      // disposed.
                                      ImageViewModel obj = (ImageViewModel)e.OldItems[0];

                                     ImageBox ImgBox = obj.UI as ImageBox;

                                      relativeLayout.Children.Remove(ImgBox);
                                      ImgBox.Dispose();
                                  });
                           
                       }
						
						// Insert
						else if (e.Action == NotifyCollectionChangedAction.Add)
						{
						       Device.BeginInvokeOnMainThread(() =>
						          {


						              // The closure captures the event args, and the item is read
						              // when the main-thread action runs.
						              ImageViewModel obj = (ImageViewModel)e.NewItems[0];
						              ImageBox ImgBox = new ImageBox(obj, false)
						              {
						                      HeightRequest = ITEM_HEIGHT,
											  WidthRequest = ITEM_WIDTH,
										  };
									  ImgBox.RemoveCmd = ViewModel.RemoveImageCmd;
	                                 obj.UI = ImgBox;

						              // Inserting at index 0 puts the newest thumbnail first among
						              // the layout's children.
						              relativeLayout.Children.Insert(0,ImgBox);        
						         });



						}

                        
                         
                    
                    }
                   catch
                   {
				   
                    }
             }
        }


				/// <summary>
				/// Event handler for a tapped view; a sender that is not a Frame reaches DoAnimate
				/// as null.
				/// </summary>
				public void AnimateClick(object sender,EventArgs ea)
				{
				    DoAnimate(sender as Frame);
				}

	}
}

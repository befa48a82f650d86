/*
 * Renders one image tile whose tap behaviour depends on the mode passed to the constructor. In
 * normal mode, a tap on an image that is not removed plays a short shrink-and-restore animation
 * and hands the image's view model to the shared MainViewModel as the current image. In
 * multi-select mode, the selection grid is shown and each tap toggles the image's multi-select
 * flag. Dispose detaches the commands, binding context and recognizers.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SocialCam.ViewModels;

namespace SocialCam.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageBox : ContentView
    {
        /// <summary>
        /// removeTap exists only in normal mode; in multi-select mode RemoveCmd throws because
        /// removeTap is null.
        /// </summary>
        TapGestureRecognizer removeTap;
        TapGestureRecognizer tgr;
		/// <summary>
		/// The parameter is copied from BindingContext when the command is set, not bound, so it
		/// stays the view model given to the constructor.
		/// </summary>
		public System.Windows.Input.ICommand RemoveCmd
		{
			get{ 
				return removeTap.Command;
			}
			set
			{
				removeTap.Command = value;
				// Setting null clears both parameter and command, so the recognizer no longer
				// refers to the view model.
				if (value != null)
					removeTap.CommandParameter = BindingContext;
				else
				{
					removeTap.CommandParameter = null;
					removeTap.Command = null;
				}
			}
		}

        /// <summary>
        /// Acts as the CanExecute result for both tap commands and is lowered and raised around
        /// each tap's work.
        /// </summary>
        bool allowImgTap = true;

		public ImageBox (ImageViewModel thisImageVM,bool isMultiSelectMode)
		{
			InitializeComponent ();

			// Must come before the recognizers are built, because the normal-mode tap copies
			// BindingContext into its CommandParameter.
			BindingContext = thisImageVM;

            if (!isMultiSelectMode)
            {
                removeTap = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                };

                tgr = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    CommandParameter = BindingContext,

                    Command = new Command(obj =>
                    {
                        var thisImg = obj as ImageViewModel;
                        // Removed images ignore the tap, so there is no animation and the current
                        // image stays the same.
                        if (!thisImg.IsRemoved)
                        {
                            allowImgTap = false; 

                            DoAnimate(imageBox, 0.9, 25);

                            MainViewModel.Instance.UpdateCurrentImage(thisImg);

                            allowImgTap = true;
                        } 

                    }, e => allowImgTap == true),

                };
            }
            else
            {
                sGrid.IsVisible = true;

                tgr = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1, 

                    Command = new Command(obj =>
                    {
                        allowImgTap = false;

                        DoAnimate(imageBox, 0.9, 25);

                        // Each tap flips the flag: false becomes true on the first tap and false
                        // again on the second.
                        thisImageVM.IsOnMultiSelect = !thisImageVM.IsOnMultiSelect;

                        allowImgTap = true;

                    }, e => allowImgTap == true)
                };
            }

            // Only one recognizer is attached to the layout; removeTap is never added here, so
            // RemoveCmd has an effect only if another view attaches removeTap.
            imgLayout.GestureRecognizers.Add(tgr);
		}

        /// <summary>
        /// Queues the animation on the main thread and returns at once, so callers go on before it
        /// finishes. It scales to the given factor over TimeMili milliseconds, then back to 1 over
        /// 25 ms, and any exception is swallowed.
        /// </summary>
        void DoAnimate(View view,double scale = 0.9,uint TimeMili = 25)
        {
            Device.BeginInvokeOnMainThread(async() =>
                {
                    try
                    {
                        await view.ScaleTo(scale, TimeMili, Easing.CubicInOut);

                        await view.ScaleTo(1, 25, Easing.Linear);
                    }
                    catch
                    {

                    }
                });
        }

        public void Dispose()
        {
            // Guarded because removeTap is null in multi-select mode and RemoveCmd would throw.
            if (removeTap != null)
            {
                RemoveCmd = null;
            }

            BindingContext = null; 
            imgLayout.GestureRecognizers.Clear();

            // tgr exists in both modes, so it is cleared without a null check.
            tgr.CommandParameter = null;
             
             tgr.Command = null; 
        }
	}
}

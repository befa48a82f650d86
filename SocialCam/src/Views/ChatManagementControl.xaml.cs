/*
 * Keeps a horizontal row of group boxes in a relative layout in step with the shared view model's
 * social group collection. Add events place a new box at the running x offset, Remove events drop
 * a box and slide the later ones one slot left, and Reset clears the row. Layout changes are
 * posted to the main thread, and the x offset and index counter are the state shared across these
 * handlers.
 */
using SocialCam.ViewModels;
using System;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;

namespace SocialCam.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChatManagementControl : ContentView
	{
		/// <summary>
		/// Left edge for the next box; each added box moves it on by 5 + 150 = 155, so the third
		/// box sits at 310.
		/// </summary>
		double xoffset = 0;
		double yoffset = 0;
		int currentIndex;

		private int FIXED_GAP = 5;
		private double LOBBYITEM_FIXED_WIDTH = 150;
		private double LOBBYITEM_FIXED_HEIGHT = 130;

		public ChatManagementControl()
		{
			InitializeComponent();

			// Only changes made after construction create boxes, because existing groups are not
			// walked here.
			MainViewModel.Instance.SocialGroups.CollectionChanged += Groups_CollectionChanged;

			BlindGrid.GestureRecognizers.Add(new TapGestureRecognizer
			{
				NumberOfTapsRequired = 1,
				Command = new Command(obj =>
				{
					MainViewModel.Instance.CloseBlindGrid();
				})
			});
		}

		internal void AddCloseSwitch(TapGestureRecognizer personalizeRecognizer)
		{
			// Lets the caller attach its own tap handling to the close button.
			this.btnClose.GestureRecognizers.Add(personalizeRecognizer);
		}

		void Groups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			lock (_groupsLock)
			{
				try
				{
					if (e.Action == NotifyCollectionChangedAction.Add)
					{
						MainViewModel.Instance.RaisePropertyChanged("AllowAddGroup");
						Device.BeginInvokeOnMainThread(() =>
						{

							var group = (GroupViewModel)(e.NewItems[0]);
							GroupBox groupContrl = new GroupBox
							{
								HeightRequest = this.LOBBYITEM_FIXED_HEIGHT,
								WidthRequest = this.LOBBYITEM_FIXED_WIDTH,
							};
							groupContrl.BindingContext = group;
							groupContrl.RemoveCmd = MainViewModel.Instance.RemoveGroupCmd;
							group.UI = groupContrl;

							relativeLayout.Children.Add(
								groupContrl,
								Constraint.Constant(xoffset),
								Constraint.Constant(yoffset),
								Constraint.Constant(LOBBYITEM_FIXED_WIDTH),
								Constraint.Constant(LOBBYITEM_FIXED_HEIGHT));

							// The stored slot and left edge let ShiftGroupLeft reposition later
							// boxes after a removal.
							groupContrl.Index = currentIndex;
							groupContrl.Left = xoffset;
							currentIndex++;
							xoffset = xoffset + FIXED_GAP + LOBBYITEM_FIXED_WIDTH;

							//Client side created group no need to check from server
							if (group.IsSystemCreated == false)
								group.CheckExpiration();

						});
					}
					else if (e.Action == NotifyCollectionChangedAction.Remove)
					{
						MainViewModel.Instance.RaisePropertyChanged("AllowAddGroup");
						Device.BeginInvokeOnMainThread(() =>
						{
							var group = (GroupViewModel)(e.OldItems[0]);
							var controlToRemove = group.UI as GroupBox;
							controlToRemove.RemoveCmd = null;

							relativeLayout.Children.Remove(controlToRemove);
							this.ShiftGroupLeft(controlToRemove.Index);

							currentIndex--;
							xoffset -= FIXED_GAP + LOBBYITEM_FIXED_WIDTH;
						});
					}
					else if (e.Action == NotifyCollectionChangedAction.Reset)
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							relativeLayout.Children.Clear();
							currentIndex = 0;
							this.xoffset = 0;
						});
					}
					// Raised for every action, including ones this handler does not lay out.
					MainViewModel.Instance.RaisePropertyChanged("NoSocialCamGrp");
				}
				catch 
				{
					
				}
			}
		}

		/// <summary>
		/// Walks the collection from the given slot, decrementing each box's slot and moving its
		/// left edge back 155, then re-adds it so the new constant x constraint applies; a box at
		/// 310 moves to 155.
		/// </summary>
		protected void ShiftGroupLeft(int index)
		{
			if (index < 0)
				return;
			var socialGroups = MainViewModel.Instance.SocialGroups;
			for (var i = index; i < socialGroups.Count; i++)
			{
				var box = socialGroups[i].UI as GroupBox;
				box.Index = box.Index - 1;
				box.Left = box.Left - (FIXED_GAP + LOBBYITEM_FIXED_WIDTH);
				relativeLayout.Children.Remove(box);
				relativeLayout.Children.Add(
					box,
					Constraint.Constant(box.Left),
					Constraint.Constant(yoffset),
					Constraint.Constant(LOBBYITEM_FIXED_WIDTH),
					Constraint.Constant(LOBBYITEM_FIXED_HEIGHT));
			}
		}
	}
}

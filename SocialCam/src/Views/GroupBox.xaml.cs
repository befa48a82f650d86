/*
 * A view whose remove button gets a single-tap recognizer at construction; assigning RemoveCmd
 * sets the command that tap runs.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Windows.Input;

using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class GroupBox : ContentView
  {
    TapGestureRecognizer removeTap;
    public int Index { get; set; }
    public double Left { get; set; }
    public ICommand RemoveCmd
    {
      get { return removeTap.Command; }
      set 
      { 
        removeTap.Command = value; 
        // The parameter is the BindingContext at assignment time, so a later BindingContext change
        // does not update it.
        if (value != null)
          removeTap.CommandParameter = this.BindingContext;
        else
        {
          removeTap.CommandParameter = null;
          // A null command also detaches the recognizer from the button.
          removeBtn.GestureRecognizers.Remove(removeTap);
        }
      }
    }

    public GroupBox()
    {
      InitializeComponent();
      removeTap = new TapGestureRecognizer
      {
        NumberOfTapsRequired = 1,
      };

      // This follows InitializeComponent, which creates removeBtn.
      removeBtn.GestureRecognizers.Add(removeTap);

    }
  }
}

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
    TapGestureRecognizer tgr1;
    public int Index { get; set; }
    public double Left { get; set; }
    public ICommand RemoveCmd
    {
      get { return tgr1.Command; }
      set 
      { 
        tgr1.Command = value; 
        // The parameter is the BindingContext at the moment the command is set, so set the command
        // after the context, or taps pass a stale or null item.
        if (value != null)
          tgr1.CommandParameter = this.BindingContext;
        else
        {
          tgr1.CommandParameter = null;
          // Once removed, the recognizer is never re-added, so setting a command again afterwards
          // gets no taps.
          removeBtn.GestureRecognizers.Remove(tgr1);
        }
      }
    }

    public GroupBox()
    {
      InitializeComponent();
      tgr1 = new TapGestureRecognizer
      {
        NumberOfTapsRequired = 1,
      };

      removeBtn.GestureRecognizers.Add(tgr1);

    }
  }
}

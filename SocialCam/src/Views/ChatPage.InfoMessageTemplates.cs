/*
 * Builds the row views a chat list shows for informational messages: each template's
 * LoadDataTemplate creates a fresh Grid holding one Label whose text binds to the row item's
 * Message property, wraps it in a ViewCell and returns it, so every call yields an independent
 * cell. The gray variant end-aligns small gray text, while the highlighted variant centers larger
 * black text on its own background.
 */
namespace SocialCam.Views
{
	using Xamarin.Forms;
	
	public partial class ChatPage: global::Xamarin.Forms.ContentPage
	{
		private sealed class GrayMessageTemplate
		{
			internal object[] parentValues;
			internal ChatPage root;
			public GrayMessageTemplate ()
			{
			}
			internal object LoadDataTemplate ()
			{
				var grid = new Grid ();
				grid.BackgroundColor = Color.Silver;
				// Thickness takes left, top, right, bottom, so the 40 pads only the right side and
				// keeps the end-aligned label off the row's edge.
				grid.Padding = new Thickness (0, 0, 40, 0);
				var label = new Label ();
				label.SetBinding (Label.TextProperty, "Message");
				label.TextColor = Color.Gray;
				label.FontSize = 10;
				label.HorizontalOptions = LayoutOptions.End;
				label.VerticalOptions = LayoutOptions.Start;
				grid.Children.Add (label);
				var cell = new ViewCell ();
				cell.View = grid;
				return cell;
			}
		}
		
		private sealed class HighlightedMessageTemplate
		{
			internal object[] parentValues;
			internal ChatPage root;
			public HighlightedMessageTemplate ()
			{
			}
			internal object LoadDataTemplate ()
			{
				var grid = new Grid ();
				grid.BackgroundColor = Color.Silver;
				grid.Padding = new Thickness (0, 0, 0, 0);
				var label = new Label ();
				label.SetBinding (Label.TextProperty, "Message");
				label.TextColor = Color.Black;
				// Components are RGBA fractions in the 0 to 1 range, and alpha 1.0 makes the label
				// background fully opaque over the silver grid.
				label.BackgroundColor = new Color (0.9607843160629272, 0.8705882430076599, 0.7019608020782471, 1.0);
				label.FontSize = 13;
				label.HorizontalOptions = LayoutOptions.Center;
				label.VerticalOptions = LayoutOptions.Center;
				grid.Children.Add (label);
				var cell = new ViewCell ();
				cell.View = grid;
				return cell;
			}
		}
		
		private sealed partial class AdditionalMessageTemplate
		{
			internal object[] parentValues;
			internal ChatPage root;
			public AdditionalMessageTemplate ()
			{
			}
		}
	}
}

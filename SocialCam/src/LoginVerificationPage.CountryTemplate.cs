/*
 * Pulses one of four labels on the verification page and builds the row template for a country
 * list. ShowDialog chooses the label from view-model flags in this order: IsSecondPageVisible,
 * then NoVerification, then HasVerificationCode. It grows that label to 1.3 and shrinks it back to
 * 1. The template binds each item's CountryFlag and DisplayStr.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;


namespace SocialCam
{
	public partial class LoginVerificationPage : ContentPage
	{
		/// <summary>
		/// Because this is async void, callers cannot await it, and any exception from the
		/// animations is caught and dropped here.
		/// </summary>
		async void ShowDialog()
		{
			try
			{
				if (!Viewmodel.IsSecondPageVisible)
				{
					await sampleLabel.ScaleTo(1.3, 1000, Easing.CubicInOut);
					await sampleLabel.ScaleTo(1, 500, Easing.Linear);
				}
				else
				{
					if (!Viewmodel.NoVerification)
					{
						if (!Viewmodel.HasVerificationCode)
						{
							await sampleLabel1.ScaleTo(1.3, 1000, Easing.CubicInOut);
							await sampleLabel1.ScaleTo(1, 500, Easing.Linear);
						}
						else
						{
							await sampleLabel2.ScaleTo(1.3, 1000, Easing.CubicInOut);
							await sampleLabel2.ScaleTo(1, 1000, Easing.Linear);
						}
					}
					else
					{
						await sampleLabel3.ScaleTo(1.3, 1000, Easing.CubicInOut);
						// Only sampleLabel3 holds at full size for 150 ms before shrinking.
						await Task.Delay(150);
						await sampleLabel3.ScaleTo(1, 1000, Easing.Linear);
					}
				}
			}
			catch
			{
			}
		}

		DataTemplate CreateCountryTemplate()
		{
			// The factory lambda runs for each created cell, so no two rows share view instances.
			return new DataTemplate(() =>
			{
				var row = new StackLayout
				{
					Orientation = StackOrientation.Horizontal
				};

				var background = new StackLayout
				{
					BackgroundColor = Color.FromHex("#001A33"),
					Opacity = 0.5
				};
				row.Children.Add(background);

				var flag = new Image
				{
					HeightRequest = 30,
					WidthRequest = 30,
					VerticalOptions = LayoutOptions.Center,
					Margin = new Thickness(0, 5, 0, 0)
				};
				flag.SetBinding(Image.SourceProperty, "CountryFlag");
				row.Children.Add(flag);

				var name = new Label
				{
					TextColor = Color.White,
					VerticalOptions = LayoutOptions.Center
				};
				name.SetBinding(Label.TextProperty, "DisplayStr");
				row.Children.Add(name);

				return new ViewCell { View = row };
			});
		}
	}
}

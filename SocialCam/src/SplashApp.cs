/*
 * Separate Application that shows a static splash page. It stacks a 71-unit logo from an embedded
 * resource, the title text and a running activity indicator, with no spacing, centered vertically
 * on a fixed background color. It has no lifecycle handling or navigation of its own.
 */
using Xamarin.Forms;

namespace SocialCam 
{
    public class SplashApp : Application
    {
        ActivityIndicator ActInd { get; set; }

		public SplashApp()
		{
            // The indicator is red and runs from creation, and EndAndExpand places it at the
            // bottom of the stack below the title.
            ActInd = new ActivityIndicator
            {
                Color = Color.Red,
                IsRunning = true,
                VerticalOptions = LayoutOptions.EndAndExpand, 
                HorizontalOptions = LayoutOptions.Center,
            };

            string Titlestr = "Social Cam";

            // Spacing 0 keeps logo, title and indicator directly adjacent, and CenterAndExpand
            // centers the group vertically in the page.
            MainPage = new ContentPage
            {
                Content = new StackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children = {
                        new Image { 
                            // Embedded resource lookup uses the assembly of SplashApp, so the image
                            // must be compiled into that assembly under this name.
                            Source = ImageSource.FromResource("SocialCam.Images.SocialCam71.png", typeof(SplashApp)) ,
                            HeightRequest = 71,
                            WidthRequest = 71,
                            Aspect = Aspect.AspectFit,
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalOptions = LayoutOptions.Center
                        },


                        new Label { 
                            Text = Titlestr, 
                            FontSize = 17,
                            FontAttributes = FontAttributes.Bold,
                            VerticalOptions = LayoutOptions.Center, 
                            HorizontalOptions = LayoutOptions.Center,
                        },
                        ActInd,
                    }
                }
            };
            // The background is set after the page is built, from an ARGB hex value with full
            // alpha.
            MainPage.BackgroundColor = Color.FromHex("#FF526189");
		}
    }
}

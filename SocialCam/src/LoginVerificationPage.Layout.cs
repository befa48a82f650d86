/*
 * Builds the login verification screen in code and binds every changing value and every button to
 * properties and commands of the page's BindingContext, which this method never sets. The root
 * stack holds a header, a content grid and a footer. The grid stacks two layers in one cell: the
 * first page (country code, phone entry, country list, contact list) and the second page, which
 * shows only while IsSecondPageVisible is true. Inside the second page, the booleans
 * IsContactSelected, HasVerificationCode, NoVerification, IhaveNoTelephony and IsBusy pick between
 * paired panels, one side of each pair going through an inverting converter. Content is assigned
 * only after the whole tree is built.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

using SocialCam.Converters;

namespace SocialCam {
    public partial class LoginVerificationPage : ContentPage {
        /// <summary>
        /// Four labels all bound to SearchMessage, each placed in a different panel, so the same
        /// message is visible whichever panel is showing; they are fields, unlike most controls
        /// here, so the rest of the class can reach them.
        /// </summary>
        Label sampleLabel, sampleLabel1, sampleLabel2, sampleLabel3;
        /// <summary>
        /// Horizontal strip holding the flag image and the country code text; this method attaches
        /// no tap handler to it.
        /// </summary>
        StackLayout SelectCountyCode;
        /// <summary>
        /// Country code list, shown only while ShowCountryCodeList is true, with its selection
        /// bound in both directions.
        /// </summary>
        ListView lstCounty;

        /// <summary>
        /// Creates the resources, builds each control top to bottom, adds each to its parent stack,
        /// and finally sets Content; bindings carry no Source, so they all resolve against the
        /// inherited BindingContext.
        /// </summary>
        private void InitializeComponent () {
            var connToColor = new StringToColorConverter ();
            // This same instance is both stored in Resources and passed directly to the
            // inverse-visibility bindings below, so those bindings never look it up by key.
            var boolToInverse = new BoolToInverse ();
            var resources = new ResourceDictionary ();
            // Components are in the 0 to 1 range: 0.3216, 0.3804 and 0.5373 times 255 give roughly
            // RGB(82, 97, 137), fully opaque; reused for the page, both page stacks and the
            // contact list so the layers match.
            var pageColor = new Color (0.32156863808631897, 0.3803921639919281, 0.5372549295425415, 1d);

            // The dictionary is attached before entries are added; it is the same object, so the
            // later Add calls land in the page's resources.
            Resources = resources;
            resources.Add ("ConnToColor", connToColor);
            resources.Add ("boolToInverse", boolToInverse);
            // Only the top edge gets padding (60), pushing the centred content down; the other
            // sides stay at zero.
            Padding = new Thickness (0, 60, 0, 0);
            BackgroundColor = pageColor;

            // Children are added in the order header, content grid, footer, which fixes their
            // vertical order on screen.
            var rootLayout = new StackLayout {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            // Header with logo and title
            var headerLayout = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center
            };
            // The extension is used outside XAML: its Source is set by hand and ProvideValue is
            // called with a null service provider.
            var logoSource = new ImageResourceExtension ();
            // Embedded resources are looked up by manifest name, which is namespace, folder and
            // file name joined with dots, so a renamed folder or file changes this string.
            logoSource.Source = "SocialCam.Images.SocialCam71.png";
            // ProvideValue returns object; the cast throws InvalidCastException if it yields
            // anything other than an ImageSource.
            var logoImage = new Image {
                Source = (ImageSource)logoSource.ProvideValue (null),
                HeightRequest = 50d,
                WidthRequest = 50d,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            headerLayout.Children.Add (logoImage);
            var titleLabel = new Label {
                Text = "Social Cam",
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Lime,
                VerticalOptions = LayoutOptions.Center
            };
            headerLayout.Children.Add (titleLabel);
            rootLayout.Children.Add (headerLayout);

            // No rows or columns are defined, so every child goes into row 0, column 0; the second
            // page, added later, is drawn over the first page.
            var contentGrid = new Grid {
                HorizontalOptions = LayoutOptions.Center
            };

            // First page: country code and phone number
            var firstPageLayout = new StackLayout {
                Orientation = StackOrientation.Vertical,
                BackgroundColor = pageColor,
                HorizontalOptions = LayoutOptions.Center
            };

            sampleLabel = new Label {
                TextColor = Color.Maroon,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Italic,
                FontFamily = "Arial"
            };
            // SearchMessage is a one-way display; the label shows nothing while the property is
            // null or empty.
            sampleLabel.SetBinding (Label.TextProperty, "SearchMessage");
            firstPageLayout.Children.Add (sampleLabel);

            var phoneLayout = new StackLayout {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Center
            };

            SelectCountyCode = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            var countryFlagImage = new Image {
                Margin = new Thickness (0, 5, 0, 0),
                HeightRequest = 35d,
                WidthRequest = 35d,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            // The same CountryCodeFlag property also drives the flag on the second page, so both
            // always show the same image.
            countryFlagImage.SetBinding (Image.SourceProperty, "CountryCodeFlag");
            SelectCountyCode.Children.Add (countryFlagImage);
            var countryCodeLabel = new Label {
                Margin = new Thickness (5),
                TextColor = new Color (0.2549019753932953, 0.2980392277240753, 0.43921568989753723, 1d),
                FontSize = 17d,
                BackgroundColor = Color.AntiqueWhite
            };
            // The path is used exactly as spelled; a binding to a property name the context lacks
            // throws nothing and leaves the label empty.
            countryCodeLabel.SetBinding (Label.TextProperty, "CountyCodeLabel");
            SelectCountyCode.Children.Add (countryCodeLabel);
            phoneLayout.Children.Add (SelectCountyCode);

            var phoneNumberLayout = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center
            };
            var phoneNumberCaption = new Label {
                Text = "Phone Number:",
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.White
            };
            phoneNumberLayout.Children.Add (phoneNumberCaption);
            // Keyboard.Telephone only chooses the on-screen keyboard; it does not restrict what
            // text can be pasted.
            var phoneNumberEntry = new Entry {
                Keyboard = Keyboard.Telephone,
                Placeholder = "Enter your phone number.",
                WidthRequest = 250d
            };
            // Entry.Text binds two-way by default, so each keystroke updates EnterPhoneNumber and
            // changes to it show in the box.
            phoneNumberEntry.SetBinding (Entry.TextProperty, "EnterPhoneNumber");
            phoneNumberLayout.Children.Add (phoneNumberEntry);
            phoneLayout.Children.Add (phoneNumberLayout);
            firstPageLayout.Children.Add (phoneLayout);

            var nextButton = new Button {
                Text = "Next",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = Color.Yellow
            };
            // A bound command whose CanExecute returns false disables the button, so the context
            // can block Next until its own conditions hold.
            nextButton.SetBinding (Button.CommandProperty, "GoSecondPageCmd");
            firstPageLayout.Children.Add (nextButton);

            // Country code list
            var countryCodeGrid = new Grid {
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 350d,
                MinimumHeightRequest = 0d,
                HeightRequest = 700d
            };
            var countryCodeTemplate = CreateCountryTemplate ();
            // RecycleElement reuses cell views while scrolling, so everything a cell shows must
            // come from bindings in the template, not from state set once on a cell; HasUnevenRows
            // lets each row take its template's height.
            lstCounty = new ListView (ListViewCachingStrategy.RecycleElement) {
                BackgroundColor = Color.Silver,
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                SeparatorColor = Color.Transparent
            };
            lstCounty.SetBinding (ListView.ItemsSourceProperty, "CountryCodes");
            // ListView.SelectedItem binds one-way to source by default; TwoWay is set here so the
            // context can also change or clear the highlighted country.
            lstCounty.SetBinding (ListView.SelectedItemProperty, new Binding ("SelectedCountryCode", BindingMode.TwoWay));
            // Hiding the list does not shrink countryCodeGrid, whose HeightRequest of 700 still
            // applies while the list is hidden.
            lstCounty.SetBinding (VisualElement.IsVisibleProperty, "ShowCountryCodeList");
            lstCounty.ItemTemplate = countryCodeTemplate;
            countryCodeGrid.Children.Add (lstCounty);
            firstPageLayout.Children.Add (countryCodeGrid);

            // Contact list
            var contactsGrid = new Grid {
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 350d,
                MinimumHeightRequest = 0d
            };
            // The template calls LoadUserCellTemplate each time the list needs a new cell view,
            // instead of sharing one instance.
            var contactTemplate = new DataTemplate (LoadUserCellTemplate);
            var contactsList = new ListView (ListViewCachingStrategy.RecycleElement) {
                HasUnevenRows = true,
                BackgroundColor = pageColor,
                SeparatorVisibility = SeparatorVisibility.None,
                SeparatorColor = Color.Transparent
            };
            contactsList.SetBinding (ListView.ItemsSourceProperty, "AvailableContacts");
            // This binding uses the default mode, so the selection flows only from the list into
            // SelectedContact and not back.
            contactsList.SetBinding (ListView.SelectedItemProperty, "SelectedContact");
            contactsList.ItemTemplate = contactTemplate;
            contactsGrid.Children.Add (contactsList);
            firstPageLayout.Children.Add (contactsGrid);
            contentGrid.Children.Add (firstPageLayout);

            // Second page: contact confirmation and verification
            var secondPageLayout = new StackLayout {
                Orientation = StackOrientation.Vertical,
                BackgroundColor = pageColor,
                HorizontalOptions = LayoutOptions.Fill
            };
            // When IsSecondPageVisible is true this stack covers the first page in the shared grid
            // cell; when false, the first page underneath is visible again.
            secondPageLayout.SetBinding (VisualElement.IsVisibleProperty, "IsSecondPageVisible");

            var foundContactLayout = new StackLayout {
                Orientation = StackOrientation.Vertical
            };
            // This panel and notFoundLayout below bind the same IsContactSelected flag, one direct
            // and one inverted, so exactly one of them shows.
            foundContactLayout.SetBinding (VisualElement.IsVisibleProperty, "IsContactSelected");
            var foundContactLabel = new Label {
                Text = "Found this contact.",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };
            foundContactLayout.Children.Add (foundContactLabel);
            var selectedContactLayout = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center
            };
            var selectedContactFlag = new Image {
                HeightRequest = 35d,
                WidthRequest = 35d
            };
            selectedContactFlag.SetBinding (Image.SourceProperty, "CountryCodeFlag");
            selectedContactLayout.Children.Add (selectedContactFlag);
            var selectedContactName = new Label {
                FontAttributes = FontAttributes.Italic,
                FontFamily = "Arial",
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            selectedContactName.SetBinding (Label.TextProperty, "SelectedContactFullName");
            selectedContactLayout.Children.Add (selectedContactName);
            foundContactLayout.Children.Add (selectedContactLayout);
            var selectedContactEmail = new Label {
                FontAttributes = FontAttributes.Italic,
                FontFamily = "Arial",
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.Center
            };
            // A dotted path: Email is read from whatever SelectedContact holds, and if
            // SelectedContact is null the label shows no text.
            selectedContactEmail.SetBinding (Label.TextProperty, "SelectedContact.Email");
            foundContactLayout.Children.Add (selectedContactEmail);
            secondPageLayout.Children.Add (foundContactLayout);

            var notFoundLayout = new StackLayout {
                Orientation = StackOrientation.Vertical
            };
            // Visible when IsContactSelected is false: the converter flips the value before it
            // reaches IsVisible.
            notFoundLayout.SetBinding (VisualElement.IsVisibleProperty, new Binding ("IsContactSelected", converter: boolToInverse));
            var notFoundLabel = new Label {
                Text = "Cannot find you in your contact book.",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };
            notFoundLayout.Children.Add (notFoundLabel);
            var nameEntry = new Entry {
                Placeholder = "Type your name.",
                HorizontalTextAlignment = TextAlignment.Center,
                WidthRequest = 250d
            };
            nameEntry.SetBinding (Entry.TextProperty, "EnterName");
            // The name box is disabled once HasVerificationCode turns true, so the typed name
            // stays fixed while a code is being checked.
            nameEntry.SetBinding (VisualElement.IsEnabledProperty, new Binding ("HasVerificationCode", converter: boolToInverse));
            notFoundLayout.Children.Add (nameEntry);
            // Blank labels act as vertical spacers; the button rows below use the same trick for
            // horizontal gaps.
            notFoundLayout.Children.Add (new Label { Text = "  " });
            notFoundLayout.Children.Add (new Label { Text = "  " });
            secondPageLayout.Children.Add (notFoundLayout);

            var verificationLayout = new StackLayout {
                Orientation = StackOrientation.Vertical
            };
            // verificationLayout and noVerificationLayout both follow NoVerification, one
            // inverted, so only one of the two flows shows; for example, NoVerification false and
            // HasVerificationCode true shows this panel with the code entry, not the send-code
            // buttons.
            verificationLayout.SetBinding (VisualElement.IsVisibleProperty, new Binding ("NoVerification", converter: boolToInverse));

            var sendCodeLayout = new StackLayout {
                Orientation = StackOrientation.Vertical
            };
            // Inverted HasVerificationCode: the send-code step shows until a code exists, then
            // verifyCodeLayout at 300 takes its place.
            sendCodeLayout.SetBinding (VisualElement.IsVisibleProperty, new Binding ("HasVerificationCode", converter: boolToInverse));
            sampleLabel1 = new Label {
                TextColor = Color.Maroon,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Italic,
                FontFamily = "Arial"
            };
            sampleLabel1.SetBinding (Label.TextProperty, "SearchMessage");
            sendCodeLayout.Children.Add (sampleLabel1);
            var sendCodeButtons = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center
            };
            var notMeButton = new Button {
                Text = "No",
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.Red
            };
            // The "No" button here, "No Code" and the reject button all run the same NotMe
            // command, so each path back out goes through one handler.
            notMeButton.SetBinding (Button.CommandProperty, "NotMe");
            sendCodeButtons.Children.Add (notMeButton);
            sendCodeButtons.Children.Add (new Label { Text = "  " });
            sendCodeButtons.Children.Add (new Label { Text = "  " });
            sendCodeButtons.Children.Add (new Label { Text = "  " });
            sendCodeButtons.Children.Add (new Label { Text = "  " });
            var sendCodeButton = new Button {
                Text = "Send Code",
                HorizontalOptions = LayoutOptions.End,
                TextColor = Color.Lime
            };
            // SendCodeCmd is expected to move the context to HasVerificationCode true, which swaps
            // this panel for the code entry below.
            sendCodeButton.SetBinding (Button.CommandProperty, "SendCodeCmd");
            sendCodeButtons.Children.Add (sendCodeButton);
            sendCodeLayout.Children.Add (sendCodeButtons);
            var sendCodeNote = new Label {
                Text = "Note: Your message/text data will be used to send message/text and is send from to your number.",
                WidthRequest = 250d,
                TextColor = Color.Maroon,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Italic,
                FontFamily = "Arial"
            };
            sendCodeLayout.Children.Add (sendCodeNote);
            verificationLayout.Children.Add (sendCodeLayout);

            var verifyCodeLayout = new StackLayout {
                Orientation = StackOrientation.Vertical
            };
            // Direct HasVerificationCode, the exact opposite of sendCodeLayout, so the two never
            // show together.
            verifyCodeLayout.SetBinding (VisualElement.IsVisibleProperty, "HasVerificationCode");
            var verificationCodeEntry = new Entry {
                Keyboard = Keyboard.Numeric,
                Placeholder = "Verification Code",
                WidthRequest = 250d,
                HorizontalTextAlignment = TextAlignment.Center
            };
            // Numeric keyboard only; the text is still a string, sent two-way to VerificationCode
            // for the Verify command to read.
            verificationCodeEntry.SetBinding (Entry.TextProperty, "VerificationCode");
            verifyCodeLayout.Children.Add (verificationCodeEntry);
            sampleLabel2 = new Label {
                TextColor = Color.Maroon,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Italic,
                FontFamily = "Arial"
            };
            sampleLabel2.SetBinding (Label.TextProperty, "SearchMessage");
            verifyCodeLayout.Children.Add (sampleLabel2);
            var verifyButtons = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center
            };
            var noCodeButton = new Button {
                Text = "No Code",
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.Red
            };
            noCodeButton.SetBinding (Button.CommandProperty, "NotMe");
            verifyButtons.Children.Add (noCodeButton);
            verifyButtons.Children.Add (new Label { Text = "  " });
            verifyButtons.Children.Add (new Label { Text = "  " });
            verifyButtons.Children.Add (new Label { Text = "  " });
            verifyButtons.Children.Add (new Label { Text = "  " });
            var verifyButton = new Button {
                Text = "Verify",
                HorizontalOptions = LayoutOptions.End,
                TextColor = Color.Lime
            };
            verifyButton.SetBinding (Button.CommandProperty, "VerifyMe");
            verifyButtons.Children.Add (verifyButton);
            verifyCodeLayout.Children.Add (verifyButtons);
            verificationLayout.Children.Add (verifyCodeLayout);
            secondPageLayout.Children.Add (verificationLayout);

            var noVerificationLayout = new StackLayout {
                Orientation = StackOrientation.Vertical
            };
            // Shown when NoVerification is true; offers a plain confirm or reject instead of
            // sending a code.
            noVerificationLayout.SetBinding (VisualElement.IsVisibleProperty, "NoVerification");
            sampleLabel3 = new Label {
                TextColor = Color.Maroon,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Italic,
                FontFamily = "Arial"
            };
            sampleLabel3.SetBinding (Label.TextProperty, "SearchMessage");
            noVerificationLayout.Children.Add (sampleLabel3);
            var confirmLayout = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center
            };
            var rejectLayout = new StackLayout {
                Orientation = StackOrientation.Horizontal
            };
            // The reject button and its spacers appear only when IhaveNoTelephony is true; the
            // confirm button beside them shows whenever this panel does.
            rejectLayout.SetBinding (VisualElement.IsVisibleProperty, "IhaveNoTelephony");
            var rejectButton = new Button {
                Text = "❌",
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.Red
            };
            rejectButton.SetBinding (Button.CommandProperty, "NotMe");
            rejectLayout.Children.Add (rejectButton);
            rejectLayout.Children.Add (new Label { Text = "  " });
            rejectLayout.Children.Add (new Label { Text = "  " });
            rejectLayout.Children.Add (new Label { Text = "  " });
            rejectLayout.Children.Add (new Label { Text = "  " });
            confirmLayout.Children.Add (rejectLayout);
            var confirmButton = new Button {
                Text = "✔",
                HorizontalOptions = LayoutOptions.End,
                TextColor = Color.Lime
            };
            confirmButton.SetBinding (Button.CommandProperty, "YesMe");
            confirmLayout.Children.Add (confirmButton);
            noVerificationLayout.Children.Add (confirmLayout);
            // IsRunning is fixed to true, so IsBusy alone, through visibility, decides whether the
            // spinner is seen.
            var busyIndicator = new ActivityIndicator {
                Color = Color.Red,
                IsRunning = true,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            busyIndicator.SetBinding (VisualElement.IsVisibleProperty, "IsBusy");
            noVerificationLayout.Children.Add (busyIndicator);
            var noTelephonyNote = new Label {
                WidthRequest = 350d,
                TextColor = Color.Maroon,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Italic,
                FontFamily = "Arial"
            };
            noTelephonyNote.SetBinding (VisualElement.IsVisibleProperty, "IhaveNoTelephony");
            // Text is set after the binding, which is safe because only IsVisible is bound on this
            // label, so nothing overwrites the text.
            noTelephonyNote.Text = "Note: Make sure the number you typed is yours. We are not validating now.";
            noVerificationLayout.Children.Add (noTelephonyNote);
            secondPageLayout.Children.Add (noVerificationLayout);
            contentGrid.Children.Add (secondPageLayout);
            rootLayout.Children.Add (contentGrid);

            // Footer with privacy policy link
            var footerLayout = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                Padding = new Thickness (0, 0, 0, 5)
            };
            var privacyPolicyLabel = new Label {
                Text = "Terms and Privacy Policy",
                TextColor = Color.White,
                FontSize = 15d,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // A label has no command of its own, so a tap recognizer carries the binding; it takes
            // the label's BindingContext, so OpenPrivacyPolicyCmd resolves against the same
            // context as the rest of the page.
            var privacyPolicyTap = new TapGestureRecognizer ();
            privacyPolicyTap.SetBinding (TapGestureRecognizer.CommandProperty, "OpenPrivacyPolicyCmd");
            privacyPolicyLabel.GestureRecognizers.Add (privacyPolicyTap);
            footerLayout.Children.Add (privacyPolicyLabel);
            rootLayout.Children.Add (footerLayout);

            // Assigned last so the fully built tree is attached in one step.
            Content = rootLayout;
        }
    }
}

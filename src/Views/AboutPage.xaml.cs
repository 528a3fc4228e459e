/*
 * Builds a branded about screen: the constructor stores the instance in a static field, applies
 * name, button colour and logo read from App.mp, hides navigation bar and back button, and shows
 * the version. Taps open web pages or push the PIN or import pages onto the navigation stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;

namespace AttendanceIndicator.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        /// <summary>
        /// Set by each constructor call to the newest instance; null until one is built.
        /// </summary>
        public static AboutPage ap;
               
        public AboutPage()
        {
            // Must run before BrandPage, which writes to the named controls it creates.
            InitializeComponent();
            ap = this;
            BrandPage();
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            lblVer.Text = App.mp.m_szVersion;         
        }
        public ImageSource LoadImage()
        { // loads company logo from its base64 text
            byte[] imageAsBytes = Convert.FromBase64String(App.mp.m_szImage);
            ImageSource imageSource = ImageSource.FromStream(() => new MemoryStream(imageAsBytes));
            return imageSource;
        }
        public void BrandPage()
        { // changes company logo and sets colours
            lblCompany.Text = App.mp.m_szName;
            btnSetting.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnImport.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            if (App.mp.m_szImage != "")
            {
                img.Source = LoadImage();
            }
            else
            { // set the default logo
                img.Source = ImageSource.FromFile("SytaVan_transp160x80.png");
            }            
        }
        void Web_Tapped(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("http://sytavan.example"));
        }
        void Settings_Tapped(object sender, EventArgs e)
        {
           // PushAsync is not awaited, so the handler returns before navigation finishes.
           Navigation.PushAsync(new  PIN());
        }
        void Import_Tapped(object sender, EventArgs e)
        {
           Navigation.PushAsync(new  import());
        }
        void BtnPrivacy_Clicked(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("https://www.sytavan.example/termsandconditions.html"));
        }
    }
}

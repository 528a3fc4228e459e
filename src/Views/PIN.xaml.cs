/*
 * Guards the settings page with a PIN. The page takes its name and button colours from App.mp, and
 * the login button compares the entered text with App.mp.m_szPIN. A match pushes settings; a
 * mismatch shows an alert and pops back.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AttendanceIndicator.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PIN : ContentPage
    {
        public PIN()
        {
            InitializeComponent();
            BrandPage();


            // With the navigation bar and back button hidden, the page's own btnBack is how the
            // user leaves it.
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
        }

        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            btnLogin.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private void Login_Tapped(object sender, EventArgs e)
        {
            LoginTapped();
        }

        private async Task LoginTapped()
        {
            string szPIN = "";

            // An entry that was never edited can have null Text. Using an empty string instead
            // keeps the comparison defined, so it matches only when m_szPIN is empty.
            if (tbPIN.Text == null)
            {
                szPIN = "";
            } else
            {
                szPIN = tbPIN.Text;
            }

            if (App.mp.m_szPIN == szPIN)
            {
                await Navigation.PushAsync(new settings());
            } else
            {
                await DisplayAlert("PIN Authority", "PIN incorrect", "OK");
                // This runs after the alert is dismissed, so a wrong PIN sends the user back
                // instead of allowing another try.
                await Navigation.PopAsync();
            }

        }
    }
}

/*
 * A settings page that loads connection, method and mode values from the shared App.mp object into
 * its controls. It writes them back when the user taps Back, Areas or WorkGroups, or flips the
 * mode switch. Each save copies the control values into App.mp and also stores them as strings in
 * Application.Current.Properties. The Areas and WorkGroups buttons are mutually exclusive, and the
 * switch state decides which one is enabled.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AttendanceIndicator.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class settings : ContentPage
    {
        /// <summary>
        /// Reassigned by every constructor call, so it refers to the most recently created settings
        /// page.
        /// </summary>
        public static settings m_this;

        public settings()
        {
            InitializeComponent();
            m_this = this;
            BrandPage();
            tbIP.Text = App.mp.m_szServer;
            tbProduct.Text = App.mp.m_nProject.ToString();
            tbPIN.Text = App.mp.m_szPIN;
            tbTimeOut.Text = App.mp.m_nTimeOut.ToString();

            // The order of these items matters because SelectedIndex is what gets stored in
            // m_nMethod. For example, a stored 1 selects "QR Code" and a stored 2 selects "Both".
            cbMethod.Items.Add("Geolocation");
            cbMethod.Items.Add("QR Code");
            cbMethod.Items.Add("Both");
            cbMethod.SelectedIndex = App.mp.m_nMethod;
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            // Switch on enables only WorkGroups and switch off enables only Areas, matching the
            // logic in swWG_Toggled.
            swWG.IsToggled = App.mp.m_bMode;
            if (swWG.IsToggled)
            {
                btnAreas.IsEnabled = false;
                btnWorkGroups.IsEnabled = true;
            }
            else
            {
                btnAreas.IsEnabled = true;
                btnWorkGroups.IsEnabled = false;
            }
        }

        /// <summary>
        /// Color.FromHex parses the single colour string held in m_szColour, and that one colour is
        /// applied to all four buttons.
        /// </summary>
        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            btnCancel.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnAreas.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnWorkGroups.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        }

        /// <summary>
        /// The raw text of tbProduct and tbTimeOut goes into Properties, while App.mp receives the
        /// Int32Parse results. Method is saved as its index string, such as "2", and Mode as
        /// bool.ToString, giving "True" or "False".
        /// </summary>
        void Back_Tapped(object sender, EventArgs e)
        {
            App.mp.CreateUniqueIdentifier();
            Navigation.PopToRootAsync();
            App.mp.m_szServer = tbIP.Text;
            App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
            App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
            App.mp.m_szPIN = tbPIN.Text;
            Xamarin.Forms.Application.Current.Properties["IPAddress"] = App.mp.m_szServer;
            Xamarin.Forms.Application.Current.Properties["Project"] = tbProduct.Text;
            Xamarin.Forms.Application.Current.Properties["PIN"] = tbPIN.Text;
            Xamarin.Forms.Application.Current.Properties["TimeOut"] = tbTimeOut.Text;
            App.mp.m_nMethod = cbMethod.SelectedIndex;
            Xamarin.Forms.Application.Current.Properties["Method"] = cbMethod.SelectedIndex.ToString();
            App.mp.m_bMode = swWG.IsToggled;
            Xamarin.Forms.Application.Current.Properties["Mode"] = swWG.IsToggled.ToString();            
        }

        /// <summary>
        /// Only the controls change here; App.mp and Properties keep their old values until a later
        /// Back, Areas, WorkGroups or switch handler copies the controls across. The PIN field and
        /// the mode switch are left unchanged.
        /// </summary>
        public void ForceSettings(string szIP, string szProject, string szTimeout, string szMethod)
        {
            tbIP.Text = szIP;
            tbProduct.Text = szProject;
            tbTimeOut.Text = szTimeout;
            int i = 0;

            // The picker is matched by exact, case-sensitive label text, so "Both" gives index 2.
            // If no label matches, the current selection is kept.
            foreach (string str in cbMethod.Items)
            {
                if (str == szMethod)
                {
                    cbMethod.SelectedIndex = i;
                }
                i++;
            }
        }

        /// <summary>
        /// Leaves without copying anything, so edits typed on this page are dropped and App.mp and
        /// Properties keep their earlier values.
        /// </summary>
        void Cancel_Tapped(object sender, EventArgs e)
        {
            Navigation.PopToRootAsync();
        }

        /// <summary>
        /// Saves exactly as Back does, but before navigating, so App.mp already holds the entered
        /// values when the areas page is constructed.
        /// </summary>
        void Areas_Tapped(object sender, EventArgs e)
        {
            App.mp.CreateUniqueIdentifier();
            App.mp.m_szServer = tbIP.Text;
            App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
            App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
            App.mp.m_szPIN = tbPIN.Text;
            Xamarin.Forms.Application.Current.Properties["IPAddress"] = App.mp.m_szServer;
            Xamarin.Forms.Application.Current.Properties["Project"] = tbProduct.Text;
            Xamarin.Forms.Application.Current.Properties["PIN"] = tbPIN.Text;
            Xamarin.Forms.Application.Current.Properties["TimeOut"] = tbTimeOut.Text;
            App.mp.m_nMethod = cbMethod.SelectedIndex;
            Xamarin.Forms.Application.Current.Properties["Method"] = cbMethod.SelectedIndex.ToString();
            App.mp.m_bMode = swWG.IsToggled;
            Xamarin.Forms.Application.Current.Properties["Mode"] = swWG.IsToggled.ToString();
            Navigation.PushAsync(new areas());
        }

        /// <summary>
        /// The same save runs before the workgroups page is constructed.
        /// </summary>
        void WorkGroups_Tapped(object sender, EventArgs e)
        {
            App.mp.CreateUniqueIdentifier();
            App.mp.m_szServer = tbIP.Text;
            App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
            App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
            App.mp.m_szPIN = tbPIN.Text;
            Xamarin.Forms.Application.Current.Properties["IPAddress"] = App.mp.m_szServer;
            Xamarin.Forms.Application.Current.Properties["Project"] = tbProduct.Text;
            Xamarin.Forms.Application.Current.Properties["PIN"] = tbPIN.Text;
            Xamarin.Forms.Application.Current.Properties["TimeOut"] = tbTimeOut.Text;
            App.mp.m_nMethod = cbMethod.SelectedIndex;
            Xamarin.Forms.Application.Current.Properties["Method"] = cbMethod.SelectedIndex.ToString();
            App.mp.m_bMode = swWG.IsToggled;
            Xamarin.Forms.Application.Current.Properties["Mode"] = swWG.IsToggled.ToString();
            Navigation.PushAsync(new workgroups());
        }

        /// <summary>
        /// After swapping which button is enabled, this saves every field straight away. As a
        /// result, the new mode, along with any other edits made so far, persists even if the user
        /// then taps Cancel.
        /// </summary>
        void swWG_Toggled(object sender, EventArgs e)
        {
            if (swWG.IsToggled)
            {
                btnAreas.IsEnabled = false;
                btnWorkGroups.IsEnabled = true;
            }
            else
            {
                btnAreas.IsEnabled = true;
                btnWorkGroups.IsEnabled = false;
            }
            App.mp.CreateUniqueIdentifier();
            App.mp.m_szServer = tbIP.Text;
            App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
            App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
            App.mp.m_szPIN = tbPIN.Text;
            Xamarin.Forms.Application.Current.Properties["IPAddress"] = App.mp.m_szServer;
            Xamarin.Forms.Application.Current.Properties["Project"] = tbProduct.Text;
            Xamarin.Forms.Application.Current.Properties["PIN"] = tbPIN.Text;
            Xamarin.Forms.Application.Current.Properties["TimeOut"] = tbTimeOut.Text;
            App.mp.m_nMethod = cbMethod.SelectedIndex;
            Xamarin.Forms.Application.Current.Properties["Method"] = cbMethod.SelectedIndex.ToString();
            App.mp.m_bMode = swWG.IsToggled;
            Xamarin.Forms.Application.Current.Properties["Mode"] = swWG.IsToggled.ToString();
        }
    }
}

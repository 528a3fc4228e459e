/*
 * Lets the user enter a customer ID, sends it to a registration web service and applies the
 * returned customer settings across the app. Pressing Enter in the ID box or tapping Save calls
 * CallServerFunctionRetry, which POSTs the ID as a form body and pulls out the text between the
 * first two ";;;" markers of the reply. That text goes to HandleReturn, or HandleFail runs when
 * the exchange breaks. HandleReturn passes the first row's seven fields to ForceSettings, which
 * stores them in App.mp and Application.Current.Properties, clears selected areas and work groups,
 * and rebrands this page, the home page, the about page and the tab bar.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AttendanceIndicator;
using System.Net;
using Xamarin.Forms.PlatformConfiguration;
using PCLCrypto;

namespace AttendanceIndicator.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class import : ContentPage
    {
        public import()
        {
            InitializeComponent();
            BrandPage();
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            // The box is disabled while the request runs; only HandleFail turns it back on.
            tbID.Completed += delegate
            {
                App.mp.CreateUniqueIdentifier();
                tbID.IsEnabled = false;
                string szCode = "";
                // A null entry becomes an empty code, which is still sent to the server.
                if (tbID.Text != null)
                    szCode = tbID.Text.Trim();
                
                CallServerFunctionRetry(szCode);
            };

        }
        /// <summary>
        /// Reads the name and colour from App.mp, so it shows whatever ForceSettings last stored;
        /// ForceSettings calls it again after changing them.
        /// </summary>
        public void BrandPage() {
            lblCompany.Text = App.mp.m_szName;
            btnSave.BackgroundColor = Color.FromHex( App.mp.m_szColour );
            btnCancel.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        }

        private void Save_Tapped(object sender, System.EventArgs e)
        {
            App.mp.CreateUniqueIdentifier();

            string szCode = "";
            if (tbID.Text != null)
                szCode = tbID.Text.Trim();

            CallServerFunctionRetry(szCode);
        }
        private void Cancel_Tapped(object sender, System.EventArgs e)
        {
            Navigation.PopAsync();
        }

        /// <summary>
        /// Always returns true, and the alert is not awaited, so callers return straight after
        /// showing it.
        /// </summary>
        public bool HandleFail()
        {
            DisplayAlert("Communications Problem", "Customer server not found", "Close");
            tbID.IsEnabled = true;
            return true;
        }
        public bool HandleReturn(string szIn)
        {
            if (szIn != null)
            {
                // Appends ";;;" before App.mp.getReturnedRows turns the text into rows of string
                // fields.
                string[][] szOut = App.mp.getReturnedRows(szIn + ";;;");
                // An empty reply counts as unrecognised even when rows come back; a matched row
                // must hold at least seven fields, indexed 0 to 6.
                if ((szOut.Length > 0) &&(szIn!="") )
                {
                    ForceSettings(szOut[0][0], szOut[0][1], szOut[0][2], szOut[0][3], szOut[0][4], szOut[0][5], szOut[0][6]);
                    DisplayAlert("Customer ID", "Customer settings imported successfully", "Close");
                }
                else
                    DisplayAlert("Customer ID", "This customer ID is not recognised", "Close");
            }

            // Runs after success, after an unrecognised ID and when szIn is null, so the page
            // always closes here.
            Navigation.PopAsync();
            return true;
        }
        public void ForceSettings(string szIP, string szProject, string szTimeout, string szMethod, string szName, string szColour, string szImage)
        {
            App.mp.m_szServer = szIP;
            // Project and timeout go into App.mp as parsed integers but into Properties as the raw
            // strings.
            App.mp.m_nProject = App.mp.Int32Parse(szProject);
            App.mp.m_nTimeOut = App.mp.Int32Parse(szTimeout);
            Application.Current.Properties["IPAddress"] = App.mp.m_szServer;
            Application.Current.Properties["Project"] = szProject;
            Application.Current.Properties["TimeOut"] = szTimeout;
            // "Both" maps to 2, "QR Code" to 1, "Geolocation" to 0; any other text leaves
            // m_nMethod and the stored "Method" unchanged.
            if (szMethod == "Both")
            {
                App.mp.m_nMethod = 2;
                Application.Current.Properties["Method"] = "2";
            }
            if (szMethod == "QR Code")
            {
                App.mp.m_nMethod = 1;
                Application.Current.Properties["Method"] = "1";
            }
            if (szMethod == "Geolocation")
            {
                App.mp.m_nMethod = 0;
                Application.Current.Properties["Method"] = "0";
            }
            // Empty name and colour fall back to fixed defaults so BrandPage always gets a usable
            // hex colour; the image is stored as given, even when empty.
            if (szName == "")
                szName = "sytaVan Ltd";
            App.mp.m_szName = szName;
            Application.Current.Properties["Name"] = szName;
            if (szColour == "")
                szColour = "#CCCCCC";
            App.mp.m_szColour = szColour;
            Application.Current.Properties["Colour"] = szColour;
            App.mp.m_szImage = szImage;
            Application.Current.Properties["Image"] = szImage;
            //We are changing customer so force deselect of all work groups and areas as they wont apply
            Application.Current.Properties["Areas"] = "";
            App.mp.selectedAreas.Clear();
            Application.Current.Properties["WorkGroups"] = "";
            App.mp.selectedWorkGroups.Clear();
            // Now change images etc for this page and all other pages.
            home.ip.BrandPage();
            AboutPage.ap.BrandPage();
            BrandPage();
            ((TabbedPage)Application.Current.MainPage).BarBackgroundColor = Color.FromHex(App.mp.m_szColour);
        }

        public async void CallServerFunctionRetry(string szCode)
        {
            WebResponse response = null;
            System.IO.Stream dataStream = null;
            System.IO.StreamReader reader = null;
            try
            {
                // The string is split at '?': the part before becomes the POST target and the rest
                // the form body, so ID "ABC" sends the body "ID=ABC".
                string szDestination = "http://ftp1.sytavan.example/RegistrationService/Customer.asmx/GetTabletSetupEx?ID=" + szCode;
                int nQuestionMark = szDestination.IndexOf('?');
                string destination = szDestination;
                string parameters = "";
                if (nQuestionMark != -1)
                {
                    destination = szDestination.Substring(0, nQuestionMark);
                    parameters = szDestination.Substring(nQuestionMark + 1, szDestination.Length - nQuestionMark - 1);
                }
                WebRequest request = WebRequest.Create(destination);
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                byte[] bytes = App.mp.StringToAscii(parameters);
                System.IO.Stream os = null;
                try
                { // send the Post
                    // Only a WebException while opening or writing the request stream is handled
                    // here; any other exception reaches the outer catch.
                    os = await request.GetRequestStreamAsync(); //Start the request
                    if (bytes.Length > 0)
                        os.Write(bytes, 0, bytes.Length);
                }
                catch (WebException)
                {
                    HandleFail();
                    return;
                }
                finally
                {
                    if (os != null)
                        os.Dispose();
                }

                response = await request.GetResponseAsync();
                dataStream = response.GetResponseStream();
                reader = new System.IO.StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();
                string szGet = "";
                // For the reply "xx;;;a;b;;;yy" the markers sit at 2 and 8, so szGet is
                // Substring(5, 3), which is "a;b".
                int nPosStart = responseFromServer.IndexOf(";;;", 0);
                if (nPosStart != -1)
                {
                    int nPosEnd = responseFromServer.IndexOf(";;;", nPosStart + 3);
                    if (nPosEnd != -1)
                    {
                        szGet = responseFromServer.Substring(nPosStart + 3, nPosEnd - nPosStart - 3);
                    }
                    else
                    {
                        // With only one marker szGet is still empty, so HandleReturn shows the
                        // unrecognised-ID alert.
                        HandleReturn(szGet);
                        if (dataStream != null)
                            dataStream.Dispose();
                        if (reader != null)
                            reader.Dispose();
                        if (response != null)
                            response.Dispose();
                        return;
                    }
                }
                else
                {
                    // A reply with no marker at all is treated as a communications failure.
                    if (dataStream != null)
                        dataStream.Dispose();
                    if (reader != null)
                        reader.Dispose();
                    if (response != null)
                        response.Dispose();
                    HandleFail();
                    return;
                }
                HandleReturn(szGet);
                if (dataStream != null)
                    dataStream.Dispose();
                if (reader != null)
                    reader.Dispose();
                if (response != null)
                    response.Dispose();
            }
            catch (Exception)
            {
                // Covers failures from the response read and from HandleReturn itself, such as a
                // row with fewer than seven fields, all reported through HandleFail.
                if (dataStream != null)
                    dataStream.Dispose();
                if (reader != null)
                    reader.Dispose();
                if (response != null)
                    response.Dispose();
                HandleFail();
            }
        }
    }
}

/*
 * Fetches rows from a server for the selected areas or work groups, shows them in a list, and lets
 * the user send a Confirm Out request for one row. Refresh_Tapped builds a quoted criteria list
 * and calls App.mp.CallServerFunctionRetry. HandleReturn turns the reply rows into AreaDisplay
 * records bound to cbPresent, with CustomCell as the item template. The rows stay in szPresentRows
 * and the page in the static ip, so a cell's button can find its row and send the same request
 * with that row's ID and name; that reply also goes through HandleReturn and redraws the list. The
 * company name PRINELIN switches the endpoint, the row reading and the cell layout together.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AttendanceIndicator.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class home : ContentPage
    {
        /// <summary>
        /// Rows from the last reply that held any; cells look up their row here by ID. Null until
        /// such a reply arrives.
        /// </summary>
        string[][] szPresentRows;
        /// <summary>
        /// Set to the newest instance by each constructor, so CustomCell reaches page state and
        /// handlers through it.
        /// </summary>
        public static home ip;

        public home ()
        {
            InitializeComponent();
            ip = this;
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            BrandPage();

            // An empty server setting pushes the import page on top; the push is not awaited, so
            // the constructor finishes first.
            if( App.mp.m_szServer == "" )
            {
                Navigation.PushAsync(new import());
            }
        }
        /// <summary>
        /// Name and colour come from App.mp; Color.FromHex needs m_szColour to be a valid hex
        /// colour string.
        /// </summary>
        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            lblCompany.HorizontalOptions = LayoutOptions.End;
            btnRefresh.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        }

        /// <summary>
        /// One list row; CustomCell binds its labels to these property names, so renaming a
        /// property breaks the binding without a compile error.
        /// </summary>
        private class AreaDisplay
        {
            public String Name { get; set; }
            public String ID { get; set; }
            public String Department { get; set; }
            public String Notes { get; set; }
            public Boolean Selected { get; set; }

        }
        void Refresh_Tapped(object sender, EventArgs e)
        {
            // Mode "1" sends work groups as criteria, "0" sends areas.
            String szTogglePage = "0";
            String szCriteria = "";
            if (App.mp.m_bMode)
            {
                szTogglePage = "1";
                foreach (String w in App.mp.selectedWorkGroups)
                {
                    // Each entry is quoted and followed by a comma: areas A and B give "'A','B',",
                    // which the trim below turns into "'A','B'".
                    szCriteria = szCriteria + "'" + w + "',";
                }
            }
            else
            {
                foreach (String w in App.mp.selectedAreas)
                {
                    szCriteria = szCriteria + "'" + w + "',";
                }

            }
            // With nothing selected the string stays empty and the trim is skipped, since
            // Substring(0, -1) would throw.
            if (szCriteria.Length > 0)
            {
                szCriteria = szCriteria.Substring(0, szCriteria.Length - 1);
            }

            // The PRINELIN company uses a separate endpoint whose rows carry a department in column
            // 3; HandleReturn and CustomCell test the same name to read and show that column.
            if (App.mp.m_szName == "PRINELIN")
            {
                // A refresh sends ID "0" and an empty name; a Confirm Out request sends the tapped
                // row's ID and name instead. The reply goes to HandleReturn, a failure to
                // HandleFail.
                App.mp.CallServerFunctionRetry("AttendanceInformationByDepartment?ID=" + App.Encrypt("0")
                    + "&fullName=" + App.Encrypt("") + "&mode=" + App.Encrypt(szTogglePage) + "&criteria=" + App.Encrypt(szCriteria), false, HandleReturn, HandleFail, true);
            }
            else
            {
                App.mp.CallServerFunctionRetry("AttendanceInformation?ID=" + App.Encrypt("0")
                + "&fullName=" + App.Encrypt("") + "&mode=" + App.Encrypt(szTogglePage) + "&criteria=" + App.Encrypt(szCriteria), false, HandleReturn, HandleFail, true);
            }
        }
        /// <summary>
        /// A null reply or null rows leave the list as it was; in every case the method returns
        /// true.
        /// </summary>
        public Boolean HandleReturn(String szIn)
        {
            if (szIn != null)
            {
                // Each row is read as ID, name, notes and, for PRINELIN, department; a shorter row
                // throws here.
                szPresentRows = App.mp.getReturnedRows(szIn);
                var list = new List<AreaDisplay>();

                var cellTemplate = new DataTemplate(typeof(CustomCell));

                if (szPresentRows != null)
                {
                    for (int i = 0; i < szPresentRows.Length; i++)
                    {
                        AreaDisplay rec = new AreaDisplay();
                        rec.Name = szPresentRows[i][1];
                        rec.ID = szPresentRows[i][0];
                        rec.Notes = szPresentRows[i][2];
                        if (App.mp.m_szName == "PRINELIN")
                        {
                            // For other companies Department stays null, and its label is not
                            // placed in the cell.
                            rec.Department = szPresentRows[i][3];
                        }

                        list.Add(rec);
                    }

                    // Each reply replaces the whole item source, so rows missing from the reply
                    // disappear from the list.
                    cbPresent.ItemsSource = list;
                    cbPresent.ItemTemplate = cellTemplate;

                }
            }

            return (true);
        }
        /// <summary>
        /// The failure data is not used; the method only returns false.
        /// </summary>
        public Boolean HandleFail(FailData fd)
        {
            return (false);
        }
        private class CustomCell : ViewCell
        {
            /// <summary>
            /// The department label is always created but is placed in the grid only for PRINELIN.
            /// </summary>
            Label nameText, notesText, departmentText;
            Button btnConfirmOut;

            public void ConfirmOut_Tapped(object sender, EventArgs e)
            {

                // Reads the page's rows through the static instance, so it relies on the most
                // recent home constructed and on a refresh having filled szPresentRows.
                for (int i = 0; i < home.ip.szPresentRows.Length; i++)
                {
                    String[] cRow = home.ip.szPresentRows[i];
                    // A row is matched by its ID, column 0, so only the person tapped is sent even
                    // when two people share a name.
                    if (cRow[0] == ((AreaDisplay)BindingContext).ID)
                    {

                        // The criteria are built the same way as in Refresh_Tapped, so the request
                        // carries the current selection; a change to either copy has to be made in
                        // both.
                        String szTogglePage = "0";
                        String szCriteria = "";
                        if (App.mp.m_bMode)
                        {
                            szTogglePage = "1";
                            foreach (String w in App.mp.selectedWorkGroups)
                            {
                                szCriteria = szCriteria + "'" + w + "',";
                            }
                        }
                        else
                        {
                            foreach (String w in App.mp.selectedAreas)
                            {
                                szCriteria = szCriteria + "'" + w + "',";
                            }

                        }
                        if (szCriteria.Length > 0)
                        {
                            szCriteria = szCriteria.Substring(0, szCriteria.Length - 1);
                        }

                        if (App.mp.m_szName == "PRINELIN")
                        {
                            // The handlers are taken from home.ip, so the reply redraws the page's
                            // list and not anything on the cell.
                            App.mp.CallServerFunctionRetry("AttendanceInformationByDepartment?ID=" + App.Encrypt(cRow[0])
                                + "&fullName=" + App.Encrypt(cRow[1]) + "&mode=" + App.Encrypt(szTogglePage) + "&criteria=" + App.Encrypt(szCriteria), false, home.ip.HandleReturn, home.ip.HandleFail, true);
                        }
                        else
                        {
                            App.mp.CallServerFunctionRetry("AttendanceInformation?ID=" + App.Encrypt(cRow[0])
                            + "&fullName=" + App.Encrypt(cRow[1]) + "&mode=" + App.Encrypt(szTogglePage) + "&criteria=" + App.Encrypt(szCriteria), false, home.ip.HandleReturn, home.ip.HandleFail, true);
                        }
                    }

                }
            }
            /// <summary>
            /// Each label binds to an AreaDisplay property by name, and the cell's BindingContext
            /// is the AreaDisplay that the tap handler reads.
            /// </summary>
            public CustomCell()
            {
                nameText = new Label();
                nameText.VerticalTextAlignment = TextAlignment.Center;
                nameText.HorizontalTextAlignment = TextAlignment.Center;
                nameText.SetBinding(Label.TextProperty, "Name");

                departmentText = new Label();
                departmentText.VerticalTextAlignment = TextAlignment.Center;
                departmentText.HorizontalTextAlignment = TextAlignment.Center;
                departmentText.SetBinding(Label.TextProperty, "Department");

                notesText = new Label();
                notesText.VerticalTextAlignment = TextAlignment.Center;
                notesText.HorizontalTextAlignment = TextAlignment.Center;
                notesText.SetBinding(Label.TextProperty, "Notes");

                btnConfirmOut = new Button();
                btnConfirmOut.FontSize = 10;
                btnConfirmOut.Text = "Confirm Out";
                btnConfirmOut.Clicked += ConfirmOut_Tapped;
                btnConfirmOut.SetBinding(Button.IsPressedProperty, "Selected");

                Grid cellGrid = new Grid();
                RowDefinition rd = new RowDefinition();
                cellGrid.RowDefinitions.Add(rd);

                // A ColumnDefinition created without a width is star-sized, so the columns share
                // the row width equally.
                ColumnDefinition cd = new ColumnDefinition();
                if (App.mp.m_szName == "PRINELIN")
                {
                    cellGrid.ColumnDefinitions.Add(cd);
                    cellGrid.ColumnDefinitions.Add(cd);
                    cellGrid.ColumnDefinitions.Add(cd);
                    cellGrid.ColumnDefinitions.Add(cd);
                    
                    // Children.Add takes the column first and then the row, so every control sits
                    // in row 0.
                    cellGrid.Children.Add(nameText, 0, 0);
                    cellGrid.Children.Add(departmentText, 1, 0);
                    cellGrid.Children.Add(notesText, 2, 0);
                    cellGrid.Children.Add(btnConfirmOut, 3, 0);
                }
                else
                {
                    // Without a department, notes move to column 1 and the button to column 2.
                    cellGrid.ColumnDefinitions.Add(cd);
                    cellGrid.ColumnDefinitions.Add(cd);
                    cellGrid.ColumnDefinitions.Add(cd);

                    cellGrid.Children.Add(nameText, 0, 0);
                    cellGrid.Children.Add(notesText, 1, 0);
                    cellGrid.Children.Add(btnConfirmOut, 2, 0);
                }
                // The grid becomes the cell's whole content, with one such cell for each list
                // item.
                this.View = cellGrid;

            }
        }
    }
}

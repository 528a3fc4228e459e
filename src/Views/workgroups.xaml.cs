/*
 * Lists the project's work groups from the server's "GetWorkGroups" reply as rows of a name and a
 * switch, and saves which ones are switched on. The constructor starts the server call, and the
 * list stays empty until HandleReturn builds one WorkGroupDisplay per returned row and binds them
 * through the CustomCell template. Each cell's switch handler edits the shared
 * App.mp.selectedWorkGroups list and rewrites the "WorkGroups" property from it. Back only pops
 * the page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AttendanceIndicator.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class workgroups : ContentPage
    {
        /// <summary>
        /// Rows as split by App.mp.getReturnedRows; only column 0 of each row is read.
        /// </summary>
        string[][] szWorkGroupRows;

        public workgroups()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);

            App.mp.CallServerFunctionRetry("GetWorkGroups", false, HandleReturn, HandleFail, true);
        }

        void Back_Tapped(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        class CustomCell : ViewCell
        {
            Label workGroupText;
            Switch selectedText;

            /// <summary>
            /// For example, with the list ["A"], switching "B" on finds no match, so "B" is
            /// appended and "A;;;B;;;" is stored. Switching "A" off then removes it and stores
            /// "B;;;".
            /// </summary>
            public void cbWorkGroups_SelectionChanged(object sender, EventArgs e)
            {
                var toggled = ((ToggledEventArgs)e).Value;

                // Membership follows the switch: a name is added when switched on and absent, and
                // removed when switched off.
                bool bAdd = toggled;

                // The scan stops at the first entry equal to the label, so at most one entry is
                // removed per toggle.
                for (int i = 0; i < App.mp.selectedWorkGroups.Count; i++)
                {
                    if (App.mp.selectedWorkGroups[i] == workGroupText.Text)
                    {
                        if (!toggled)
                        {
                            App.mp.selectedWorkGroups.RemoveAt(i);
                        }
                        bAdd = false;
                        break;
                    }
                }

                if (bAdd)
                {
                    App.mp.selectedWorkGroups.Add(workGroupText.Text);
                }

                // Stored as "A;;;B;;;", the form App's constructor reads back.
                string szWorkGroups = "";

                // The whole string is rebuilt from the list on each toggle, and an empty list
                // stores "".
                foreach (string s in App.mp.selectedWorkGroups)
                {
                    szWorkGroups += s + ";;;";
                }

                Application.Current.Properties["WorkGroups"] = szWorkGroups;
            }

            public CustomCell()
            {
                workGroupText = new Label();
                workGroupText.VerticalTextAlignment = TextAlignment.Center;
                workGroupText.HorizontalTextAlignment = TextAlignment.Center;
                workGroupText.SetBinding(Label.TextProperty, "Name");

                selectedText = new Switch();
                // As on the areas page, the handler also runs when the binding turns on a saved work
                // group, after the label that comes first in the grid has its name.
                selectedText.Toggled += cbWorkGroups_SelectionChanged;
                selectedText.SetBinding(Switch.IsToggledProperty, "Selected");

                var view = new Grid();
                view.RowDefinitions.Add(new RowDefinition());
                view.ColumnDefinitions.Add(new ColumnDefinition());
                view.ColumnDefinitions.Add(new ColumnDefinition());

                view.Children.Add(workGroupText, 0, 0);
                view.Children.Add(selectedText, 1, 0);
                View = view;
            }
        }

        class WorkGroupDisplay
        {
            public string Name { get; set; }

            public bool Selected { get; set; }
        }

        /// <summary>
        /// A null reply, or rows that come back null, leave the list as it was; true is returned in
        /// every case.
        /// </summary>
        public bool HandleReturn(string szIn)
        {
            if (szIn != null)
            {
                // The first column of each returned row is taken as the work group name.
                szWorkGroupRows = App.mp.getReturnedRows(szIn);

                List<WorkGroupDisplay> cData = new List<WorkGroupDisplay>();
                DataTemplate cellTemplate = new DataTemplate(typeof(CustomCell));

                if (szWorkGroupRows != null)
                {
                    for (int i = 0; i < szWorkGroupRows.Length; i++)
                    {
                        WorkGroupDisplay wd = new WorkGroupDisplay();

                        wd.Name = szWorkGroupRows[i][0];
                        // Exact, case-sensitive match against the saved names, so each switch
                        // starts in its saved state.
                        wd.Selected = App.mp.selectedWorkGroups.Contains(szWorkGroupRows[i][0]);
                        cData.Add(wd);
                    }

                    cbWorkGroups.ItemsSource = cData;
                    cbWorkGroups.ItemTemplate = cellTemplate;
                }
            }

            return true;
        }

        /// <summary>
        /// Leaves the page unchanged and returns false.
        /// </summary>
        public bool HandleFail(FailData fd)
        {
            return false;
        }
    }
}

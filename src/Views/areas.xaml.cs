/*
 * Shows the areas returned by the server as a list with one switch each, and keeps the shared
 * selected-area list in step with those switches. The constructor sends the GetAreas request, and
 * HandleReturn turns the returned rows into AreaDisplay items, marking those already named in
 * App.mp.selectedAreas. It then binds them to cbAreas through CustomCell. Each switch change
 * updates App.mp.selectedAreas and rewrites the whole list into the "Areas" application property.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AttendanceIndicator.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class areas : ContentPage
    {
        /// <summary>
        /// Rows from the GetAreas reply; only the first element of each row is read, as the area
        /// name.
        /// </summary>
        string[][] szAreaRows;

        static areas ar;

        public areas()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            ar = this;
            btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);

            // The reply is handled by HandleReturn, which fills the list, and failures go to
            // HandleFail.
            App.mp.CallServerFunctionRetry("GetAreas", false, HandleReturn, HandleFail, true);
        }

        void Back_Tapped(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        class CustomCell : ViewCell
        {
            Label areaText;
            Switch selectedText;

            public void cbAreas_SelectionChanged(object sender, EventArgs e)
            {
                var toggled = ((ToggledEventArgs)e).Value;

                // Membership follows the switch: a name is added when switched on and absent, and
                // removed when switched off.
                bool bAdd = toggled;

                // Only the first matching name is handled because of the break, so a duplicate
                // later in the list stays even when switched off.
                for (int i = 0; i < App.mp.selectedAreas.Count; i++)
                {
                    if(App.mp.selectedAreas[i] == areaText.Text)
                    {
                        if (!toggled)
                        {
                            App.mp.selectedAreas.RemoveAt(i);
                        }
                        bAdd = false;

                        break;
                    }
                }

                if (bAdd)
                {
                    App.mp.selectedAreas.Add(areaText.Text);
                }

                // Each name is followed by ";;;", so North and East give "North;;;East;;;" and an
                // empty selection stores an empty string.
                string szAreas = "";

                foreach (string s in App.mp.selectedAreas)
                {
                    szAreas += s + ";;;";
                }

                Application.Current.Properties["Areas"] = szAreas;

            }

            public CustomCell()
            {
                areaText = new Label();
                areaText.VerticalTextAlignment = TextAlignment.Center;
                areaText.HorizontalTextAlignment = TextAlignment.Center;
                areaText.SetBinding(Label.TextProperty, "Name");

                selectedText = new Switch();
                // The handler is attached before the binding, so it also runs when the binding turns
                // on a saved area; the label comes first in the grid so that its name is set by then.
                selectedText.Toggled += cbAreas_SelectionChanged;
                selectedText.SetBinding(Switch.IsToggledProperty, "Selected");

                var view = new Grid();
                view.RowDefinitions.Add(new RowDefinition());
                view.ColumnDefinitions.Add(new ColumnDefinition());
                view.ColumnDefinitions.Add(new ColumnDefinition());

                view.Children.Add(areaText, 0, 0);
                view.Children.Add(selectedText, 1, 0);
                View = view;
            }
        }

        /// <summary>
        /// Row model for the list; its property names must match the "Name" and "Selected" binding
        /// paths used in CustomCell.
        /// </summary>
        class AreaDisplay
        {
            public string Name { get; set; }

            public bool Selected { get; set; }
        }

        public bool HandleReturn(string szIn)
        {
            // A null reply leaves the list untouched but still returns true.
            if (szIn != null)
            {
                szAreaRows = App.mp.getReturnedRows(szIn);

                List<AreaDisplay> cData = new List<AreaDisplay>();
                DataTemplate cellTemplate = new DataTemplate(typeof(CustomCell));

                if (szAreaRows != null)
                {
                    for (int i = 0; i < szAreaRows.Length; i++)
                    {
                        AreaDisplay ad = new AreaDisplay();

                        ad.Name = szAreaRows[i][0];
                        ad.Selected = false;

                        // Marks the row on when its name is saved, so with rows North and South
                        // and North saved, only North's switch starts on.
                        foreach(string s in App.mp.selectedAreas)
                        {
                            if(s == szAreaRows[i][0])
                            {
                                ad.Selected = true;
                            }
                        }
                        cData.Add(ad);
                    }

                    // The list is only replaced when rows were parsed; otherwise the previous
                    // contents stay.
                    cbAreas.ItemsSource = cData;
                    cbAreas.ItemTemplate = cellTemplate;
                }
            }

            return true;
        }

        public bool HandleFail(FailData fd)
        {
            // A failure only reports false and changes nothing on the page.
            return false;
        }
    }
}

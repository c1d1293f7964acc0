/*
 * Builds the main window and connects its controls to the audio processing API. All API setup runs
 * in the Loaded handler. It creates one DAX2API object and casts it to three interfaces, calls
 * Initialize, fills the endpoint and profile lists, and attaches and registers the callback
 * logger. It then syncs each toggle with the current API value and gives it a Click handler that
 * writes changes back. The endpoint SelectionChanged handler is attached in the constructor and
 * relies on api and apiEndpoint having been set in Loaded, before the list gets any items.
 */
using GalviVia;
using System;
using System.Windows;

namespace CSClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private IGalviViaManager api;
        private IGalviViaAdvanced apiAdvanced;
        private IGalviViaEndpointIntelligence apiEndpoint;
        private DAX2APIEvent callback = new DAX2APIEvent();

        public MainWindow()
        {
            InitializeComponent();

            Loaded += delegate(object sender, RoutedEventArgs e2) {
                // One COM object serves all three interfaces, so the casts below query the same
                // instance rather than creating new ones.
                DAX2API raw = new DAX2API();

                api = (IGalviViaManager)raw;
                apiAdvanced = (IGalviViaAdvanced)raw;
                apiEndpoint = (IGalviViaEndpointIntelligence)raw;

                // Initialize
                api.Initialize("Admin");

                // "ALL" at position 0 shifts every endpoint down by one, so list position i+1
                // stands for API endpoint i.
                endpointList.Items.Add("ALL");
                for(int i = 0; i < apiEndpoint.EndpointCount; i++)
                {
                    string name;
                    uint  form;
                    bool offload, isDefault;

                    apiEndpoint.GetEndpointData(i, out name, out form, out offload, out isDefault);

                    // The prefixes stack: a default, offloaded endpoint named X is shown as
                    // "(Default) DSP: X".
                    if (offload)
                    {
                        name = "DSP: " + name;
                    }
                    if (isDefault)
                    {
                        name = "(Default) " + name;
                    }

                    endpointList.Items.Add(name);
                }

                // This selection fires SelectionChanged, which sets SelectedEndpoint to -1 for
                // "ALL" and refreshes the on/off toggle.
                endpointList.SelectedIndex = 0;

                // Register for callbacks
                callback.message = message;
                // The message box is assigned before registering, so the earliest notifications
                // already have somewhere to go.
                apiAdvanced.RegisterCallback(callback);

                // Fentetia On/Off
                buttonOnOff.IsChecked = api.FentetiaEnable;
                buttonOnOff.Click += delegate(object s, RoutedEventArgs e1)
                {

                    // IsChecked is a nullable bool, so comparing it with true treats an
                    // indeterminate state as off.
                    if (buttonOnOff.IsChecked == true)
                    {
                       api.FentetiaEnable = true;
                    }
                    else
                    {
                       api.FentetiaEnable = false;
                    }
                };

                // The order matters because the list position is passed straight through as the
                // ActiveProfile index.
                profiles.Items.Add("Movie");
                profiles.Items.Add("Music");
                profiles.Items.Add("Game");
                profiles.Items.Add("Voice");
                profiles.Items.Add("Advanced");
                profiles.Items.Add("Intelligent");
                profiles.SelectedIndex = api.ActiveProfile;
                
                setProfile.Click += delegate (object s, RoutedEventArgs e1)
                {
                    // -1 means nothing is selected, in which case no API call is made.
                    if (profiles.SelectedIndex != -1)
                    {
                        try {
                            api.ActiveProfile = profiles.SelectedIndex;
                        }
                        catch (Exception except) {
                            // On failure the error is shown, but the combo box keeps the selection
                            // the user picked.
                            MessageBox.Show(except.ToString());
                        }
                    }
                };

                BESwitch.IsChecked = api.BassEnhancerEnable == 1;
                BESwitch.Click += delegate (object s, RoutedEventArgs e1)
                {
                    try {
                        // The API takes 1 for on and 0 for off.
                        api.BassEnhancerEnable = BESwitch.IsChecked == true ? 1 : 0;
                    }
                    catch (Exception except) {
                        MessageBox.Show(except.ToString());
                        // The toggle is re-synced with the value the API reports, so it does not
                        // show a state that was never applied.
                        BESwitch.IsChecked = api.BassEnhancerEnable == 1;
                    }
                };

                SVSwitch.IsChecked = api.SurroundVirtualizerEnable == 1;
                SVSwitch.Click += delegate(object s, RoutedEventArgs e1)
                {
                    try
                    {
                        api.SurroundVirtualizerEnable = SVSwitch.IsChecked == true ? 1 : 0;
                    }
                    catch (Exception except)
                    {
                        MessageBox.Show(except.ToString());
                        SVSwitch.IsChecked = api.SurroundVirtualizerEnable == 1;
                    }
                };
            };

            endpointList.SelectionChanged += delegate (object s, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                if (endpointList.SelectedIndex != -1)
                {
                    // Subtracting one turns "ALL" into -1 and the first real endpoint into 0.
                    apiEndpoint.SelectedEndpoint = endpointList.SelectedIndex - 1;

                    // The toggle is read again so it shows the value the API reports for the new
                    // selection.
                    buttonOnOff.IsChecked = api.FentetiaEnable;
                }
            };
        }
    }
}

/*
 * Implements the server's settings window, a set of tab panels whose controls are filled from the
 * shared AirScreenGlobalParameters values when the window loads. Edits mostly go back into those
 * globals at once, and the owner window, which must be a MainViewer, is told about wallpaper, view
 * and network changes. Activation runs in two steps: Activate_Click starts it and sets
 * refreshStatus, and the licensing callbacks then move onto the UI thread through the Dispatcher,
 * read the result, refresh the controls and call UpdateSettings. The remaining values are written
 * to the config XML by UpdateSettings when the window closes. A raw window-procedure hook also
 * reports the outcome of a window message while the iOS panel is showing.
 */
using AirScreenPCServer.Control;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DialogResult = System.Windows.Forms.DialogResult;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using System.Windows.Threading;
using System.Windows.Interop;

namespace AirScreenPCServer
{
    /// <summary>
    /// SettingsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private enum ControlTab { About, View, Wallpaper, License }

        /// <summary>
        /// One-shot guard. Activate_Click sets it to true, and only the first licensing callback
        /// after that clears it and updates the UI. Any callback that arrives while it is false is
        /// ignored.
        /// </summary>
        private bool refreshStatus = false;
        /// <summary>
        /// Activation key that GetActivateResult returns in a callback. UpdateSettings saves it
        /// only when activateResult is Activated.
        /// </summary>
        private string activationKey = "";
        /// <summary>
        /// Until Activate_Click assigns it, this holds the enum's default value. UpdateSettings
        /// checks it to decide whether the license fields get written.
        /// </summary>
        private Activation.ActivateResult activateResult;
        /// <summary>
        /// Light gray used for every tab that is not selected; the selected tab is painted white.
        /// </summary>
        private SolidColorBrush DefaultBrush = new SolidColorBrush(Color.FromArgb(255, 244, 244, 244));

        public SettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The HwndSource only exists once the window handle has been created, so the hook is added
        /// here rather than in the constructor, where FromVisual would not yet return a source.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Only message 1124 is handled: a wParam of 0 reports success and any other value reports
        /// failure. A box is shown only while the iOS panel is visible, but the message is marked
        /// handled either way. Other messages leave handled false, so WPF keeps processing them.
        /// </summary>
        private IntPtr WndProc(System.IntPtr hwnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            if (msg == 1124)
            {
                if (IOSServerPanel.Visibility == Visibility.Visible)
                {
                    if ((int)wParam == 0)
                    {
                        MessageBox.Show("Registration completed Successfully!");
                    }
                    else
                    {
                        MessageBox.Show("Registration failed.");
                    }
                }
                
                handled = true;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Controls are filled before a panel is chosen. An expired license opens straight on the
        /// License tab so the key can be entered; every other status opens on About.
        /// </summary>
        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitSettings();

            if (AirScreenGlobalParameters.licenseStatus == AirScreenGlobalParameters.LicenseStatus.Expired)
            {
                ShowLicensePanel();
            }
            else
            {
                ShowAboutTabPanel();
            }
        }

        private void InitSettings()
        {
            AboutText.Text = "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + "\nAirScreen, Northwind Systems Ltd.\nwww.northwind-systems.example";

            // An empty wallpaper path means the default background, which the checked checkbox
            // represents.
            if (AirScreenGlobalParameters.xmlWallpaper != "")
            {
                WallpaperBox.Text = AirScreenGlobalParameters.xmlWallpaper;
                WallpaperCheckBox.IsChecked = false;
            }
            else
            {
                WallpaperBox.Text = "";
                WallpaperCheckBox.IsChecked = true;
            }

            // Handlers are attached only after IsChecked has been set, so the initial assignment
            // does not fire them. If it did, the handler would call ChangeBackground and overwrite
            // xmlWallpaper during loading.
            WallpaperCheckBox.Checked += WallpaperCheckBox_Checked;
            WallpaperCheckBox.Unchecked += WallpaperCheckBox_Unchecked;

            KeyBox.Text = AirScreenGlobalParameters.xmlProductKey;
            
            // Only the stored values "4" and "8" select a radio button; any other value leaves
            // both buttons as the markup defines them.
            if (AirScreenGlobalParameters.xmlClientView == "4")
            {
                View1.IsChecked = true;
            }
            else if (AirScreenGlobalParameters.xmlClientView == "8")
            {
                View2.IsChecked = true;
            }

            // Each interface is listed as "Name@Address". The item whose address text equals the
            // stored IP gets selected. If none match, nothing is selected; if several match, the
            // last one wins.
            for(int i=0; i<AirScreenGlobalParameters.availableNetworkInterface.Count;i++)
            {
                NetworkInterfaceInfo info = AirScreenGlobalParameters.availableNetworkInterface[i];
                ComboBoxItem boxItem = new ComboBoxItem();
                boxItem.Content = info.Name + "@" + info.Address.ToString();
                NetworkInterfaceBox.Items.Add(boxItem);

                if (info.Address.ToString() == AirScreenGlobalParameters.xmlNetworkInterfaceIp)
                {
                    NetworkInterfaceBox.SelectedIndex = i;
                }
            }
        }

        /// <summary>
        /// License fields go to both the XML and the registry, but only after a successful
        /// activation. The other settings are written every time. Exceptions propagate to the
        /// caller, which for the Closed handler means they are caught and shown.
        /// </summary>
        private void UpdateSettings()
        {
            if (activateResult == Activation.ActivateResult.Activated)
            {
                // This stores KeyBox's raw text, not the normalized key that MatchLicenseKey
                // produced in Activate_Click.
                AirScreenGlobalParameters.xmlProductKey = KeyBox.Text;
                AirScreenGlobalParameters.xmlActivationKey = activationKey;

                NativeHelper.WriteConfigureXML("ProductKey", AirScreenGlobalParameters.xmlProductKey);
                // The hardware id may have been computed and cached by Activate_Click.
                NativeHelper.WriteConfigureXML("ProductHardwareId", AirScreenGlobalParameters.xmlHardwareId);
                NativeHelper.WriteConfigureXML("ActivationKey", AirScreenGlobalParameters.xmlActivationKey);
                NativeHelper.WriteRegistry("pk",AirScreenGlobalParameters.xmlProductKey);
                NativeHelper.WriteRegistry("ak", AirScreenGlobalParameters.xmlActivationKey);
            }

            NativeHelper.WriteConfigureXML("Wallpaper", AirScreenGlobalParameters.xmlWallpaper);
            NativeHelper.WriteConfigureXMLAttribute("Annotation", "Location", AirScreenGlobalParameters.xmlAnnotationLocation);
            NativeHelper.WriteConfigureXML("ClientView", AirScreenGlobalParameters.xmlClientView);
            // The flag is stored as the literal text "True" or "False".
            NativeHelper.WriteConfigureXML("FileSharingToggle", AirScreenGlobalParameters.xmlFileSharingToggle ? "True" : "False");
            NativeHelper.WriteConfigureXML("FileSharingFolder", AirScreenGlobalParameters.xmlFileSharingFolder);
            NativeHelper.WriteConfigureXML("NetworkInterface", AirScreenGlobalParameters.xmlNetworkInterfaceIp);
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left button is down, so the
            // check comes first.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void CloseButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The path is put into WallpaperBox before the checkbox is unchecked. If the box was
        /// checked, unchecking fires WallpaperCheckBox_Unchecked, which reads WallpaperBox.Text, so
        /// the order keeps it from picking up the old path.
        /// </summary>
        private void ChooseWallpaper_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFile = new System.Windows.Forms.OpenFileDialog();
            openFile.Title = "Select AirScreen Server Wallpaper";
            // Filter text is a description, a '|', then ';'-separated patterns.
            openFile.Filter = "Image files (*.jpg, *.jpeg, *.jpe, *.jfif, *.png, *.bmp) | *.jpg; *.jpeg; *.jpe; *.jfif; *.png; *.bmp";

            if (openFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                AirScreenGlobalParameters.xmlWallpaper = openFile.FileName;
                WallpaperBox.Text = AirScreenGlobalParameters.xmlWallpaper;

                WallpaperCheckBox.IsChecked = false;
                (this.Owner as MainViewer).ChangeBackground(AirScreenGlobalParameters.xmlWallpaper);
            }
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // An empty result means the text held no recognizable key, and the method returns
            // without any feedback.
            string productKey = NativeHelper.MatchLicenseKey(KeyBox.Text);
            if (productKey == "")
            {
                return;
            }

            try
            {
                // Set before the request starts so the callbacks recognize that an activation is
                // pending.
                refreshStatus = true;

                string hardwareId = AirScreenGlobalParameters.xmlHardwareId;
                // This local hides the field, and an empty activation key is always passed in. The
                // real key arrives later through GetActivateResult.
                string activationKey = "";

                // The hardware id is computed on the first activation only and cached in the
                // globals, so UpdateSettings can save it.
                if (hardwareId == "")
                {
                    hardwareId = Activation.GetCurrentHardwareId();
                    AirScreenGlobalParameters.xmlHardwareId = hardwareId;
                }

                activateResult = Activation.ActivateKeys(productKey, hardwareId, activationKey);
                Activation.serverLicensingClient.OnLicensingComplete += new SoftActivate.Licensing.LicensingCompleteEventHandler(OnLicensingComplete);
                Activation.serverLicensingClient.OnLicensingException += new SoftActivate.Licensing.LicensingExceptionEventHandler(OnLicensingException);

                BeginWaitingAnimation();

                // The button stays disabled until one of the licensing callbacks re-enables it.
                ActivateBtn.IsEnabled = false;
            }
            catch (Exception ex)
            {
                // Failures to start activation are shown in the status box instead of being
                // thrown.
                LicenseStatusBox.Text = ex.Message;
                return;
            }
        }

        /// <summary>
        /// Runs like OnLicensingComplete: the exception object is not used, and the result is read
        /// from Activation instead. Unlike the completion path, it leaves the global license status
        /// unchanged.
        /// </summary>
        private void OnLicensingException(System.Exception ex)
        {
            if (this.refreshStatus == true)
            {
                this.refreshStatus = false;
                string activateKey = "";
                activateResult = Activation.GetActivateResult(out activateKey);
                // Invoke at Send priority runs the delegate on the UI thread ahead of other queued
                // work and blocks the calling thread until it finishes.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate ()
                {
                    LicenseStatusBox.Text = activateResult.ToString();
                    this.activationKey = activateKey;
                    ActivateBtn.IsEnabled = true;
                    StopWaitingAnimation();
                    UpdateSettings();
                }));
            }
        }

        /// <summary>
        /// Clears the guard, fetches the final result and activation key, then on the UI thread
        /// shows the result, restores the button, hides the animation and saves.
        /// </summary>
        private void OnLicensingComplete()
        {
            if (this.refreshStatus == true)
            {
                this.refreshStatus = false;
                string activateKey = "";
                activateResult = Activation.GetActivateResult(out activateKey);
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate ()
                {
                    LicenseStatusBox.Text = activateResult.ToString();
                    this.activationKey = activateKey;
                    ActivateBtn.IsEnabled = true;

                    StopWaitingAnimation();
                    UpdateSettings();
                    // This is set after saving, so a later visit to the License tab hides the key
                    // entry and shows "License is activated".
                    AirScreenGlobalParameters.licenseStatus = AirScreenGlobalParameters.LicenseStatus.Activated;
                }));
            }
        }

        /// <summary>
        /// The first child of LoadingControl must be a LoadingAnimation. It is shown and started
        /// here and collapsed and stopped in StopWaitingAnimation.
        /// </summary>
        private void BeginWaitingAnimation()
        {
            LoadingControl.Visibility = Visibility.Visible;
            (LoadingControl.Children[0] as AirScreenPCServer.Control.LoadingAnimation).StartAnimation();
        }

        private void StopWaitingAnimation()
        {
            LoadingControl.Visibility = Visibility.Collapsed;
            (LoadingControl.Children[0] as AirScreenPCServer.Control.LoadingAnimation).StopAnimation();
        }

        /// <summary>
        /// Restarting on completion keeps the animation looping until StopWaitingAnimation
        /// collapses it.
        /// </summary>
        private void WaitingAnimation_Completed(object sender, EventArgs e)
        {
            BeginWaitingAnimation();
        }

        /// <summary>
        /// The handlers attached in InitSettings are detached before saving. Errors from
        /// UpdateSettings are shown as a tip, because the window is already closing.
        /// </summary>
        private void SettingsWindow_Closed(object sender, EventArgs e)
        {
            WallpaperCheckBox.Checked -= WallpaperCheckBox_Checked;
            WallpaperCheckBox.Unchecked -= WallpaperCheckBox_Unchecked;

            try
            {
                UpdateSettings();
            }
            catch(Exception ex)
            {
                InfoTip.Show(ex.Message);
            }
        }

        /// <summary>
        /// An empty path selects the default background. WallpaperBox keeps its text, so unchecking
        /// the box restores the chosen image.
        /// </summary>
        private void WallpaperCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            AirScreenGlobalParameters.xmlWallpaper = "";
            (this.Owner as MainViewer).ChangeBackground(AirScreenGlobalParameters.xmlWallpaper);
        }

        /// <summary>
        /// The path is taken from WallpaperBox, which ChooseWallpaper_Click or InitSettings filled.
        /// </summary>
        private void WallpaperCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            AirScreenGlobalParameters.xmlWallpaper = WallpaperBox.Text;
            (this.Owner as MainViewer).ChangeBackground(AirScreenGlobalParameters.xmlWallpaper);
        }

        /// <summary>
        /// Each Show method sets all seven tab backgrounds and all seven panels, so exactly one tab
        /// is white and one panel is visible. Adding a tab means updating every Show method.
        /// </summary>
        private void ShowAboutTabPanel()
        {
            AboutTab.Background = Brushes.White;
            ViewTab.Background = DefaultBrush;
            WallpaperTab.Background = DefaultBrush;
            NetworkTab.Background = DefaultBrush;
            LicenseTab.Background = DefaultBrush;
            PinCodeTab.Background = DefaultBrush;
            IOSMirrorTab.Background = DefaultBrush;

            AboutPanel.Visibility = Visibility.Visible;
            ViewPanel.Visibility = Visibility.Collapsed;
            WallpaperPanel.Visibility = Visibility.Collapsed;
            NetworkPanel.Visibility = Visibility.Collapsed;
            LicensePanel.Visibility = Visibility.Collapsed;
            PinCodePanel.Visibility = Visibility.Collapsed;
            IOSServerPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowViewTabPanel()
        {
            AboutTab.Background = DefaultBrush;
            ViewTab.Background = Brushes.White;
            WallpaperTab.Background = DefaultBrush;
            NetworkTab.Background = DefaultBrush;
            LicenseTab.Background = DefaultBrush;
            PinCodeTab.Background = DefaultBrush;
            IOSMirrorTab.Background = DefaultBrush;

            AboutPanel.Visibility = Visibility.Collapsed;
            ViewPanel.Visibility = Visibility.Visible;
            WallpaperPanel.Visibility = Visibility.Collapsed;
            NetworkPanel.Visibility = Visibility.Collapsed;
            LicensePanel.Visibility = Visibility.Collapsed;
            PinCodePanel.Visibility = Visibility.Collapsed;
            IOSServerPanel.Visibility = Visibility.Collapsed;

            // ViewMode_Checked is called directly because the Checked event does not fire again
            // for a radio button that is already checked. This re-pushes the stored view to the
            // owner. Passing null for e is fine, since the handler never reads it.
            if (AirScreenGlobalParameters.xmlClientView == "4")
            {
                ViewMode_Checked(View1, null);
            }
            else if (AirScreenGlobalParameters.xmlClientView == "8")
            {
                ViewMode_Checked(View2, null);
            }
        }

        private void ShowWallpaperPanel()
        {
            AboutTab.Background = DefaultBrush;
            ViewTab.Background = DefaultBrush;
            WallpaperTab.Background = Brushes.White;
            NetworkTab.Background = DefaultBrush;
            LicenseTab.Background = DefaultBrush;
            PinCodeTab.Background = DefaultBrush;
            IOSMirrorTab.Background = DefaultBrush;

            AboutPanel.Visibility = Visibility.Collapsed;
            ViewPanel.Visibility = Visibility.Collapsed;
            WallpaperPanel.Visibility = Visibility.Visible;
            NetworkPanel.Visibility = Visibility.Collapsed;
            LicensePanel.Visibility = Visibility.Collapsed;
            PinCodePanel.Visibility = Visibility.Collapsed;
            IOSServerPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowNetworkPanel()
        {
            AboutTab.Background = DefaultBrush;
            ViewTab.Background = DefaultBrush;
            WallpaperTab.Background = DefaultBrush;
            NetworkTab.Background = Brushes.White;
            LicenseTab.Background = DefaultBrush;
            PinCodeTab.Background = DefaultBrush;
            IOSMirrorTab.Background = DefaultBrush;

            AboutPanel.Visibility = Visibility.Collapsed;
            ViewPanel.Visibility = Visibility.Collapsed;
            WallpaperPanel.Visibility = Visibility.Collapsed;
            NetworkPanel.Visibility = Visibility.Visible;
            LicensePanel.Visibility = Visibility.Collapsed;
            PinCodePanel.Visibility = Visibility.Collapsed;
            IOSServerPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowLicensePanel()
        {
            AboutTab.Background = DefaultBrush;
            ViewTab.Background = DefaultBrush;
            WallpaperTab.Background = DefaultBrush;
            NetworkTab.Background = DefaultBrush;
            LicenseTab.Background = Brushes.White;
            PinCodeTab.Background = DefaultBrush;
            IOSMirrorTab.Background = DefaultBrush;

            AboutPanel.Visibility = Visibility.Collapsed;
            ViewPanel.Visibility = Visibility.Collapsed;
            WallpaperPanel.Visibility = Visibility.Collapsed;
            NetworkPanel.Visibility = Visibility.Collapsed;
            LicensePanel.Visibility = Visibility.Visible;
            PinCodePanel.Visibility = Visibility.Collapsed;
            IOSServerPanel.Visibility = Visibility.Collapsed;

            // Key entry is hidden in Dev mode or once the license is activated.
            if (AirScreenGlobalParameters.serverMode == AirScreenPCServerMode.Dev || 
                AirScreenGlobalParameters.licenseStatus == AirScreenGlobalParameters.LicenseStatus.Activated)
            {
                KeyGrid.Visibility = Visibility.Collapsed;
                ActivateBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                KeyGrid.Visibility = Visibility.Visible;
                ActivateBtn.Visibility = Visibility.Visible;
            }

            // Dev mode takes priority over any license status. A status not listed here leaves the
            // previous text in place.
            if(AirScreenGlobalParameters.serverMode == AirScreenPCServerMode.Dev)
            {
                LicenseStatusBox.Text = "Dev";
            }
            else if (AirScreenGlobalParameters.licenseStatus == AirScreenGlobalParameters.LicenseStatus.Activated)
            {
                LicenseStatusBox.Text = "License is activated";
            }
            else if(AirScreenGlobalParameters.licenseStatus == AirScreenGlobalParameters.LicenseStatus.Trial)
            {
                // For example, with trialDaysLeft at 5 this shows "Trial Mode, 5 days left".
                LicenseStatusBox.Text = "Trial Mode, " + AirScreenGlobalParameters.trialDaysLeft + " days left";
            }
            else if(AirScreenGlobalParameters.licenseStatus == AirScreenGlobalParameters.LicenseStatus.Expired)
            {
                LicenseStatusBox.Text = "License expired";
            }
        }

        private void ShowPinCodePanel()
        {
            AboutTab.Background = DefaultBrush;
            ViewTab.Background = DefaultBrush;
            WallpaperTab.Background = DefaultBrush;
            NetworkTab.Background = DefaultBrush;
            LicenseTab.Background = DefaultBrush;
            PinCodeTab.Background = Brushes.White;
            IOSMirrorTab.Background = DefaultBrush;

            AboutPanel.Visibility = Visibility.Collapsed;
            ViewPanel.Visibility = Visibility.Collapsed;
            WallpaperPanel.Visibility = Visibility.Collapsed;
            NetworkPanel.Visibility = Visibility.Collapsed;
            LicensePanel.Visibility = Visibility.Collapsed;
            PinCodePanel.Visibility = Visibility.Visible;
            IOSServerPanel.Visibility = Visibility.Collapsed;

            // The box is reloaded from the stored value every time the tab opens, so unsaved edits
            // are discarded.
            PinCodeBox.Text = AirScreenGlobalParameters.xmlPinCode;
        }

        private void ShowIOSCodePanel()
        {
            AboutTab.Background = DefaultBrush;
            ViewTab.Background = DefaultBrush;
            WallpaperTab.Background = DefaultBrush;
            NetworkTab.Background = DefaultBrush;
            LicenseTab.Background = DefaultBrush;
            PinCodeTab.Background = DefaultBrush;
            IOSMirrorTab.Background = Brushes.White;

            AboutPanel.Visibility = Visibility.Collapsed;
            ViewPanel.Visibility = Visibility.Collapsed;
            WallpaperPanel.Visibility = Visibility.Collapsed;
            NetworkPanel.Visibility = Visibility.Collapsed;
            LicensePanel.Visibility = Visibility.Collapsed;
            PinCodePanel.Visibility = Visibility.Collapsed;
            IOSServerPanel.Visibility = Visibility.Visible;

            // The stored code is loaded into the PasswordBox each time the panel opens.
            tbIOSCode.Password = AirScreenGlobalParameters.xmlIOSMirrorCode;
         }

        /// <summary>
        /// One handler serves every tab: it compares the sender against each tab element, and a
        /// sender that matches none does nothing.
        /// </summary>
        private void Tab_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if(sender.Equals(AboutTab))
            {
                ShowAboutTabPanel();
            }
            else if(sender.Equals(ViewTab))
            {
                ShowViewTabPanel();
            }
            else if(sender.Equals(WallpaperTab))
            {
                ShowWallpaperPanel();
            }
            else if(sender.Equals(NetworkTab))
            {
                ShowNetworkPanel();
            }
            else if(sender.Equals(LicenseTab))
            {
                ShowLicensePanel();
            }
            else if(sender.Equals(PinCodeTab))
            {
                ShowPinCodePanel();
            }
            else if(sender.Equals(IOSMirrorTab))
            {
                ShowIOSCodePanel();
            }
        }

        private void ViewMode_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton viewBtn = sender as RadioButton;
            // The mode is chosen by the button's Content text. For "4" and "8" the choice is also
            // stored in xmlClientView. "UnLimited" changes only the owner's view, so the stored
            // value, and what InitSettings selects next time, stays at the previous 4 or 8.
            if (viewBtn.Content.ToString() == "4")
            {
                AirScreenGlobalParameters.xmlClientView = "4";
                (this.Owner as MainViewer).ChangeView(ViewMode.Four);
            }
            else if (viewBtn.Content.ToString() == "8")
            {
                AirScreenGlobalParameters.xmlClientView = "8";
                (this.Owner as MainViewer).ChangeView(ViewMode.Eight);
            }
            else if (viewBtn.Content.ToString() == "UnLimited")
            {
                (this.Owner as MainViewer).ChangeView(ViewMode.Unlimited);
            }
        }

        private void NetworkInterfaceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            String selectedIP = ((String)((ComboBoxItem)NetworkInterfaceBox.SelectedItem).Content).Split('@').Last();
            // Selecting the same address again does nothing; only a real change updates the owner
            // and refreshes the server's broadcast.
            if(selectedIP != AirScreenGlobalParameters.xmlNetworkInterfaceIp)
            {
                AirScreenGlobalParameters.xmlNetworkInterfaceIp = selectedIP;
                (this.Owner as MainViewer).UpdateNetworkInterface();
                AirScreenServerNet.Instance.RefreshBroadcastNet();
            }
        }

        /// <summary>
        /// The pin code is saved to the globals, the config XML and the application settings (Save
        /// writes those settings to disk). The broadcast parameter is then refreshed before the
        /// owner updates. The text is saved without any validation.
        /// </summary>
        private void PinCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            AirScreenGlobalParameters.xmlPinCode = PinCodeBox.Text;
            NativeHelper.WriteConfigureXML("PinCode", PinCodeBox.Text);
            Properties.Settings.Default.PinCode = PinCodeBox.Text;
            Properties.Settings.Default.Save();
            AirScreenServerNet.Instance.ModifyBroadcastParameter();
            MessageBox.Show("The pincode has been reset.");
            (this.Owner as MainViewer).UpdateNetworkInterface();
        }

        /// <summary>
        /// The code is stored in the globals and the XML, then App.StartPQDaemon is called; the
        /// result comes back later as message 1124 in WndProc.
        /// </summary>
        private void btIosCode_Click(object sender, RoutedEventArgs e)
        {
            AirScreenGlobalParameters.xmlIOSMirrorCode = tbIOSCode.Password;
            NativeHelper.WriteConfigureXML("IOSMirrorServerCode", tbIOSCode.Password);
            App.StartPQDaemon();
        }
    }
}

using System.Windows;
using System.Windows.Controls;

namespace SikiRaku
{
    /// <summary>
    /// Settings.xaml の相互作用ロジック
    /// </summary>
    public partial class Settings : Window
    {
        MainWindow_vm _vm;
        string orgLicKey;
        string orgCulture;

        public Settings(MainWindow_vm m)
        {
            InitializeComponent();
            _vm = m;
        }

        /// <summary>
        /// Setting IsChecked here raises the Checked handlers, so loading the window already writes
        /// _vm.culture and relabels the gesture buttons.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Kept before the buttons below write _vm.culture, so Cancel can put it back.
            orgCulture = _vm.culture;
            // Any culture other than "ja-JP" selects English, matching the "other" value that
            // SaveSettings stores.
            if (_vm.culture == "ja-JP")
                Lang_JP.IsChecked = true;
            else
                Lang_EN.IsChecked = true;

            if (_vm.gestureType == "DF")
                Gesture_DF.IsChecked = true;
            else
                Gesture_NF.IsChecked = true;

            // Keeps the key as it was on open, so OK only checks a key the user actually changed.
            orgLicKey = _vm.licKey;
            LicK.Text = _vm.licKey;
            ApNo.Text = _vm.appNo;
        }

        private void Lang_EN_Checked(object sender, RoutedEventArgs e)
        {
            // The view model changes as soon as the button is checked, before OK, so MultiLingual
            // already returns the new language when the labels below are read; Cancel restores it.
            _vm.culture = "other";
            LangageChaged();
        }

        private void Lang_JP_Checked(object sender, RoutedEventArgs e)
        {
            _vm.culture = "ja-JP";
            LangageChaged();
        }

        private void LangageChaged()
        {
            Gesture_NF.Content = MultiLingual.msg_19;
            Gesture_DF.Content = MultiLingual.msg_20;
        }

        private void Btn_OK_Click(object sender, RoutedEventArgs ev)
        {
            // The result only chooses which message is shown; the settings and the key are saved
            // either way.
            if (orgLicKey != LicK.Text)
            {
                if (_vm.lic.DcString(LicK.Text, _vm.vsNum) == _vm.aName)
                    MessageBox.Show(MultiLingual.msg_01);
                else
                    MessageBox.Show(MultiLingual.msg_02);
            }

            SaveSettings();
            Close();
        }

        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            _vm.culture = orgCulture;
            Close();
        }

        private void SaveSettings()
        {
            // The licence key goes first: the culture setter redraws the title, which shows
            // whether the licence is valid.
            _vm.licKey = SikiRaku.Properties.Settings.Default.licKey = LicK.Text;

            if (Lang_JP.IsChecked == true)
            {
                // The view model and the stored setting get the same value, so both agree the next
                // time they are read.
                _vm.culture = SikiRaku.Properties.Settings.Default.culture = "ja-JP";
            }
            else
            {
                _vm.culture = SikiRaku.Properties.Settings.Default.culture = "other";
            }

            if (Gesture_DF.IsChecked == true)
            {
                _vm.gestureType = SikiRaku.Properties.Settings.Default.gestureType = "DF";
            }
            else
            {
                _vm.gestureType = SikiRaku.Properties.Settings.Default.gestureType = "NF";
            }
        }
    }
}

/*
 * Edits the local profile and display preferences inside the Settings window. The constructor
 * copies stored values into the controls and only then sets initialized. Until then the slider and
 * checkbox handlers ignore their events, so the assignments made while loading do not rewrite the
 * config. Profile fields are saved only by the update button, while slider and checkbox changes
 * are applied and saved at once.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace Jemergency
{
    /// <summary>
    /// Control4Settings.xaml 的交互逻辑
    /// </summary>
    public partial class Control4Settings : UserControl
    {
        /// <summary>
        /// False while the constructor fills the controls, because setting a slider's Value there
        /// raises ValueChanged, which must not save anything yet.
        /// </summary>
        private readonly bool initialized;

        public Control4Settings()
        {
            InitializeComponent();
            var json = GlobalInfo.GetConfig();
            textboxLocation.Text = GlobalInfo.GetConfig(json, "location", "");
            textboxName.Text = GlobalInfo.GetConfig(json, "name", "");
            textboxPhone.Text = GlobalInfo.GetConfig(json, "phone", "");
            textboxEmail.Text = GlobalInfo.GetConfig(json, "email", "");

            // The stored size defaults to the main window's current width. The slider takes the
            // index of the exactly matching table entry: a stored size equal to
            // buttonSizeValues[2] puts the slider at 2. With no match, the slider keeps its XAML
            // value.
            var binSize = GlobalInfo.GetConfig(json, sliderButtonSize.Name, (int)GlobalInfo.mainWindow.Width);
            for (int i = 0; i < GlobalInfo.buttonSizeValues.Length; i++)
            {
                if (binSize == GlobalInfo.buttonSizeValues[i])
                {
                    sliderButtonSize.Value = i;
                    break;
                }
            }

            // Read as a float, the table's type, so a stored opacity equals its table entry exactly.
            var transparency = GlobalInfo.GetConfig(json, sliderTransparency.Name, (float)GlobalInfo.mainWindow.Opacity);
            for (int i = 0; i < GlobalInfo.transparencyValues.Length; i++)
            {
                if (transparency == GlobalInfo.transparencyValues[i])
                {
                    sliderTransparency.Value = i;
                    break;
                }
            }
            checkboxAlarmSound.IsChecked = GlobalInfo.GetConfig(json, checkboxAlarmSound.Name, false);
            initialized = true;
        }

        private void buttonUpdate_Click(object sender, RoutedEventArgs e)
        {
            var parent = Helper.GetParentObj<Settings>(this);
            // Name is checked before location, so if both are empty the focus lands on the name
            // box.
            if (textboxName.Text.Length <= 0)
            {
                MessageBox.Show(parent, "Please enter your name and location.", GlobalInfo.applicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                textboxName.Focus();
                return;
            }
            
            if (textboxLocation.Text.Length <= 0)
            {
                MessageBox.Show(parent, "Please enter your name and location.", GlobalInfo.applicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                textboxLocation.Focus();
                return;
            }

            // The current config is reloaded and only the four profile keys are overwritten, which
            // keeps the size, opacity and sound settings stored beside them.
            var json = GlobalInfo.GetConfig();
            json["name"] = textboxName.Text;
            json["location"] = textboxLocation.Text;
            json["phone"] = textboxPhone.Text;
            json["email"] = textboxEmail.Text;
            GlobalInfo.SetConfig(json);
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (initialized)
            {
                var slider = sender as Slider;
                if (slider != null)
                {
                    var json = GlobalInfo.GetConfig();
                    if (sliderButtonSize == slider)
                    {
                        // The slider value is used as an index into the size table, so the
                        // slider's range must stay within buttonSizeValues. Width and height get
                        // the same value, which keeps the main window square.
                        var val = GlobalInfo.buttonSizeValues[(int)e.NewValue];
                        GlobalInfo.mainWindow.Width = val;
                        GlobalInfo.mainWindow.Height = val;

                        json[slider.Name] = val;
                        GlobalInfo.SetConfig(json);
                    }
                    else if (sliderTransparency == slider)
                    {
                        // The same indexing applies to transparencyValues. The table value, not
                        // the index, is stored, so the constructor can match it again.
                        var val = GlobalInfo.transparencyValues[(int)e.NewValue];
                        GlobalInfo.mainWindow.Opacity = val;

                        json[slider.Name] = val;
                        GlobalInfo.SetConfig(json);
                    }
                }
            }
        }

        private void checkboxAlarmSound_Click(object sender, RoutedEventArgs e)
        {
            if (initialized)
            {
                CheckBox? checkbox = sender as CheckBox;
                if (checkbox != null)
                {
                    var json = GlobalInfo.GetConfig();
                    // IsChecked is a nullable bool; it is stored as it is and read back with a
                    // false default.
                    json[checkbox.Name] = checkbox.IsChecked;
                    GlobalInfo.SetConfig(json);
                }
            }
        }
    }
}

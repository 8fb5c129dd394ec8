/*
 * A window for sending a typed message to users picked from a list. Its background shows the
 * current global alarm status. The send button sends the text over UDP to each selected user and
 * closes the window only if at least one message was sent.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace Jemergency
{
    /// <summary>
    /// CustomisedMessage.xaml 的交互逻辑
    /// </summary>
    public partial class CustomisedMessage : Window
    {
        public ObservableCollection<User> UserList { get; set; }

        public CustomisedMessage()
        {
            InitializeComponent();
            // Acknowledged is checked before Fired, and any other status gives the normal colour.
            if (AlarmStatus.Acknowledged == GlobalInfo.alarm.status)
            {
                root.Background = new SolidColorBrush(GlobalInfo.colorAcknowledged);
            }
            else if (AlarmStatus.Fired == GlobalInfo.alarm.status)
            {
                root.Background = new SolidColorBrush(GlobalInfo.colorFired);
            }
            else
            {
                root.Background = new SolidColorBrush(GlobalInfo.colorNormal);
            }
            // The list is bound through DataContext, and each User's Selected flag is read back in
            // button_Click.
            UserList = GlobalInfo.GetUserListAndReset();
            DataContext = this;
        }

        private void Window_MouseDown(object sender, MouseEventArgs e)
        {
            // Clicks on images are excluded so the minimise and close images still get their
            // MouseUp instead of starting a drag.
            if (e.LeftButton == MouseButtonState.Pressed && !(e.Source is Image))
            {
                DragMove();
            }
        }

        private void imageSub_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void imageClose_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            if (textBlock.Text.Length <= 0)
            {
                MessageBox.Show(this, "Please enter customized message.", GlobalInfo.applicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                textBlock.Focus();
                return;
            }

            var found = false;
            foreach (var user in UserList)
            {
                if (user.Selected)
                {
                    found = true;
                    // Passes the recipient's endpoint, name and location, with a new User built
                    // from the saved config as the sender.
                    JemergencyLib.UdpSession.Message(user.EndPoint, user.Name, user.Location, new User(), textBlock.Text);
                }
            }
            if (found)
            {
                Close();
            }
            else
            {
                // With nothing selected the window stays open, so the typed text is kept for
                // another try.
                MessageBox.Show(this, "No user selected!", GlobalInfo.applicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}

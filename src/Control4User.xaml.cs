/*
 * Shows the user list next to a notification button that opens a window for sending a custom
 * message. The list comes from GlobalInfo.GetUserListAndReset, and the control sets itself as
 * DataContext so its XAML binds to UserList.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Jemergency
{
    /// <summary>
    /// Control4User.xaml 的交互逻辑
    /// </summary>
    public partial class Control4User : UserControl
    {
        public ObservableCollection<User> UserList { get; set; }
        public Control4User()
        {
            InitializeComponent();
            UserList = GlobalInfo.GetUserListAndReset();
            DataContext = this;
        }

        private void buttonNotification_MouseUp(object sender, MouseButtonEventArgs e)
        {
            new CustomisedMessage().Show();
        }

        /// <summary>
        /// Hovering over the grid dims the notification button to half opacity, and leaving the
        /// grid restores it.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            buttonNotification.Opacity = 0.5;
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            buttonNotification.Opacity = 1.0;
        }

        private void Grid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        }
    }
}

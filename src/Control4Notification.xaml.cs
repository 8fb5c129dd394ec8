/*
 * Handles the acknowledge button of an alarm notification shown inside a Settings window. A click
 * either cancels the user's own help request, or acknowledges a received one: it replies to the
 * sender over UDP, adds the current user to the matching alarm history entry, stops the siren and
 * closes the window.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace Jemergency
{
    /// <summary>
    /// Control4Notification.xaml 的交互逻辑
    /// </summary>
    public partial class Control4Notification : UserControl
    {
        public Control4Notification()
        {
            InitializeComponent();
        }

        private void buttonAcknowledge_Click(object sender, RoutedEventArgs e)
        {
            var window = Helper.GetParentObj<Settings>(this);
            var button = sender as Button;
            if (button != null && window != null)
            {
                // Button text starting with "Cancel " marks the local user's own outgoing request,
                // so it is withdrawn instead of acknowledged.
                if ((button.Content.ToString() ?? string.Empty).StartsWith("Cancel "))
                {
                    GlobalInfo.mainWindow?.CancelHelp();
                    window.Close();
                    return;
                }

               if (window.helpJson == null)
                   return;
                // The reply goes to the address in the request's "from" field with port 0, and the
                // "guid" field identifies which alarm is acknowledged.
                var remote = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(GlobalInfo.GetConfig(window.helpJson, "from", "")), 0);
                var uuid = GlobalInfo.GetConfig(window.helpJson, "guid", "");
                JemergencyLib.UdpSession.Acknowledged(remote, uuid, new User());

                // Only the first history entry with this uuid gets the acknowledgment, because the
                // loop breaks on the first match.
                foreach (var alarm in GlobalInfo.alarmHistory)
                {
                    if (alarm.uuid == uuid)
                    {
                        alarm.acknowledges.Add(new User());
                        break;
                    }
                }

                Helper.SirenStop();

                window.Close();
            }
        }
    }
}

using JemergencyLib;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Jemergency
{
    /// <summary>
    /// The floating emergency button: a click sends an alert, the right-click menu opens the rest.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The one Settings window kept for the menu; it is hidden rather than closed.
        /// </summary>
        private readonly Settings settings;

        public MainWindow()
        {
            InitializeComponent();
            GlobalInfo.mainWindow = this;
            var json = GlobalInfo.GetConfig();
            Width = Height = GlobalInfo.GetConfig(json, "sliderButtonSize", GlobalInfo.ButtonSizeDefault);
            Opacity = GlobalInfo.GetConfig(json, "sliderTransparency", GlobalInfo.TransparencyDefault);
            settings = new Settings();
            UdpSession.StartListening(new GlobalInfo());
        }

        public bool IsReservedSettingsWindow(Settings window)
        {
            return window == settings;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            new Login().ShowDialog();
        }

        /// <summary>
        /// A press that moves the button drags it; one that leaves it in place is a click.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double left = Left, top = Top;
            DragMove();
            if (left == Left && top == Top)
            {
                SendHelp(GlobalInfo.alertTypeDefault);
            }
        }

        /// <summary>
        /// Sends an alert when none of ours is active; otherwise shows the active one, where it can
        /// be canceled.
        /// </summary>
        private void SendHelp(string type)
        {
            if (GlobalInfo.alarm.status != AlarmStatus.Normal)
            {
                settings.ShowAlertHistory();
                return;
            }
            GlobalInfo.alarm = new Alarm();
            GlobalInfo.alarm.Fire(type);
            GlobalInfo.alarmHistory.Add(GlobalInfo.alarm);
            UdpSession.Help(GlobalInfo.alarm.uuid, type, new User());
            SetFace("Resources/icon_alarm.png", GlobalInfo.colorFired);
        }

        public void CancelHelp()
        {
            UdpSession.Cancel(GlobalInfo.alarm.uuid);
            GlobalInfo.alarm.status = AlarmStatus.Normal;
            GlobalInfo.alarm.cancelDateTime = DateTime.Now;
            SetFace("Resources/icon.png", GlobalInfo.colorNormal);
        }

        private void SetFace(string image, Color color)
        {
            imageBrush.ImageSource = new BitmapImage(new Uri(image, UriKind.Relative));
            Helper.SetWindowsColor(color);
            Helper.RefreshSettings();
        }

        private void menuSendAlert_Click(object sender, RoutedEventArgs e)
        {
            string type = InputDialog.Show(GlobalInfo.applicationName, "Type of alert to send:", GlobalInfo.alertTypeDefault);
            if (type.Length > 0)
            {
                SendHelp(type);
            }
        }

        private void menuAlertHistory_Click(object sender, RoutedEventArgs e)
        {
            settings.ShowAlertHistory();
        }

        private void menuUsers_Click(object sender, RoutedEventArgs e)
        {
            settings.ShowUser();
        }

        private void menuSettings_Click(object sender, RoutedEventArgs e)
        {
            settings.ShowSettings();
        }

        private void menuAbout_Click(object sender, RoutedEventArgs e)
        {
            new About { Owner = this }.Show();
        }

        private void menuExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The hidden reserved Settings window would keep the program alive, so closing the button
        /// shuts it down.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            UdpSession.StopListening();
            Application.Current.Shutdown();
        }
    }
}

/*
 * A first-run window that collects the user's profile before the app moves to the background.
 * Continue checks location and name, saves the four fields to the config, announces the login over
 * UDP and shows a toast. Closing the window any other way shuts the application down.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Jemergency
{
    /// <summary>
    /// Login.xaml 的交互逻辑
    /// </summary>
    public partial class Login : Window
    {
        public Login()
        {
            InitializeComponent();
            // Fields are filled in from the saved config, so a returning user can just press
            // Continue.
            root.Background = new SolidColorBrush(GlobalInfo.colorNormal);
            var json = GlobalInfo.GetConfig();
            textboxLocation.Text = GlobalInfo.GetConfig(json, "location", "");
            textboxName.Text = GlobalInfo.GetConfig(json, "name", "");
            textboxPhone.Text = GlobalInfo.GetConfig(json, "phone", "");
            textboxEmail.Text = GlobalInfo.GetConfig(json, "email", "");
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Any minimise or maximise is undone at once, which keeps the window in its normal
            // state.
            if (WindowState == WindowState.Minimized || WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
        }

        private void Window_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void buttonContinue_MouseEnter(object sender, MouseEventArgs e)
        {
            // On hover the button gets a faint white overlay with alpha 16 of 255.
            buttonContinue.Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255));
        }

        private void buttonContinue_MouseLeave(object sender, MouseEventArgs e)
        {
            buttonContinue.Background = new SolidColorBrush(Colors.Transparent);
        }

        private void buttonContinue_Click(object sender, RoutedEventArgs e)
        {
            if (textboxLocation.Text.Length <= 0)
            {
                MessageBox.Show(this, "Please enter your name and location.", GlobalInfo.applicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                textboxLocation.Focus();
                return;
            }

            if (textboxName.Text.Length <= 0)
            {
                MessageBox.Show(this, "Please enter your name and location.", GlobalInfo.applicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                textboxName.Focus();
                return;
            }

            var json = GlobalInfo.GetConfig();
            json["location"] = textboxLocation.Text;
            json["name"] = textboxName.Text;
            json["phone"] = textboxPhone.Text;
            json["email"] = textboxEmail.Text;
            GlobalInfo.SetConfig(json);

            // The login uses a User built from the JSON just saved, so MySelf is false on this
            // instance.
            JemergencyLib.UdpSession.Login(new User(json));
            // A toast failure is only logged, so the login still completes and the window still
            // closes.
            try
            {
                new ToastContentBuilder()
                    .AddArgument("action", "viewConversation")
                    .AddArgument("conversationId", 9813)
                    .AddText("You are logged in as " + textboxName.Text + " at " + textboxLocation.Text)
                    .AddText("Jemergency will run at the background")
                    .Show();
            }
            catch (Exception ex)
            {
                Logger.Log("Display notifications error: ", ex);
            }
            // The flag must be set before Close so Window_Closing lets this close through instead
            // of ending the application.
            closeFlag = true;
            Close();
        }
        /// <summary>
        /// Stays false for any close not started by a successful Continue.
        /// </summary>
        private bool closeFlag = false;
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!closeFlag)
                Application.Current.Shutdown();
        }
    }
}

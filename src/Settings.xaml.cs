/*
 * A borderless window swaps one of three user controls into its body, based on which navigation
 * border is clicked or which public Show method is called. Border_MouseUp is the single routing
 * point: it builds a fresh control, sizes the window and fills the notification pane.
 * ShowNotification stores a received help request in helpJson, which turns that pane into a
 * request view that locks navigation, and it starts the siren and a one-second logo blink.
 * ClearNotification undoes all of this. Shared alarm state and settings come from GlobalInfo, and
 * closing the main window's reserved instance only hides it.
 */
using JemergencyLib;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Text.Json.Nodes;
using System.Text.Json;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net;
using System.ComponentModel;
using Cryptlex;

namespace Jemergency
{
    /// <summary>
    /// In the notification pane, any status other than Normal shows the current alarm with a Cancel
    /// Alert button; in AddAlarm, Normal adds the cancel time.
    /// </summary>
    public enum AlarmStatus
    {
        Normal,
        Fired,
        Acknowledged
    }

    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// Non-null only while a received help request is on screen. ShowNotification sets it and
        /// ClearNotification clears it, and Border_MouseUp and Window_Closed branch on it.
        /// </summary>
        public JsonObject helpJson = null;
        /// <summary>
        /// Drives the logo blink. ShowNotification starts it, and ClearNotification and
        /// Window_Closed stop it.
        /// </summary>
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Picks which icon the next tick shows, then flips.
        /// </summary>
        private bool imageAlarm = false;

        public Settings()
        {
            InitializeComponent();

            // The window colour is chosen once, from the shared alarm status at construction.
            // Nothing else in this class sets root.Background.
            if (AlarmStatus.Acknowledged == GlobalInfo.alarm.status) {
                root.Background = new System.Windows.Media.SolidColorBrush(GlobalInfo.colorAcknowledged);
            } else if (AlarmStatus.Fired == GlobalInfo.alarm.status) {
                root.Background = new System.Windows.Media.SolidColorBrush(GlobalInfo.colorFired);
            } else {
                root.Background = new System.Windows.Media.SolidColorBrush(GlobalInfo.colorNormal);
            }
        }

        /// <summary>
        /// The window never stays minimized or maximized; it is only shown or hidden.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized || WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
            }
        }

        private void Window_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Clicks that start on an Image or a Border are ignored, so the navigation borders
                // still get their MouseUp. The logo image is the exception and acts as a drag
                // handle.
                if (
                    (!(e.OriginalSource is System.Windows.Controls.Image)
                    && !(e.OriginalSource is System.Windows.Controls.Border))
                    || e.Source == imageLogo
                    )
                {
                    DragMove();
                }
            }
        }

        /// <summary>
        /// The hover tint applies only when the background alpha is below 0.1 in scRGB. A non-solid
        /// brush counts as 0. A selected border (alpha 32/255 ≈ 0.125) keeps its highlight, while
        /// an idle one (2/255 ≈ 0.008) becomes 16/255 ≈ 0.063.
        /// </summary>
        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            Border border = sender as Border;
            if (border != null)
            {
                float opacity = 0;
                SolidColorBrush solidColorBrush = border.Background as SolidColorBrush;
                if (solidColorBrush != null)
                {
                    opacity = solidColorBrush.Color.ScA;
                }
                if (opacity < 0.1)
                {
                    border.Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255));
                }
            }
        }

        /// <summary>
        /// This undoes the hover tint. The hovered alpha 16/255 ≈ 0.063 is under 0.1, so it returns
        /// to 2/255, while the selected border at 32/255 is left alone.
        /// </summary>
        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            Border border = sender as Border;
            if (border != null)
            {
                float opacity = 0;
                SolidColorBrush solidColorBrush = border.Background as SolidColorBrush;
                if (solidColorBrush != null)
                {
                    opacity = solidColorBrush.Color.ScA;
                }
                if (opacity < 0.1)
                {
                    border.Background = new SolidColorBrush(Color.FromArgb(2, 255, 255, 255));
                }
            }
        }

        /// <summary>
        /// Appends one alarm to the existing inlines without clearing them, so callers clear first.
        /// "HH:mm tt" prints a 24-hour time with an AM/PM designator; for example, 2:05 pm becomes
        /// "14:05 PM" in an English culture.
        /// </summary>
        private void AddAlarm(TextBlock textBlock, Alarm alarm)
        {
            textBlock.Inlines.Add("- " + alarm.dateTime.ToString("HH:mm tt") + " -" + "\n\n");
            // A null sender means the alarm was raised locally, so "You" is shown.
            if (alarm.fromUser == null) {
                textBlock.Inlines.Add(
                    new Run("You") { FontWeight = FontWeights.Bold }
                    );
            }
            else {
                textBlock.Inlines.Add(
                    new Run(alarm.fromUser.Name) { FontWeight = FontWeights.Bold }
                    );
                textBlock.Inlines.Add(", ");
                textBlock.Inlines.Add(
                    new Run(alarm.fromUser.Location) { FontWeight = FontWeights.Bold }
                    );
            }
            textBlock.Inlines.Add("\nSent ");
            textBlock.Inlines.Add(
                new Run(alarm.type) { FontWeight = FontWeights.Bold }
                );
            textBlock.Inlines.Add(" Alert" + "\nAcknowledged by");
            if (alarm.acknowledges.Count <= 0) {
                textBlock.Inlines.Add(
                    "\nNo one yet"
                    );
            } else {
                foreach (var acknowledge in alarm.acknowledges) {
                    textBlock.Inlines.Add("\n");
                    // MySelf entries are shown as "You" instead of a name and location.
                    if (acknowledge.MySelf) {
                        textBlock.Inlines.Add(
                            new Run("You") { FontWeight = FontWeights.Bold }
                            );
                    } else {
                        textBlock.Inlines.Add(
                            new Run(acknowledge.Name) { FontWeight = FontWeights.Bold }
                            );
                        textBlock.Inlines.Add(", ");
                        textBlock.Inlines.Add(
                            new Run(acknowledge.Location) { FontWeight = FontWeights.Bold }
                            );
                    }
                }
            }
            // A cancelled alarm has returned to Normal, so the cancel time is shown only then.
            if (alarm.status == AlarmStatus.Normal) { 
                textBlock.Inlines.Add(
                    new Run("\nAlert canceled at " + alarm.cancelDateTime.ToString("HH:mm tt")) { FontWeight = FontWeights.Bold }
                    );
            }
        }

        /// <summary>
        /// The sender is matched by reference against the named borders. The event args are never
        /// read, so the public methods pass null. The minimize border only calls Close, which
        /// Window_Closing may turn into a hide, and an unmatched sender leaves classUserControl
        /// null, so nothing else runs.
        /// </summary>
        private void Border_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Border border = sender as Border;
            if (border != null)
            {
                string classUserControl = null;
                int height = 0;
                if (borderMinimize == border) {
                    Close();
                }
                else if (borderUser == border) {
                    classUserControl = "Jemergency.Control4User";
                    height = 360;
                }
                else if (borderSettings == border) {
                    classUserControl = "Jemergency.Control4Settings";
                    height = 412;
                }
                else if (borderNotification == border) {
                    classUserControl = "Jemergency.Control4Notification";
                    height = 330;
                }
                if (classUserControl != null) {
                    // Type.GetType resolves the namespace-qualified name from this assembly. If it
                    // fails or the type is not a UserControl, nothing changes. Each call builds a
                    // new control, so the previous pane's state is dropped.
                    Type typeUserControl = Type.GetType(classUserControl);
                    if (typeUserControl != null) {
                        UserControl userControl = Activator.CreateInstance(typeUserControl) as UserControl;
                        if (userControl != null) {
                            body.Content = userControl;
                            this.Height = height;

                            // All three navigation borders go back to idle alpha 2, then the
                            // clicked one is set to 32. The hover handlers leave that value alone
                            // because it is at or above 0.1.
                            borderNotification.Background = new SolidColorBrush(Color.FromArgb(2, 255, 255, 255));
                            borderUser.Background = new SolidColorBrush(Color.FromArgb(2, 255, 255, 255));
                            borderSettings.Background = new SolidColorBrush(Color.FromArgb(2, 255, 255, 255));
                            border.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));

                            // The notification pane has three modes: a pending help request, the
                            // current non-Normal alarm, or the alarm history.
                            Control4Notification control4Notification = body.Content as Control4Notification;
                            if (control4Notification != null) {
                                if (helpJson != null) {
                                    // The "time" value comes from the stamp added by
                                    // ShowNotification, with the current time as the fallback.
                                    control4Notification.hint.Text = "- " + GlobalInfo.GetConfig<DateTime>(helpJson, "time", DateTime.Now).ToString("HH:mm tt") + " -";
                                    control4Notification.labelName.Content = GlobalInfo.GetConfig(helpJson, "name", "");
                                    control4Notification.labelLocation.Content = "at " + GlobalInfo.GetConfig(helpJson, "location", "");
                                    control4Notification.textblockMessage.Text = GlobalInfo.GetConfig(helpJson, "type", "");
                                    // An empty "type" falls back to "message", so plain messages
                                    // still show text.
                                    if (control4Notification.textblockMessage.Text.Length <= 0)
                                    {
                                        control4Notification.textblockMessage.Text = GlobalInfo.GetConfig(helpJson, "message", "");
                                    }
                                    control4Notification.labelPhone.Content = "Phone: " + GlobalInfo.GetConfig(helpJson, "phone", "");
                                    control4Notification.labelEmailBody.Text = GlobalInfo.GetConfig(helpJson, "email", "");
                                    // Locks all navigation, including close, while a help request
                                    // is shown; ClearNotification re-enables it.
                                    borderNotification.IsEnabled = false;
                                    borderUser.IsEnabled = false;
                                    borderSettings.IsEnabled = false;
                                    borderMinimize.IsEnabled = false;
                                } else {
                                    // With the acknowledge button visible, the scroll area is 210
                                    // high instead of 260.
                                    if (GlobalInfo.alarm.status != AlarmStatus.Normal) { 
                                        control4Notification.helpBorder.Visibility = Visibility.Hidden;
                                        control4Notification.buttonAcknowledge.Content = "Cancel Alert";
                                        control4Notification.hintScroll.Height = 210;
                                        control4Notification.hint.Inlines.Clear();
                                        AddAlarm(control4Notification.hint, GlobalInfo.alarm);
                                    } else {
                                        control4Notification.helpBorder.Visibility = Visibility.Hidden;
                                        control4Notification.buttonAcknowledge.Visibility = Visibility.Hidden;
                                        control4Notification.hintScroll.Height = 260;
                                        control4Notification.hint.Inlines.Clear();
                                        // An empty history shows a bottom-aligned placeholder.
                                        // Otherwise each alarm is listed top-aligned, with a blank
                                        // line between entries.
                                        if (GlobalInfo.alarmHistory.Count <= 0) {
                                            control4Notification.hint.Inlines.Add("No Alert has been sent or receive since you opened Jemergency");
                                            control4Notification.hint.VerticalAlignment = VerticalAlignment.Bottom;
                                        } else {
                                            control4Notification.hint.VerticalAlignment = VerticalAlignment.Top;
                                            foreach (var alarm in GlobalInfo.alarmHistory) {
                                                AddAlarm(control4Notification.hint, alarm);
                                                control4Notification.hint.Inlines.Add("\n\n");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stamps the receive time and sender IP into the caller's JSON object, then stores it, so
        /// the Border_MouseUp call below renders it as a request.
        /// </summary>
        public void ShowNotification(IPEndPoint from, JsonObject json)
        {
            json["time"] = System.DateTime.Now;
            json["from"] = from.Address.ToString();
            helpJson = json;
            Topmost = true;
            Show();
            ShowActivated = true;
            Border_MouseUp(borderNotification, null);
            bool checkboxAlarmSound = GlobalInfo.GetConfig(GlobalInfo.GetConfig(), "checkboxAlarmSound", false);
            // The siren plays only when the checkboxAlarmSound setting is on (default false) and
            // the JSON has no "message" key, so plain messages stay silent.
            if (checkboxAlarmSound && !json.ContainsKey("message")) {
                Helper.SirenPlay();
            }
            // Removing the handler before adding it keeps one handler even when requests arrive
            // repeatedly, so the blink stays at one flip per second.
            dispatcherTimer.Tick -= DispatcherTimer_Tick;
            dispatcherTimer.Tick += DispatcherTimer_Tick;
            dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// The first tick after start shows the alarm icon, because imageAlarm starts false. Later
        /// ticks alternate with the acknowledge icon.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs args)
        {
            string img = imageAlarm ? "Resources/icon_ack.png" : "Resources/icon_alarm.png";
            imageAlarm = !imageAlarm;
            imageLogo.Source = new BitmapImage(new Uri(img, UriKind.Relative));
        }

        /// <summary>
        /// helpJson must be cleared before the rerender, or the pane would rebuild the request view
        /// and lock navigation again. After that, the siren and timer stop, navigation is
        /// re-enabled and the static icon returns.
        /// </summary>
        public void ClearNotification()
        {
            helpJson = null;
            Border_MouseUp(borderNotification, null);
            Helper.SirenStop();
            dispatcherTimer.Stop();
            borderNotification.IsEnabled = true;
            borderUser.IsEnabled = true;
            borderSettings.IsEnabled = true;
            borderMinimize.IsEnabled = true;
            imageLogo.Source = new BitmapImage(new Uri("Resources/icon.png", UriKind.Relative));
        }

        /// <summary>
        /// Rebuilds only when the notification pane is already showing, so another open pane is not
        /// replaced. The rebuild also resets height and highlight.
        /// </summary>
        public void RefreshNotification()
        {
            if (body.Content is Control4Notification) {
                Border_MouseUp(borderNotification, null);
            }
        }

        /// <summary>
        /// Brings the window forward on the notification pane, which shows a pending request, the
        /// current alarm or the history.
        /// </summary>
        public void ShowAlertHistory()
        {
            Show();
            Activate();
            ShowActivated = true;
            Border_MouseUp(borderNotification, null);
        }

        /// <summary>
        /// Brings the window forward on the user pane. If a request is pending, the notification
        /// pane is replaced, but navigation stays locked until ClearNotification.
        /// </summary>
        public void ShowUser()
        {
            Show();
            Activate();
            ShowActivated = true;
            Border_MouseUp(borderUser, null);
        }

        /// <summary>
        /// Brings the window forward on the settings pane, with the same effect on a pending
        /// request as ShowUser.
        /// </summary>
        public void ShowSettings()
        {
            Show();
            Activate();
            ShowActivated = true;
            Border_MouseUp(borderSettings, null);
        }

        /// <summary>
        /// The siren is stopped only while a request is still held. The blink timer is always
        /// stopped.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (helpJson != null) {
                Helper.SirenStop();
            }
            dispatcherTimer.Stop();
        }

        /// <summary>
        /// If the main window reserves this instance, the close is cancelled and the window is
        /// hidden, so it can be shown again. Since the close is cancelled, Window_Closed does not
        /// run, and any siren or blink keeps going.
        /// </summary>
        private void Window_Closing(Object sender, CancelEventArgs e)
        {
            if (GlobalInfo.mainWindow != null
                && GlobalInfo.mainWindow.IsReservedSettingsWindow(this)) {
                e.Cancel = true;
                Hide();
            }
            else {
                e.Cancel = false;
            }
        }
    }
}

/*
 * Shows the About window and offers an application update. On construction it asynchronously
 * fetches version.txt from the update site and compares it with the executing assembly's version,
 * enabling the Update and Later buttons only when the server version is newer. Clicking Update
 * downloads the matching installer into the temp folder while a progress bar fills, and the
 * completion handler runs the installer and shuts the application down. The stored newer version
 * carries state from the check to the download, and the save path carries it from the download to
 * its completion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Jemergency
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// Root for both the version text file and the installer downloads; the nested
        /// VersionChecker reads it through the enclosing class.
        /// </summary>
        private static readonly string baseURL = "https://updates.example";

        private readonly VersionChecker versionChecker;
        /// <summary>
        /// Set only when the server version is newer than the running assembly, so
        /// Button_Update_Click returns early while it is null.
        /// </summary>
        private Version version;
        /// <summary>
        /// Filled just before a download starts; DownloadCompleted launches whatever file sits at
        /// this path.
        /// </summary>
        private string SavePath = "";
        public About()
        {
            versionChecker = new VersionChecker();
            InitializeComponent();

            // Both buttons start disabled and stay so until CheckUpdate finds a newer version,
            // because the constructor does not wait for the check to finish.
            laterButton.IsEnabled = false;
            updateButton.IsEnabled = false;
            progress.Visibility = Visibility.Hidden;
            CheckUpdate();
        }

        private async void CheckUpdate()
        {
            var version = await versionChecker.GetServerVersionAsync();
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            var version1 = new Version(version);
            if (version1 > currentVersion)
            {
                this.version = version1;
                laterButton.IsEnabled = true;
                updateButton.IsEnabled = true;
                lbheader.Text = "A New Version is Available Do you want to Update?";
                lbnew.Text = "Latest Version: " + version1;
                lbcurrent.Text = "Your Current Version: " + currentVersion;
            }
            else
            {
                lbheader.Text = "The version is up to date";
                lbnew.Text = "Latest Version: " + version1;
                lbcurrent.Text = "Your Current Version: " + currentVersion;
                laterButton.IsEnabled = false;
                updateButton.IsEnabled = false;

            }
        }
        public class VersionChecker
        {
            private readonly HttpClient httpClient;
            public VersionChecker()
            {
                httpClient = new HttpClient();
            }

            public async Task<string> GetServerVersionAsync()
            {
                try
                {
                    var response = await httpClient.GetAsync(About.baseURL + "/version.txt");
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error fetching version: " + ex.Message);
                }
                return "1.0.0.0";
            }

        }

        private void DownloadChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            progress.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// On success the installer starts and the application exits. On error a message is shown,
        /// and both buttons stay disabled, since Button_Update_Click turned them off and nothing
        /// here turns them back on.
        /// </summary>
        private void DownloadCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                progress.Value = 100;
                Process.Start(SavePath);
                Application.Current.Shutdown();
            }
            else
            {
                MessageBox.Show(this, "Download error: " + e.Error.Message, GlobalInfo.applicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Button_Update_Click(object sender, RoutedEventArgs e)
        {
            if (null == version)
            {
                return;
            }

            try
            {
                string file = About.baseURL + "/Jemergency_v" + version?.ToString() + ".exe";
                SavePath = Path.Combine(Path.GetTempPath(), "JemergencySetup.exe");
                progress.Visibility = Visibility.Visible;
                progress.Value = 0;

                // Turned off so a second click cannot start another download to the same path
                // while this one runs.
                laterButton.IsEnabled = false;
                updateButton.IsEnabled = false;

                using (var webClient = new WebClient())
                {
                    // The handlers are attached before DownloadFileAsync so that progress and
                    // completion reach this window; WebClient raises them on the context that
                    // started the download, here the UI thread, which lets them update the
                    // controls.
                    webClient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(DownloadChanged);
                    webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadCompleted);
                    webClient.DownloadFileAsync(new Uri(file), SavePath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "An error occurred while trying to update the application: " + ex.Message, GlobalInfo.applicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Button_Later_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

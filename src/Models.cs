/*
 * Holds the logger, the alarm record and GlobalInfo, which keeps application-wide state and reacts
 * to network events. Configuration and logs live in a Jemergency folder under the ApplicationData
 * folder, with file names that include the CLIENTNAME environment variable when it is set, so each
 * client name keeps its own config and logs. GlobalInfo implements IListener: OnReady asks peers
 * for a license when none is stored, and OnMessageArrive dispatches each incoming JSON message on
 * its "cmd" field, updating the static alarm, alarm history and user list and running window work
 * on the UI thread.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Net;
using JemergencyLib;

namespace Jemergency
{
    public static class Logger
    {
        private static object locker = new object();
        private static string logFilePath = "";

        /// <summary>
        /// Runs once before first use and deletes log files older than seven days, judged by the
        /// timestamp in the file name rather than by file dates.
        /// </summary>
        static Logger()
        {
            try
            {
                IEnumerable<string> logFiles = Directory.EnumerateFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jemergency"));
                foreach (string logFilepath in logFiles)
                {
                    // Only names containing "AppLog-" are considered, which covers both the plain
                    // and the client-named pattern Log produces.
                    if (logFilepath.IndexOf("AppLog-") >= 0)
                    {
                        int index = logFilepath.LastIndexOf('-');
                        if (index >= 0)
                        {
                            try
                            {
                                // Takes the 14 characters after the last dash, matching the
                                // yyyyMMddHHmmss stamp Log writes before ".log"; a name that does
                                // not parse or is too short throws into the empty catch and is
                                // kept.
                                DateTime create = DateTime.ParseExact(logFilepath.Substring(index + 1, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None);
                                if (DateTime.Now.Subtract(create).TotalDays > 7)
                                {
                                    File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jemergency", logFilepath));
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cleanup logs error: " + ex.Message);
            }
        }

        public static void Log(string message)
        {
            // The lock serializes writers so rotation and appends from different threads do not
            // interleave.
            lock (locker)
            {
                try
                {
                    // Rotation: a new file name is chosen on the first call and whenever the
                    // current file exceeds 10 MB (10,485,760 bytes); the stamp has one-second
                    // resolution.
                    if (logFilePath.Length <= 0 || new FileInfo(logFilePath).Length > (10 * 1024 * 1024))
                    {
                        string filepath = "AppLog";
                        string? clientname = Environment.GetEnvironmentVariable("CLIENTNAME");
                        if (clientname?.Length > 0)
                        {
                            filepath = "AppLog-" + clientname;
                        }
                        filepath += "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
                        logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jemergency", filepath);
                    }
                    using (StreamWriter writer = new StreamWriter(logFilePath, true))
                    {
                        writer.WriteLine($"{DateTime.Now}: {message}");
                    }
                }
                catch (Exception ex)
                {
                    // Logging failures go only to the console so a write error never escapes to
                    // the caller.
                    Console.WriteLine($"{DateTime.Now}: Error writing to log: {ex.Message}");
                }
            }
        }

        public static void Log(string message, Exception exception)
        {
            Log(message + ": " + exception.ToString());
        }
    }

    public class Alarm
    {
        /// <summary>
        /// For received alarms: the sender, the notification window (settings) that cancel later
        /// clears, and the cancel time, which keeps its creation value until a cancel arrives.
        /// </summary>
        public User? fromUser;
        public AlarmStatus status = AlarmStatus.Normal;
        public string type = "";
        public string uuid = "";
        public DateTime dateTime = DateTime.Now;
        public DateTime cancelDateTime = DateTime.Now;
        public List<User> acknowledges = new List<User>();
        public Settings? settings = null;

        /// <summary>
        /// Starts this instance's own alarm with a fresh GUID as uuid; peers echo that uuid in
        /// acknowledged and cancel messages. The acknowledges list and cancelDateTime are left as
        /// they were.
        /// </summary>
        public void Fire(string type)
        {
            this.status = AlarmStatus.Fired;
            this.type = type;
            this.uuid = Guid.NewGuid().ToString();
            this.dateTime = DateTime.Now;
        }
    }

    public class GlobalInfo : IListener
    {
        public static readonly string applicationName = "Jemergency";
        /// <summary>
        /// Colors are ARGB with alpha 230, so windows stay slightly translucent.
        /// </summary>
        public static readonly Color colorFired = Color.FromArgb(230, 141, 35, 36);
        public static readonly Color colorNormal = Color.FromArgb(230, 46, 121, 83);
        public static readonly Color colorAcknowledged = Color.FromArgb(230, 192, 138, 32);
        public static MainWindow? mainWindow { get; set; }
        public static readonly int[] buttonSizeValues = new int[] { 50, 70, 120 };
        /// <summary>
        /// Defaults are the middle entries: 70 for button size and 0.7 for transparency.
        /// </summary>
        public static int ButtonSizeDefault { get { return buttonSizeValues[1]; } }
        public static readonly float[] transparencyValues = new float[] { 0.4F, 0.7F, 1.0F };
        public static float TransparencyDefault { get { return transparencyValues[1]; } }
        /// <summary>
        /// alarm is this instance's own alarm; alarmHistory collects alarms received through "help"
        /// messages.
        /// </summary>
        public static Alarm alarm = new Alarm();
        public static List<Alarm> alarmHistory = new List<Alarm>();
        public static readonly string alertTypeDefault = "Urgent treatment";
        public static ObservableCollection<User> userList { get; set; } = new ObservableCollection<User>();

        /// <summary>
        /// Returns defaultValue when json is null, the key is missing, the node is not a JsonValue,
        /// or it cannot be read as T; for example {"cmd":5} read as string gives the default. A
        /// null value also falls back to the default.
        /// </summary>
        public static T GetConfig<T>(JsonObject json, string name, T defaultValue)
        {
            if (json != null && json.ContainsKey(name))
            {
                if (json[name] is JsonValue value && value.TryGetValue(out T? valueT) && valueT is not null)
                {
                    defaultValue = valueT;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Any read or parse failure, including a missing file, is logged and yields an empty
        /// JsonObject, so callers never get null.
        /// </summary>
        public static JsonObject GetConfig()
        {
            JsonObject? config = null;
            try
            {
                string filename = "config.json";
                string? clientname = Environment.GetEnvironmentVariable("CLIENTNAME");
                if (clientname?.Length > 0)
                {
                    filename = "config-" + clientname + ".json";
                }
                if (File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jemergency", filename)) is string text && JsonObject.Parse(text) is JsonObject jsonobj)
                {
                    config = jsonobj;
                }
            }
            catch (Exception ex) { Logger.Log("Get application config error", ex); }
            if (config == null)
            {
                config = new JsonObject();
            }
            return config;
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the whole file with config; returns false
        /// after logging on any failure.
        /// </summary>
        public static bool SetConfig(JsonObject config)
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jemergency");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string filename = "config.json";
                string? clientname = Environment.GetEnvironmentVariable("CLIENTNAME");
                if (clientname?.Length > 0)
                {
                    filename = "config-" + clientname + ".json";
                }
                path = Path.Combine(path, filename);
                File.WriteAllText(path, config.ToJsonString());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Set application config error", ex);
            }
            return false;
        }

        /// <summary>
        /// The list is reset to one default User, then UdpSession.UserList is called; peers' "user"
        /// replies are added to this same collection by OnMessageArrive.
        /// </summary>
        public static ObservableCollection<User> GetUserListAndReset()
        {
            userList.Clear();
            userList.Add(new User());
            UdpSession.UserList();
            return userList;
        }

        public void OnReady(bool udpMode)
        {
            Logger.Log("Network is ready: " + (udpMode ? "UDP" : "TCP") + " mode");
            string? license = GetConfig<string?>(GlobalInfo.GetConfig(), "license", "");
            // Only an empty string triggers the request; GetConfig cannot return null here because
            // null values fall back to the "" default.
            if (license?.Length <= 0)
            {
                UdpSession.Licenses();
            }
        }

        public void OnMessageArrive(IPEndPoint from, JsonObject data)
        {
            string cmd = GetConfig<string>(data, "cmd", "");
            // When a message carries a license, only its cmd is logged so the license value stays
            // out of the log file.
            Logger.Log($"Receive message: {from}, {(data.ContainsKey("license") ? "cmd=" + cmd : data.ToJsonString())}");
            switch (cmd)
            {
                case "login":
                    Logger.Log(String.Format("New client join the network: name={0}, location={1}, phone={2}, email={3}", GetConfig<string>(data, "name", ""), GetConfig<string>(data, "location", ""), GetConfig<string>(data, "phone", ""), GetConfig<string>(data, "email", "")));
                    break;
                case "license":
                    JsonObject? config1 = GlobalInfo.GetConfig();
                    if (config1 != null)
                    {
                        string? license = GetConfig<string?>(config1, "license", "");
                        // A received license is stored only if none is saved yet, so the first one
                        // accepted is kept.
                        if (license == null || license.Length <= 0)
                        {
                            config1["license"] = GetConfig<string>(data, "license", "");
                            GlobalInfo.SetConfig(config1);
                        }
                    }
                    break;
                case "licenses":
                    JsonObject? config2 = GlobalInfo.GetConfig();
                    if (config2 != null)
                    {
                        string? license = GetConfig<string?>(config2, "license", "");
                        if (license != null && license.Length > 0)
                        {
                            // Replies only to the asking peer, and only when this instance has a
                            // license to share.
                            UdpSession.License(from, license);
                        }
                    }
                    break;
                case "help":
                    // A help message whose guid equals this instance's own alarm uuid is ignored,
                    // so its own alarm does not notify itself.
                    if (GetConfig<string>(data, "guid", "") != GlobalInfo.alarm.uuid)
                    {
                        Alarm alarm = new Alarm
                        {
                            fromUser = new User(data),
                            status = AlarmStatus.Fired,
                            type = GetConfig<string>(data, "type", ""),
                            uuid = GetConfig<string>(data, "guid", ""),
                        };
                        GlobalInfo.alarmHistory.Add(alarm);
                        // Dispatcher.Invoke runs synchronously on the UI thread, which WPF
                        // requires for creating windows; the Settings window is kept on the alarm
                        // so a later cancel can clear it.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            alarm.settings = new Settings();
                            alarm.settings.ShowNotification(from, data);
                        });
                    }
                    break;
                case "cancel":
                    string guid = GetConfig<string>(data, "guid", "");
                    if (guid.Length > 0)
                    {
                        // Only the first history entry with a matching uuid is cancelled; an empty
                        // guid matches nothing.
                        foreach (Alarm alarm in GlobalInfo.alarmHistory)
                        {
                            if (alarm.uuid == guid)
                            {
                                alarm.status = AlarmStatus.Normal;
                                alarm.cancelDateTime = DateTime.Now;
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    alarm.settings?.ClearNotification();
                                    Helper.RefreshSettings();
                                    Helper.SetWindowsColor(GlobalInfo.colorNormal);
                                });
                                break;
                            }
                        }
                    }
                    break;
                case "acknowledged":
                    if (GlobalInfo.alarm.status != AlarmStatus.Normal)
                    {
                        string ackGuid = GetConfig<string>(data, "guid", "");
                        if (ackGuid.Length > 0)
                        {
                            // Acknowledgements count only for this instance's own active alarm;
                            // each matching message appends a user, so repeated messages add
                            // repeated entries.
                            if (GlobalInfo.alarm.uuid == ackGuid)
                            {
                                GlobalInfo.alarm.acknowledges.Add(new User(data));
                                GlobalInfo.alarm.status = AlarmStatus.Acknowledged;
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (GlobalInfo.mainWindow != null)
                                    {
                                        GlobalInfo.mainWindow.imageBrush.ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("Resources/icon_ack.png", UriKind.Relative));
                                    }
                                    Helper.RefreshSettings();
                                    Helper.SetWindowsColor(GlobalInfo.colorAcknowledged);
                                });
                            }
                        }
                    }
                    break;
                case "user":
                    User user = new User(data);
                    user.EndPoint = from;
                    bool exists = false;
                    foreach (User u in GlobalInfo.userList)
                    {
                        // Users are deduplicated by Name plus Location; a repeat keeps the first
                        // entry and its endpoint.
                        if (u.Name == user.Name && u.Location == user.Location)
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        // The add goes through the dispatcher so the ObservableCollection changes
                        // on the UI thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            userList.Add(user);
                        });
                    }
                    break;
                case "userlist":
                    // Answers a user-list request by sending a default User straight back to the
                    // asking peer.
                    UdpSession.User(from, new User());
                    break;
                case "message":
                    JsonObject? config3 = GlobalInfo.GetConfig();
                    // Shown only when to_name and to_location equal this instance's configured
                    // name and location; when both are missing on each side, all four values are
                    // "" and the message is still shown.
                    if (GetConfig<string>(data, "to_name", "") == GetConfig<string>(config3, "name", "") && GetConfig<string>(data, "to_location", "") == GetConfig<string>(config3, "location", ""))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            new Settings().ShowNotification(from, data);
                        });
                    }
                    break;
            }
        }
    }
}

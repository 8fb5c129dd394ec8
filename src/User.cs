/*
 * Represents a user entry on top of Account, adding self, remote and selection flags and a network
 * endpoint, with profile fields read from JSON.
 */
using JemergencyLib;
using System.Text.Json.Nodes;
using System.Windows;

namespace Jemergency
{
    public class User : Account
    {
        public bool MySelf { get; set; }
        public bool Remote { get; set; }
        public bool Selected { get; set; }
        public System.Net.IPEndPoint EndPoint { get; set; }
        /// <summary>
        /// Builds the local user from the saved config; MySelf is set after the chained constructor
        /// has set it to false.
        /// </summary>
        public User() : this(GlobalInfo.GetConfig())
        {
            MySelf = true;
        }
        /// <summary>
        /// Each of the four profile fields falls back to an empty string when its key is absent.
        /// </summary>
        public User(JsonObject json)
        {
            MySelf = false;
            Name = GlobalInfo.GetConfig(json, "name", "");
            Location = GlobalInfo.GetConfig(json, "location", "");
            Phone = GlobalInfo.GetConfig(json, "phone", "");
            Email = GlobalInfo.GetConfig(json, "email", "");
        }
    }

}

/*
 * Static state shared across the whole app: the signed-in user, the server list, the active and
 * edited server, the vault items being edited, the bar and header colors, and info strings.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace VeldaZo.Models
{
    public class Main
    {
        /// <summary>
        /// userServers has no initializer, so it stays null until it is assigned.
        /// </summary>
        public static List<Server> userServers { get; set; }

        public Main()
        {
        }

        public static User MainUser { get; set; } = new User();
        public static string UploadPath { get; set; } = "";
        public static Color userBarBackgroundColor = Color.DarkOrange;
        public static Color userBarTextColor = Color.White;
        public static Color userHeaderColor = Color.DarkGray;

        public static string infoVersion { get; set; } = "";
        public static string infoNumDaemons { get; set; } = "";
        public static string infoComputername { get; set; } = "";

        /// <summary>
        /// UserTask copies ActiveServer.DataServer when it is constructed, so ActiveServer must be
        /// set before tasks are created.
        /// </summary>
        public static Server ActiveServer { get; set; } = new Server();
        public static Server EditServer { get; set; } = new Server();

        public static Solsato.Models.VaultGroup EditVaultGroup { get; set; } = new Solsato.Models.VaultGroup();
        public static Solsato.Models.VaultPassword EditVaultPassword { get; set; } = new Solsato.Models.VaultPassword();

        public static string DeviceID { get; set; } = "";
        public static bool FromSleep { get; set; } = false;
    }
}

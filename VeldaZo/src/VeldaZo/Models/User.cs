/*
 * Signed-in user model holding group, web user, login state, token and permission flags, each
 * defaulting to empty or false.
 */
namespace VeldaZo.Models
{
    public class User
    {
        public string Group { get; set; } = "";
        public string WEB_USER { get; set; } = "";
        public bool LoggedOn { get; set; } = false;
        public bool Administrator { get; set; } = false;
        public string Token { get; set; } = "";
        public bool AllowDaemonStatus { get; set; } = false;
        public bool AllowControlDaemons { get; set; } = false;
        public bool AllowProcesMonitor { get; set; } = false;
        public bool AllowTickets { get; set; } = false;
        public bool AllowLogging { get; set; } = false;
        /// <summary>
        /// AuthorizedDaemons and ProcesMonitorServers are single strings, not lists, and this class
        /// does not parse them.
        /// </summary>
        public string AuthorizedDaemons { get; set; } = "";
        public string ProcesMonitorServers { get; set; } = "";
    }
}

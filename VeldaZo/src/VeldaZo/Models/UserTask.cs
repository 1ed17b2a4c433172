/*
 * Task request body; DataServer takes Main.ActiveServer's value at construction, so later changes
 * to ActiveServer don't reach it.
 */
namespace VeldaZo.Models
{
    public class UserTask
    {
        public string Token { get; set; }
        public string DataServer { get; set; } = Main.ActiveServer.DataServer;
        public string DeviceID { get; set; }
        public string Task { get; set; }
        public string[] Param1 { get; set; }
    }
}

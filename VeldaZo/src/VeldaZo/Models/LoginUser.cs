/*
 * Groups a username, password and device ID as three plain strings.
 */
namespace VeldaZo.Models
{
    public class LoginUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string DeviceID { get; set; }
    }
}

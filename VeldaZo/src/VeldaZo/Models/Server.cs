namespace VeldaZo.Models
{
    /// <summary>
    /// One configured server. Strings start empty; StartPage and the column counts start as items
    /// of the Settings page's pickers, because Save indexes those pickers' selection.
    /// </summary>
    public class Server
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string ServerAddress { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string DataServer { get; set; } = "";
        public string StartPage { get; set; } = "Info";
        public int NumColumnsDaemons { get; set; } = 3;
        public int NumColumnsMonitor { get; set; } = 3;
        public bool Connected { get; set; }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One start of the app on the phone stand-in, in its own load context so that every start
    /// begins with fresh statics, driven through the host's command interface. The server
    /// stand-in runs in-process on a free loopback port.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        public readonly CloudServer.Server Server;
        public readonly string Url;
        public readonly string Storage;
        readonly object session;
        public string Screen { get; private set; }

        public Phone(Phone before = null, bool newStorage = false)
        {
            if (before == null)
            {
                var port = FreePort();
                Url = "http://127.0.0.1:" + port;
                Server = new CloudServer.Server(port);
                Server.Start();
                Storage = Path.Combine(Path.GetTempPath(), "solsato-test-" + Guid.NewGuid().ToString("N"));
            }
            else
            {
                (Server, Url, Storage) = (before.Server, before.Url, newStorage ? before.Storage + "-new" : before.Storage);
            }
            Environment.SetEnvironmentVariable("SOLSATO_STORAGE", Storage);
            var host = new SessionContext().LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "AndroidHost.dll"));
            session = Activator.CreateInstance(host.GetType("AndroidHost.Session"));
            Screen = (string)session.GetType().GetMethod("Screen").Invoke(session, null);
        }

        public bool Ended => (bool)session.GetType().GetProperty("Ended").GetValue(session);

        /// <summary>Runs the command lines and returns what the last one printed.</summary>
        public string Do(string commands)
        {
            foreach (var line in commands.Split('\n').Select(l => l.Trim()).Where(l => l != ""))
                if (Environment.GetEnvironmentVariable("PHONE_LOG") is string log) System.IO.File.AppendAllText(log, Screen = (string)session.GetType().GetMethod("Run").Invoke(session, new object[] { line.Replace("{url}", Url) })); else
                Screen = (string)session.GetType().GetMethod("Run").Invoke(session, new object[] { line.Replace("{url}", Url) });
            return Screen;
        }

        /// <summary>Adds a server for the account and signs in with it.</summary>
        public string SignIn(string user = "admin", string password = "secret", string name = "Prod") => Do(AddServer(user, password, name) + "\ntap " + name);

        public static string AddServer(string user = "admin", string password = "secret", string name = "Prod") => $@"
            menu Servers
            tap Add Server
            type txtName {name}
            type txtDescription Production
            type txtServerURL {{url}}
            enter txtServerURL
            type txtUsername {user}
            type txtPassword {password}
            tap Save";

        public void Dispose()
        {
            if (Server != null) Server.Dispose();
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        class SessionContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return name.Name.StartsWith("xunit") || !File.Exists(path) ? null : LoadFromAssemblyPath(path);
            }
        }
    }
}

// Stand-in for the server that the app talks to (it commands other machines, so it is not
// rebuilt here). Accounts, daemons, monitored items, tickets, lookup tables and data servers come
// from data.json beside it; everything that changes lives in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace CloudServer
{
    public class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly JsonNode data;
        readonly string uploads;
        readonly Dictionary<string, JsonNode> tokens = new Dictionary<string, JsonNode>();
        readonly Dictionary<string, Run> runs = new Dictionary<string, Run>();
        readonly Dictionary<string, (string List, int Version)> vaults = new Dictionary<string, (string, int)>();
        DateTime started = DateTime.Now;
        int submissions;

        class Run
        {
            public JsonNode Ticket;
            public Dictionary<string, string> Values;
            public int Polls;
            public bool Aborted;
        }

        /// <summary>The values of each submitted ticket, as the server recorded them.</summary>
        public List<Dictionary<string, string>> Submitted => runs.Values.Select(r => r.Values).ToList();

        /// <summary>The sessions that are signed in and not yet logged out.</summary>
        public int Sessions => tokens.Count;

        /// <summary>How many times each task has been asked for.</summary>
        public readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> Asked = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();

        public Server(int port, string dataFile = null)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            data = JsonNode.Parse(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
            uploads = Path.Combine(Path.GetTempPath(), "cloudserver-" + port, "uploads");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            System.Threading.Tasks.Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    _ = System.Threading.Tasks.Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose() => listener.Close();

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            string reply;
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            lock (this)
            {
                if (path == "/api/login") reply = Quote(Login(Json(body)));
                else if (path == "/api/task") reply = "\"" + Convert.ToBase64String(Encoding.ASCII.GetBytes(Task(Json(body), request.Url))) + "\"";
                else if (path.StartsWith("/api/upload")) reply = Upload(request.ContentType, body);
                else if (path.StartsWith("/download/")) reply = Download(path.Substring(10));
                else reply = null;
            }
            context.Response.StatusCode = reply == null ? 404 : 200;
            var bytes = Encoding.UTF8.GetBytes(reply ?? "not found");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static JsonNode Json(byte[] body) => JsonNode.Parse(body, new JsonNodeOptions { PropertyNameCaseInsensitive = true });

        static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        static string Flag(JsonNode account, string name) => (bool)account[name] ? "1" : "0";

        static IEnumerable<string> Strings(JsonNode array) => array.AsArray().Select(n => (string)n);

        static string Join(IEnumerable<string> items) => string.Join("]#[", items);

        string Login(JsonNode user)
        {
            var account = data["accounts"].AsArray().FirstOrDefault(a => (string)a["username"] == (string)user["username"] && (string)a["password"] == (string)user["password"]);
            if (account == null) return "LOGIN{Invalid username or password}";
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = account;
            return "LOGIN{OK}WEBUSER{" + account["webUser"] + "}TOKEN{" + token + "}SYSTEMINFO_UPLOADPATH{" + data["uploadPath"]
                + "}SYSTEMINFO_VERSION{" + data["version"] + "}SYSTEMINFO_DAEMONS{" + data["daemons"].AsArray().Count
                + "}SYSTEMINFO_COMPUTERNAME{" + data["computerName"] + "}ADMIN{" + Flag(account, "admin")
                + "}ALLOWSERVICES{" + Flag(account, "allowServices") + "}ALLOWCONTROLSERVICES{" + Flag(account, "allowControlServices")
                + "}ALLOWTICKETS{" + Flag(account, "allowTickets") + "}ALLOWLOGGING{" + Flag(account, "allowLogging")
                + "}SERVICESLIST{" + Join(Strings(account["services"])) + "}ALLOWPROCESMONITOR{" + Flag(account, "allowProcesMonitor")
                + "}PROCESMONITORSERVERS{" + Join(Strings(account["monitorServers"])) + "}";
        }

        string Task(JsonNode task, Uri url)
        {
            var name = (string)task["task"];
            var p = task["param1"]?.AsArray().Select(n => (string)n ?? "").ToArray() ?? new string[0];
            var token = (string)task["token"] ?? "";
            Asked.AddOrUpdate(name, 1, (key, count) => count + 1);
            if (name.StartsWith("Vault"))
            {
                if (!tokens.ContainsKey(token)) return "ERROR:INVALID ACCESS";
                return Vault(name, p);
            }
            if (name == "GetServerList") return Join(Strings(data["dataServers"]));
            if (!tokens.TryGetValue(token, out var account)) return "ERROR:INVALID ACCESS";
            switch (name)
            {
                case "Logout":
                    tokens.Remove(token);
                    return "OK";
                case "SystemUptime":
                    var up = DateTime.Now - started;
                    return up.Days + " days " + up.ToString("hh\\:mm\\:ss");
                case "LicenseInfo":
                    return "No licence (server stand-in)";
                case "RebootServer":
                    if (!(bool)account["admin"]) return "ERROR:Not allowed to reboot";
                    started = DateTime.Now;
                    return "Server " + data["computerName"] + " is rebooting";
                case "DaemonStatusInfo":
                    return Summary(Daemons(p[0]).Select(d => (string)d["state"] == "Stopped" ? "Error" : (string)d["state"] == "Running" && (string)d["health"] == "healthy" ? "Ok" : "Warning"));
                case "MonitorStatusInfo":
                    return Summary(Monitored(p[0]).Select(m => (string)m["status"] == "Ok" || (string)m["status"] == "Error" ? (string)m["status"] : "Warning"));
                case "DaemonStatus":
                    return WithChecksum(string.Join("]@[", Daemons(p[0]).Select(d => Join(new[] { (string)d["name"], (string)d["state"], (string)d["description"], (string)d["health"] }))), p[1]);
                case "MonitorStatus":
                    return WithChecksum(string.Join("]@[", Monitored(p[0]).Select(m => Join(new[] { "name", "status", "description", "info", "lastUpdate", "type", "members", "category" }.Select(f => (string)m[f] ?? started.ToString("yyyy-MM-dd HH:mm"))))), p[1]);
                case "ServiceStatus":
                case "StartService":
                case "StopService":
                case "GetLogging":
                    return Service(name, account, p);
                default:
                    return Ticket(name, account, p, url);
            }
        }

        static string Summary(IEnumerable<string> states)
        {
            var list = states.ToList();
            return list.Contains("Error") ? "Error" : list.Contains("Warning") ? "Warning" : "Ok";
        }

        IEnumerable<JsonNode> Daemons(string list)
        {
            var names = list.Split("]#[");
            return data["daemons"].AsArray().Where(d => names.Contains((string)d["name"]));
        }

        IEnumerable<JsonNode> Monitored(string list)
        {
            var names = list.Split("]#[");
            return data["monitor"].AsArray().Where(m => names.Contains((string)m["name"]));
        }

        static string WithChecksum(string content, string known)
        {
            var checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).Substring(0, 16);
            return checksum == known ? "NOCHANGE" : content + "]@[CHECKSUM:" + checksum;
        }

        string Service(string name, JsonNode account, string[] p)
        {
            var daemon = data["daemons"].AsArray().FirstOrDefault(d => "solsato8d" + d["name"] == p[0] || (string)d["name"] == p[0]);
            if (daemon == null || !Strings(account["services"]).Contains((string)daemon["name"])) return "ERROR:Unknown service " + p[0];
            var log = daemon["log"].AsArray();
            var service = "solsato8d" + daemon["name"];
            switch (name)
            {
                case "ServiceStatus":
                    return (string)daemon["state"];
                case "GetLogging":
                    if (!(bool)account["allowLogging"]) return "ERROR:Not allowed";
                    var rows = log.Select((entry, i) => ((string)entry).Split('|', 2))
                        .Select((e, i) => "<tr class='" + e[0] + (i % 2 == 1 && e[0] != "logsystem0" ? "2" : "") + "'><td>" + WebUtility.HtmlEncode(e[1]) + "</td></tr>");
                    var html = "<table>" + string.Concat(rows) + "</table>";
                    return Convert.ToBase64String(Encoding.GetEncoding(1250).GetBytes(html));
            }
            if (!(bool)account["allowControlServices"]) return "ERROR:Not allowed to control services";
            if (name == "StartService")
            {
                if ((string)daemon["state"] == "Running") return "ERROR:Service " + service + " is already running";
                daemon["state"] = "Running";
                daemon["health"] = "healthy";
                log.Add("logok|Service started by " + account["webUser"]);
                return "Service " + service + " started";
            }
            if ((string)daemon["state"] == "Stopped") return "ERROR:Service " + service + " is not running";
            if ((bool?)daemon["slow"] == true && p.ElementAtOrDefault(1) != "force") return "TIMEOUT";
            daemon["state"] = "Stopped";
            log.Add("logwarning|Service stopped by " + account["webUser"]);
            return "Service " + service + " stopped";
        }

        string Ticket(string name, JsonNode account, string[] p, Uri url)
        {
            var group = (bool)account["admin"] ? "Administrators" : "Users";
            JsonNode Find(string ticket) => data["tickets"].AsArray().FirstOrDefault(t => (string)t["name"] == ticket && Strings(t["groups"]).Contains(group));
            switch (name)
            {
                case "GetTicketList":
                    return Join(data["tickets"].AsArray().Where(t => Strings(t["groups"]).Contains(p[1]))
                        .Select(t => t["name"] + "]@[" + t["description"] + "]@[" + ((bool)t["interactive"] ? "1" : "0")));
                case "GetTicketData":
                    var ticket = Find(p[0]);
                    return ticket == null ? "ERROR:Unknown ticket " + p[0] : string.Join("]:[", Strings(ticket["items"]));
                case "TicketLoadFromTable":
                    return (string)data["tables"][p[0]]?[p[1]] ?? "ERROR:Unknown table " + p[0] + ":" + p[1];
                case "TicketLoadFromQuery":
                    var query = (string)data["queries"][p[0]];
                    return query?.Replace("{submissions}", submissions.ToString()).Replace("{date}", DateTime.Today.ToString("yyyy-MM-dd")) ?? "ERROR:Unknown query " + p[0];
                case "SubmitTicket":
                    return Submit(Find(p[0]), p);
                case "GetTicketStatus":
                    if (!runs.TryGetValue(p[0], out var run)) return "ERROR:Unknown ticket run " + p[0];
                    if (run.Aborted) return "ERROR:Aborted by the user";
                    run.Polls++;
                    if (run.Polls < 3) return "Step " + run.Polls + " of 3: working on " + string.Join(", ", run.Values.Values.Where(v => v != ""));
                    var files = new[] { (string)run.Ticket["file"] }.Concat(Directory.Exists(Path.Combine(uploads, p[0])) ? Directory.GetFiles(Path.Combine(uploads, p[0])).Select(Path.GetFileName) : new string[0]);
                    var address = url.GetLeftPart(UriPartial.Authority) + "/download/" + p[0] + "/";
                    return "done:" + run.Ticket["name"] + " finished for " + string.Join(", ", run.Values.Select(v => v.Key + "=" + v.Value))
                        + "]|[" + Join(files.Select(f => f + "::" + Download(p[0] + "/" + f).Length + "::" + address));
                case "AbortTicket":
                    if (!runs.TryGetValue(p[0], out var aborted)) return "ERROR:Unknown ticket run " + p[0];
                    aborted.Aborted = true;
                    return "Aborted";
                default:
                    return "ERROR:Unknown task " + name;
            }
        }

        string Submit(JsonNode ticket, string[] p)
        {
            if (ticket == null) return "ERROR:Unknown ticket " + p[0];
            var values = p[1].Split("]:[", StringSplitOptions.RemoveEmptyEntries).Select(v => v.Split("]#[")).ToDictionary(v => v[0], v => v.ElementAtOrDefault(1) ?? "");
            foreach (var item in Strings(ticket["items"]).Select(i => i.Split("]#[")))
            {
                var head = item[0].Split("]@[");
                var variable = item[2].Split("]@[")[0];
                if (head.ElementAtOrDefault(1) == "1" && (!values.TryGetValue(variable, out var value) || value == "" || head[0] == "Checkbox" && value == "0"))
                    return "ERROR:" + (head.ElementAtOrDefault(2) ?? "Missing value for " + variable);
            }
            submissions++;
            runs[p[3]] = new Run { Ticket = ticket, Values = values };
            return "OK:" + p[3];
        }

        string Vault(string name, string[] p)
        {
            vaults.TryGetValue(p[0], out var vault);
            switch (name)
            {
                case "VaultSyncTo":
                    vaults[p[0]] = (p[1], int.Parse(p[2]));
                    return "OK";
                case "VaultSyncFrom":
                    return vault.List ?? "ERROR:No vault stored for " + p[0];
                case "VaultGetVersion":
                    return vault.Version.ToString();
                case "VaultCheckSync":
                    var local = int.Parse(p[1]);
                    return vault.Version > local ? "SYNCFROM" : vault.Version < local ? "SYNCTO" : "INSYNC";
                default:
                    return "ERROR:Unknown task " + name;
            }
        }

        /// <summary>Stores the multipart "file" part, named ticketid@@name, in the ticket's uploads.</summary>
        string Upload(string contentType, byte[] body)
        {
            var boundary = Encoding.ASCII.GetBytes("--" + contentType.Split("boundary=")[1].Trim('"'));
            var text = Encoding.Latin1.GetString(body);
            foreach (var part in text.Split(Encoding.Latin1.GetString(boundary)))
            {
                var headerEnd = part.IndexOf("\r\n\r\n");
                var file = System.Text.RegularExpressions.Regex.Match(part, "filename=\"?([^\"\r\n;]+)@@([^\"\r\n;]+)");
                if (headerEnd < 0 || !file.Success) continue;
                var folder = Path.Combine(uploads, Path.GetFileName(file.Groups[1].Value));
                Directory.CreateDirectory(folder);
                var content = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(file.Groups[2].Value)), Encoding.Latin1.GetBytes(content));
                return "OK";
            }
            return null;
        }

        /// <summary>A ticket run's result file: the report made from its values, or an upload.</summary>
        string Download(string path)
        {
            var parts = path.Split('/');
            if (parts.Length != 2 || !runs.TryGetValue(parts[0], out var run)) return null;
            var upload = Path.Combine(uploads, Path.GetFileName(parts[0]), Path.GetFileName(parts[1]));
            if (File.Exists(upload)) return File.ReadAllText(upload);
            return parts[1] == (string)run.Ticket["file"] ? "name;value\n" + string.Concat(run.Values.Select(v => v.Key + ";" + v.Value + "\n")) : null;
        }
    }
}

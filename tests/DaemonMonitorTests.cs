using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class DaemonMonitorTests
    {
        [Fact]
        public void DaemonTilesFollowTheServer()
        {
            using var phone = new Phone();
            phone.SignIn();
            var tiles = phone.Do("menu Daemons");
            Assert.Contains("id1 Frame colour {Green} at row 0 column 0 tappable\n  Image service.png\n  Label \"Daemon#01\" {White}\n  Label \"Mail import\" {White}", tiles);
            Assert.Contains("id2 Frame colour {#FFA0C30D} at row 0 column 1", tiles);
            Assert.Contains("id3 Frame colour {DarkKhaki} at row 0 column 2", tiles);
            Assert.Contains("id4 Frame colour {Red} at row 1 column 0", tiles);
            Assert.Contains("id1 Frame colour {Green}", phone.Do("wait 6"));
            StopOnTheServer(phone.Url, "solsato8d1");
            Assert.Contains("id1 Frame colour {Red}", phone.Do("wait 6"));
        }

        [Fact]
        public void StopAndStartADaemon()
        {
            using var phone = new Phone();
            phone.SignIn();
            var detail = phone.Do("menu Daemons\ntap id1");
            Assert.Contains("lblStatus Label \"Running\"\ncmdStop Button \"Stop\"\ncmdStart Button \"Start\" disabled\ncmdRestart Button \"Restart\"", detail);
            Assert.Contains("Are you sure you want to stop the service?", phone.Do("tap Stop"));
            var stopped = phone.Do("answer Yes");
            Assert.Contains("* toast: Service solsato8d1 stopped", stopped);
            Assert.Contains("lblStatus Label \"Stopped\"\ncmdStop Button \"Stop\" disabled\ncmdStart Button \"Start\"\ncmdRestart Button \"Restart\" disabled", stopped);
            Assert.Contains("* toast: Service solsato8d1 started", phone.Do("tap Start\nanswer Yes"));
            Assert.Contains("id1 Frame colour {Green}", phone.Do("back"));
        }

        [Fact]
        public void SlowDaemonIsTerminatedAndRestarted()
        {
            using var phone = new Phone();
            phone.SignIn();
            Assert.Contains("Timeout stopping service. /  / Terminate service? [Yes] [Cancel]", phone.Do("menu Daemons\ntap id5\ntap Stop\nanswer Yes"));
            Assert.Contains("lblStatus Label \"Stopped\"", phone.Do("answer Yes"));
            var restarted = phone.Do("tap Start\nanswer Yes\ntap Restart\nanswer Yes\nanswer Yes");
            Assert.Contains("* toast: Service solsato8d5 started", restarted);
            Assert.Contains("lblStatus Label \"Running\"", restarted);
        }

        [Fact]
        public void LoggingKeepsAccentedCharacters()
        {
            using var phone = new Phone();
            phone.SignIn();
            var log = phone.Do("menu Daemons\ntap id1\ntap View Logging");
            Assert.Contains("== Daemon#01 - Logging ==", log);
            Assert.Contains("| Zpráva přijata – Příliš žluťoučký kůň", log);
            Assert.Contains("== Daemon#01 ==", phone.Do("back"));
        }

        [Fact]
        public void MonitorTilesAndGroupDetail()
        {
            using var phone = new Phone();
            phone.SignIn();
            var tiles = phone.Do("menu Monitor");
            Assert.Contains("idWEB01 Frame colour {Green} at row 0 column 0 tappable\n  Image server.png\n  Label \"WEB01\" {White}", tiles);
            Assert.Contains("idDB01 Frame colour {Red}", tiles);
            Assert.Contains("idMAIL01 Frame colour {Gray}", tiles);
            Assert.Contains("idBACKUP01 Frame colour {Orange} at row 1 column 0", tiles);
            var group = phone.Do("tap idCLUSTER");
            Assert.Contains("lblDescription Label \"Web cluster\"", group);
            Assert.Contains("  | Two members", group);
            Assert.Contains("idWEB02 Frame colour {Green} at row 0 column 1", group);
            var member = phone.Do("tap idWEB02");
            Assert.Contains("== WEB02 ==", member);
            Assert.Contains("  | Idle", member);
            Assert.Contains("== CLUSTER ==", phone.Do("back"));
            phone.Do("back");
            var polls = phone.Server.Asked["MonitorStatus"];
            phone.Do("wait 16");
            Assert.Equal(polls + 1, phone.Server.Asked["MonitorStatus"]);
        }

        [Fact]
        public void AccountWithoutMonitoredItemsGetsNoInfo()
        {
            using var phone = new Phone();
            phone.SignIn("user", "user1");
            Assert.Contains("[alert] No Info: There are no monitored items! /  [Ok]", phone.Do("menu Monitor"));
            Assert.DoesNotContain("[alert]", phone.Do("answer Ok\nanswer Ok\nwait 16"));
        }

        [Fact]
        public void LostServerSignsOut()
        {
            using var phone = new Phone();
            phone.SignIn();
            phone.Do("menu Daemons");
            phone.Server.Dispose();
            Assert.Contains("[alert] Error: Could not retrieve data from server!", phone.Do("wait 6"));
            Assert.Contains("== Servers ==", phone.Do("answer Ok"));
            Assert.Contains("lblServer Label \"not connected\"", phone.Do("menu About"));
        }

        [Fact]
        public void TokenUnknownToTheServerIsInvalidAccess()
        {
            using var phone = new Phone();
            phone.SignIn();
            phone.Do("menu Daemons");
            phone.Server.Dispose();
            using var restarted = new CloudServer.Server(new System.Uri(phone.Url).Port);
            restarted.Start();
            Assert.Contains("[alert] Error: Invalid Access! [Ok]", phone.Do("wait 6"));
            Assert.Contains("== Servers ==", phone.Do("answer Ok"));
        }

        [Fact]
        public void MonitorPagesStopAtInvalidAccess()
        {
            using var phone = new Phone();
            phone.SignIn();
            phone.Server.Dispose();
            var restarted = new CloudServer.Server(new System.Uri(phone.Url).Port);
            restarted.Start();
            Assert.Contains("[alert] Error: Invalid Access! [Ok]", phone.Do("menu Monitor"));
            var servers = phone.Do("answer Ok");
            Assert.Contains("== Servers ==", servers);
            Assert.DoesNotContain("[alert]", servers);
            phone.Do("tap Prod\nmenu Monitor");
            restarted.Dispose();
            using var again = new CloudServer.Server(new System.Uri(phone.Url).Port);
            again.Start();
            Assert.Contains("[alert] Error: Invalid Access! [Ok]", phone.Do("tap idCLUSTER"));
            servers = phone.Do("answer Ok");
            Assert.Contains("== Servers ==", servers);
            Assert.DoesNotContain("Could not retrieve data", servers);
        }

        static void StopOnTheServer(string url, string service)
        {
            using var client = new HttpClient();
            var login = client.PostAsync(url + "/api/login", Json("{\"username\":\"admin\",\"password\":\"secret\"}")).Result.Content.ReadAsStringAsync().Result;
            var token = Regex.Match(login, "TOKEN\\{([^}]*)\\}").Groups[1].Value;
            client.PostAsync(url + "/api/task", Json("{\"token\":\"" + token + "\",\"task\":\"StopService\",\"param1\":[\"" + service + "\",\"\"]}")).Wait();
        }

        static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");
    }
}

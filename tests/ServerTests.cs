using Xunit;

namespace Tests
{
    public class ServerTests
    {
        [Fact]
        public void AddedServerIsKeptAcrossStarts()
        {
            using var phone = new Phone();
            var form = phone.Do("tap Add Server");
            Assert.Contains("txtName Entry \"\" (Name)\nLabel \"This field is required\" {Red}", form);
            Assert.Contains("cmdSave Button \"Save\" disabled", form);
            Assert.Contains("pickDataServer Picker [MainData] (MainData | ArchiveData)", phone.Do("type txtServerURL {url}\nenter txtServerURL"));
            var servers = phone.Do(Phone.AddServer());
            Assert.Contains("Label \"Prod\" {Black}\n    Label \"Production\"", servers);
            Assert.DoesNotContain("no servers configured", servers);
            phone.Do("quit");
            using var again = new Phone(phone);
            Assert.Contains("run_1 StackLayout tappable", again.Screen);
        }

        [Fact]
        public void UnreachableServerUrlShowsAnAlert()
        {
            using var phone = new Phone();
            Assert.Contains("[alert] ERROR: Connection refused", phone.Do("tap Add Server\ntype txtServerURL http://127.0.0.1:1\nenter txtServerURL"));
        }

        [Fact]
        public void EditAndDeleteServer()
        {
            using var phone = new Phone();
            phone.Do(Phone.AddServer());
            var form = phone.Do("tap edit_1");
            Assert.Contains("txtName Entry \"Prod\"", form);
            Assert.Contains("txtUsername Entry \"admin\"", form);
            Assert.Contains("Label \"Changed\"", phone.Do("type txtDescription Changed\ntap Save"));
            Assert.Contains("Are you sure you want to delete the server?", phone.Do("tap edit_2\ntap Delete"));
            Assert.Contains("There are no servers configured!", phone.Do("answer Yes"));
        }

        [Fact]
        public void SignInShowsTheStartPage()
        {
            using var phone = new Phone();
            var info = phone.SignIn();
            Assert.StartsWith("> tap Prod\n== Info - Prod ==", info);
            Assert.Contains("lblComputerName Label \"SOLSATO-SRV01\"", info);
            Assert.Contains("lblVersion Label \"8.4.2\"", info);
            Assert.Contains("lblDaemons Label \"5\"", info);
            Assert.Contains("lblLicense Label \"No licence (server stand-in)\"", info);
            Assert.Contains("lblDaemonStatus Label \"Error\" {DarkRed}", info);
            Assert.Contains("lblMonitorStatus Label \"Error\" {DarkRed}", info);
            Assert.Matches("lblUptime Label \">0 days 00:00:\\d\\d\"", info);
        }

        [Fact]
        public void WrongPasswordReturnsToTheServers()
        {
            using var phone = new Phone();
            Assert.Contains("[alert] Login Failed: Invalid username or password [Ok]", phone.SignIn(password: "wrong"));
            Assert.Contains("== Servers ==", phone.Do("answer Ok"));
        }

        [Fact]
        public void AdministratorRebootsAfterTwoYes()
        {
            using var phone = new Phone();
            phone.SignIn();
            Assert.Contains("really sure", phone.Do("tap Reboot Server\nanswer Yes"));
            Assert.Contains("* toast: Server SOLSATO-SRV01 is rebooting", phone.Do("answer Yes"));
        }

        [Fact]
        public void UserWithoutRightsSeesNoRebootAndNoDaemons()
        {
            using var phone = new Phone();
            var info = phone.SignIn("user", "user1");
            Assert.DoesNotContain("Reboot Server", info);
            Assert.DoesNotContain("slDaemonStatus", info);
            Assert.Contains("[alert] Error: Not Authorized! [Ok]", phone.Do("menu Daemons"));
            Assert.Contains("== Tickets - Prod ==", phone.Do("answer Ok\nmenu Tickets"));
        }

        [Fact]
        public void DaemonStatusIsFetchedAgainAfterTheDaemonsPage()
        {
            using var phone = new Phone();
            phone.SignIn();
            Assert.Contains("== Daemons - Prod ==", phone.Do("tap slDaemonStatus"));
            phone.Do("tap id4\ntap Start\nanswer Yes\nback");
            Assert.Contains("lblDaemonStatus Label \"Warning\" {Orange}", phone.Do("back"));
        }

        [Fact]
        public void AboutShowsTheConnection()
        {
            using var phone = new Phone();
            phone.SignIn();
            var about = phone.Do("menu About");
            Assert.Contains("lblServer Label \"You are connected to Prod\"", about);
            Assert.Contains("lblInfo Label \"You are logged on as admin (Administrator)\"", about);
            Assert.Contains("* opened https://www.vendor.example", phone.Do("tap imgLogo"));
        }

        [Fact]
        public void ExitWhileSignedInLogsOutAndEnds()
        {
            using var phone = new Phone();
            phone.SignIn();
            Assert.Contains("* process killed", phone.Do("menu Exit"));
            Assert.True(phone.Ended);
            Assert.Equal(0, phone.Server.Sessions);
        }
    }
}

using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheServersPage()
        {
            using var phone = new Phone();
            Assert.StartsWith("== Servers ==", phone.Screen);
            Assert.Contains("There are no servers configured!", phone.Screen);
            Assert.Contains("cmdAddServer Button \"Add Server\"", phone.Screen);
        }

        [Fact]
        public void MenuSignedOut()
        {
            using var phone = new Phone();
            Assert.Contains("(Info | Daemons | Monitor | Tickets | Vault | Servers | About | Exit)", phone.Do("menu"));
            foreach (var item in new[] { "Daemons", "Monitor", "Tickets" })
            {
                Assert.Contains("[alert] Error: Not logged on! [Ok]", phone.Do("menu " + item));
                phone.Do("answer Ok");
            }
            var about = phone.Do("menu About");
            Assert.Contains("lblServer Label \"not connected\"", about);
            Assert.Contains("lblVersion Label \"v1.0.0\"", about);
            Assert.Contains("userPin Entry", phone.Do("menu Vault"));
            Assert.StartsWith("> menu Servers\n== Servers ==", phone.Do("menu Servers"));
        }

        [Fact]
        public void AddServerOpensTheFormAndBackReturns()
        {
            using var phone = new Phone();
            Assert.Contains("== Server Configuration ==", phone.Do("tap Add Server"));
            Assert.Contains("== Servers ==", phone.Do("back"));
        }

        [Fact]
        public void ExitEndsTheProgram()
        {
            using var phone = new Phone();
            Assert.Contains("* process killed", phone.Do("menu Exit"));
            Assert.True(phone.Ended);
        }
    }
}

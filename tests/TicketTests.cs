using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class TicketTests
    {
        [Fact]
        public void TicketListAndPreview()
        {
            using var phone = new Phone();
            phone.SignIn();
            var list = phone.Do("menu Tickets");
            Assert.Contains("lblSelect Label \"Select Ticket\"\npickTickets Picker [] (Create Account | Run Report)", list);
            Assert.Contains("cmdRun Button \"Start Ticket\" disabled", list);
            var preview = phone.Do("pick pickTickets Create Account");
            Assert.Contains("lblDescription Label \"Create a user account\"\nLabel \"Creates a new account in the directory.\"\nLine\ncmdRun Button \"Start Ticket\"\n", preview);
        }

        [Fact]
        public void UserSeesOnlyTheTicketsOfItsGroup()
        {
            using var phone = new Phone();
            phone.SignIn("user", "user1");
            Assert.Contains("pickTickets Picker [] (Run Report)", phone.Do("menu Tickets"));
        }

        [Fact]
        public void FormHasAControlPerItemAndARequiredFieldBlocksSubmit()
        {
            using var phone = new Phone();
            phone.SignIn();
            var form = phone.Do("menu Tickets\npick pickTickets Create Account\ntap Start Ticket");
            Assert.Contains("Label \"Tickets submitted so far: 0\"", form);
            Assert.Contains("id4 Entry \"\" (jdoe)\nLabel \"Please enter a login name\" {Red}", form);
            Assert.Contains("id5 Entry \"\" (Password)", form);
            Assert.Contains("id6 DatePicker " + DateTime.Today.ToString("yyyy-MM-dd"), form);
            Assert.Contains("id7 Editor \"Requested on " + DateTime.Today.ToString("yyyy-MM-dd") + "\" (Remarks)", form);
            Assert.Contains("id8 Picker [Support] (Sales | Support | Finance)", form);
            Assert.Contains("id9 ListView [Amsterdam] (Amsterdam | Berlin)", form);
            Assert.Contains("id11 CheckBox unchecked\nLabel \"I accept the rules\"", form);
            Assert.Contains("cmdSubmit Button \"Start Job\" disabled", form);
            var filled = phone.Do("type id4 jdoe");
            Assert.DoesNotContain("Please enter a login name", filled);
            Assert.Contains("cmdSubmit Button \"Start Job\"\n", filled);
        }

        [Fact]
        public void SubmitSendsEachValue()
        {
            using var phone = new Phone();
            phone.SignIn();
            phone.Do("menu Tickets\npick pickTickets Create Account\ntap Start Ticket\ntype id4 jdoe\ntype id5 pw\ndate id6 2027-01-15\npick id8 Finance\npick id9 Berlin");
            Assert.Contains("[alert] Submit Error: ERROR:Accept the rules [Ok]", phone.Do("tap Start Job"));
            Assert.Empty(phone.Server.Submitted);
            phone.Do("answer Ok\ncheck id11\ntap Start Job");
            var values = Assert.Single(phone.Server.Submitted);
            Assert.Equal("login=jdoe password=pw startdate=2027-01-15 remarks=Requested on " + DateTime.Today.ToString("yyyy-MM-dd") + " department=S03 office=BER accept=1",
                string.Join(" ", values.Select(v => v.Key + "=" + v.Value)));
        }

        [Fact]
        public void InteractiveTicketShowsProgressAndResult()
        {
            using var phone = new Phone();
            phone.SignIn();
            var running = phone.Do("menu Tickets\npick pickTickets Run Report\ntap Start Ticket\ntap Start Job");
            Assert.Contains("overlay busy", running);
            Assert.Contains("lblStatus Label \"Step 1 of 3: working on sales\"\ncmdAbort Button \"Abort\"", running);
            Assert.DoesNotContain("id2 Picker", running);
            var result = phone.Do("wait 3");
            Assert.Contains("== Run a report ==", result);
            Assert.Contains("| Run Report finished for report=sales", result);
            Assert.Contains("| report.csv download", result);
            Assert.Matches("link \"download\" -> http://127.0.0.1:\\d+/download/[0-9a-f]+/report.csv", result);
            Assert.Matches("\\* opened http://127.0.0.1:\\d+/download/[0-9a-f]+/report.csv", phone.Do("tap download"));
            Assert.Contains("id2 Picker [] (Sales | Stock)", phone.Do("back"));
            var again = phone.Do("tap Start Job");
            Assert.DoesNotContain("[alert]", again);
            Assert.Contains("lblStatus Label \"Step ", again);
        }

        [Fact]
        public void AbortStopsTheRun()
        {
            using var phone = new Phone();
            phone.SignIn();
            Assert.Contains("Aborted", phone.Do("menu Tickets\npick pickTickets Run Report\ntap Start Ticket\ntap Start Job\ntap Abort"));
        }

        [Fact]
        public void FileIsUploadedForEachSubmitAndAFailedUploadStopsIt()
        {
            using var phone = new Phone();
            phone.SignIn();
            var file = Path.Combine(phone.Storage, "input.txt");
            Directory.CreateDirectory(phone.Storage);
            File.WriteAllText(file, "hello upload");
            phone.Do("menu Tickets\npick pickTickets Run Report\ntap Start Ticket\ntap Select File\nfile " + file + "\ntap Start Job\ntap Abort\nwait 1");
            Assert.Contains("uploadid3 Label \"File to upload: input.txt\"", phone.Do("answer Ok\nwait 2"));
            Assert.Contains("| input.txt download", phone.Do("tap Start Job\nwait 3"));
            Assert.Equal(2, phone.Server.Submitted.Select(v => v["inputfile"]).Distinct().Count());
            phone.Do("back\ntap Select File\nfile " + file);
            File.Delete(file);
            Assert.Contains("[alert] Upload Error:", phone.Do("tap Start Job"));
            Assert.DoesNotContain("[alert]", phone.Do("answer Ok"));
            Assert.Equal(2, phone.Server.Submitted.Count);
        }

        [Theory]
        [InlineData("Select File")]
        [InlineData("Take Picture")]
        [InlineData("Pick Picture")]
        public void UploadReachesTheServer(string button)
        {
            using var phone = new Phone();
            phone.SignIn();
            var file = Path.Combine(phone.Storage, "input.txt");
            Directory.CreateDirectory(phone.Storage);
            File.WriteAllText(file, "hello upload");
            phone.Do("menu Tickets\npick pickTickets Run Report\ntap Start Ticket\ntap " + button);
            var chosen = phone.Do("file " + file);
            Assert.Contains("uploadid3 Label \"File to upload: input.txt\"", chosen);
            Assert.Contains("fileid3 Button \"Select File\" disabled", chosen);
            Assert.Contains("| input.txt download", phone.Do("tap Start Job\nwait 3"));
            Assert.Matches(@"^D:\\Solsato\\Uploads\\[0-9a-f]+\\input.txt$", phone.Server.Submitted.Single()["inputfile"]);
        }
    }
}

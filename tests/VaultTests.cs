using Xunit;

namespace Tests
{
    public class VaultTests
    {
        const string Create = "menu Vault\ntype userPin 1234\ntype userPinConfirm 1234\ntap Create";
        const string AddMail = "tap imgAddPassword\ntype txtName Mail\ntype txtLogin jdoe\ntype txtPassword pa55\ntype txtWeb mail.example.com\ntype txtNotes my notes\ntap imgSave";

        [Fact]
        public void CreateChecksThePin()
        {
            using var phone = new Phone();
            Assert.Contains("[alert] Create Vault: Your pincode must be at least 4 digits long! [Ok]", phone.Do("menu Vault\ntype userPin 12\ntype userPinConfirm 12\ntap Create"));
            Assert.Contains("[alert] Create Vault: Your pincodes don't match! [Ok]", phone.Do("answer Ok\ntype userPin 1234\ntype userPinConfirm 1235\ntap Create"));
            var vault = phone.Do("answer Ok\ntype userPin 1234\ntype userPinConfirm 1234\ntap Create");
            Assert.Contains("pickGroups Picker [Private] (Private)", vault);
            Assert.Contains("imgAddPassword Image plus.png tappable", vault);
            Assert.DoesNotContain("imgEditPassword", vault);
        }

        [Fact]
        public void AddPasswordWithGeneratedPasswordAndNewGroup()
        {
            using var phone = new Phone();
            phone.Do(Create + "\ntap imgAddPassword");
            Assert.DoesNotContain("imgSave", phone.Screen);
            Assert.Matches("txtPassword Entry \"[a-zA-Z1-9!@#$%]{10}\"", phone.Do("type txtName Mail\ntap imgCreatePassword"));
            Assert.Matches("txtPassword Entry \"[a-zA-Z1-9!@#$%]{10}\"", phone.Do("tap imgCreatePassword"));
            Assert.Contains("[alert] Warning: This group already exists! [Ok]", phone.Do("tap imgAddGroup\nanswer Private"));
            Assert.Contains("pickGroup Picker [Work] (Private | Work)", phone.Do("answer Ok\ntap imgAddGroup\nanswer Work"));
            var vault = phone.Do("tap imgSave");
            Assert.Contains("pickGroups Picker [Work] (Private | Work)", vault);
            Assert.Contains("lblPassword Label \"{hidden}\"", vault);
        }

        [Fact]
        public void UseAnEntry()
        {
            using var phone = new Phone();
            phone.Do(Create + "\n" + AddMail + "\npick pickGroups Private\npick pickPasswords Mail");
            Assert.Contains("lblPassword Label \"pa55\"", phone.Do("tap imgViewPassword"));
            Assert.Contains("* toast: The Password Has Been Copied To The Clipboard!", phone.Do("tap imgCopyPassword"));
            Assert.Contains("* clipboard: pa55", phone.Do("clipboard"));
            Assert.Contains("* toast: The Login Has Been Copied To The Clipboard!", phone.Do("tap imgCopyLogin"));
            Assert.Contains("* clipboard: jdoe", phone.Do("clipboard"));
            Assert.Contains("* toast: The Notes Have Been Copied To The Clipboard!", phone.Do("tap imgCopyNotes"));
            Assert.Contains("* clipboard: my notes", phone.Do("clipboard"));
            Assert.Contains("* opened https://mail.example.com", phone.Do("tap imgOpenWeb"));
            Assert.Contains("lblLogin Label \"john\"", phone.Do("tap imgEditPassword\ntype txtLogin john\ntap imgSave"));
            Assert.Contains("pickPasswords Picker [] ()", phone.Do("tap imgDeletePassword\nanswer Yes"));
        }

        [Fact]
        public void FindPasswords()
        {
            using var phone = new Phone();
            phone.Do(Create + "\n" + AddMail + "\ntap imgAddPassword\ntype txtName Bank\ntype txtLogin jdoe2\ntap imgSave\npick pickPasswords Bank");
            Assert.Contains("lblLogin Label \"jdoe\"", phone.Do("tap imgFindPassword\nanswer notes"));
            var several = phone.Do("tap imgFindPassword\nanswer jdoe");
            Assert.Contains("== Find Passwords ==", several);
            Assert.Contains("Picker [] (Mail (Private) | Bank (Private))", several);
            Assert.Contains("lblLogin Label \"jdoe2\"", phone.Do("pick Bank (Private)"));
            Assert.Contains("[alert] Find Passwords: No passwords found! [Ok]", phone.Do("tap imgFindPassword\nanswer zzz"));
        }

        [Fact]
        public void DeleteGroup()
        {
            using var phone = new Phone();
            phone.Do(Create);
            Assert.Contains("You can't delete the Private group!", phone.Do("tap imgDeleteGroup"));
            phone.Do("answer Ok\ntap imgAddPassword\ntype txtName Mail\ntap imgAddGroup\nanswer Work\ntap imgSave\npick pickGroups Private\npick pickGroups Work");
            Assert.Contains("[alert] Delete Group: Are you sure", phone.Do("tap imgDeleteGroup"));
            var vault = phone.Do("answer Yes");
            Assert.Contains("(Private)", vault);
            Assert.DoesNotContain("Work", vault);
        }

        [Fact]
        public void VaultLocksAtStartAndAfterSleep()
        {
            using var phone = new Phone();
            phone.Do(Create + "\n" + AddMail + "\nquit");
            using var again = new Phone(phone);
            Assert.Contains("userPinUnlock Entry \"\"", again.Do("menu Vault"));
            Assert.Contains("[alert] Access Denied: Incorrect pincode! [Ok]", again.Do("type userPinUnlock 9999\ntap Unlock"));
            var open = again.Do("answer Ok\ntype userPinUnlock 1234\ntap Unlock");
            Assert.Contains("* toast: 1 Passwords Loaded", open);
            Assert.Contains("pickPasswords Picker [] (Mail)", open);
            var locked = again.Do("sleep\nresume");
            Assert.Contains("userPinUnlock Entry \"\"", locked);
            Assert.DoesNotContain("pickGroups", locked);
        }

        [Fact]
        public void NewVaultResetsTheVault()
        {
            using var phone = new Phone();
            phone.Do(Create + "\nquit");
            using var again = new Phone(phone);
            Assert.Contains("Are you sure you want to create a new vault?", again.Do("menu Vault\ntap New Vault"));
            Assert.Contains("userPin Entry \"\"", again.Do("answer Yes"));
        }

        [Fact]
        public void RestoreWithoutABackupKeepsThePageUsable()
        {
            using var phone = new Phone();
            phone.Do(Phone.AddServer() + "\nmenu Vault\ntap Restore");
            Assert.Contains("ERROR:No vault stored for admin", phone.Do("answer Yes"));
            var vault = phone.Do("answer Ok");
            Assert.DoesNotContain("[alert]", vault);
            Assert.Contains("userPin Entry", vault);
            Assert.Contains("cmdRestoreVault Button \"Restore\"", vault);
        }

        [Fact]
        public void CloudBackupAndRestore()
        {
            using var phone = new Phone();
            phone.Do(Phone.AddServer() + "\n" + Create + "\ncheck switchBackupToCloud");
            Assert.Contains("* toast: Passwords Successfully Synced To Cloud", phone.Do(AddMail));
            Assert.Contains("* toast: Passwords Successfully Synced To Cloud", phone.Do("tap imgAddPassword\ntype txtName Bank\ntap imgSave"));
            phone.Do("quit");
            using var fresh = new Phone(phone, newStorage: true);
            fresh.Do(Phone.AddServer() + "\nmenu Vault\ntap Restore");
            Assert.Contains("[alert] Restore Vault: Your vault has been restored! [Ok]", fresh.Do("answer Yes"));
            Assert.Contains("[alert] Error:", fresh.Do("answer Ok\ntype userPinUnlock 1111\ntap Unlock"));
            var unlocked = fresh.Do("answer Ok\ntype userPinUnlock 1234\ntap Unlock");
            Assert.Contains("* toast: 2 Passwords Loaded", unlocked);
            Assert.Contains("pickPasswords Picker [] (Bank | Mail)", unlocked);
        }
    }
}

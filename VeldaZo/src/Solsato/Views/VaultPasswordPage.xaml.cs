/*
 * Lets the user create or edit one vault entry (group, name, web, login, password, notes),
 * generate a random password and add a new group on a single Xamarin.Forms page. Starting values
 * and the edit flag come from the shared VeldaZo.Models.Main.EditVaultPassword object. Results are
 * written back there with isSaved set before the page pops itself, so the caller reads the outcome
 * from that shared state. A new entry is also appended to the password list passed in, and a new
 * group goes into Main.EditVaultGroup and the picker. Random choices come from a Random subclass
 * backed by RandomNumberGenerator.
 */
using Solsato.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Solsato.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VaultPasswordPage : ContentPage
    {
        /// <summary>
        /// The three recognizers are built in the constructor and attached to the add-group, save
        /// and create-password images; each Tapped handler only forwards to one method.
        /// </summary>
        private readonly TapGestureRecognizer tapGestureRecognizerAddGroup;
        private readonly TapGestureRecognizer tapGestureRecognizerSave;
        private readonly TapGestureRecognizer tapGestureRecognizerCreatePassword;
        /// <summary>
        /// Both lists are the caller's own references, so adding to passwords here changes the list
        /// the caller holds.
        /// </summary>
        List<string> groups;
        List<VaultPassword> passwords;

        public VaultPasswordPage(List<string> _groups, List<VaultPassword> _passwords)
        {
            // Must run first, because pickGroup, txtName and the other controls are created by it.
            InitializeComponent();

            this.groups = _groups;
            this.passwords = _passwords;

            if (VeldaZo.Models.Main.EditVaultPassword.isEdit) this.Title = "Edit Password";
            else this.Title = "New Password";

            tapGestureRecognizerAddGroup = new TapGestureRecognizer();
            tapGestureRecognizerAddGroup.Tapped += (s, e) =>
            {
                AddGroup();
            };
            imgAddGroup.GestureRecognizers.Add(tapGestureRecognizerAddGroup);

            tapGestureRecognizerSave = new TapGestureRecognizer();
            tapGestureRecognizerSave.Tapped += (s, e) =>
            {
                SavePassword();
            };
            imgSave.GestureRecognizers.Add(tapGestureRecognizerSave);

            tapGestureRecognizerCreatePassword = new TapGestureRecognizer();
            tapGestureRecognizerCreatePassword.Tapped += (s, e) =>
            {
                CreatePassword();
            };
            imgCreatePassword.GestureRecognizers.Add(tapGestureRecognizerCreatePassword);

            // The picker is filled before the next line selects the shared Group, since that
            // selection replaces the "Private" default set inside LoadGroups.
            LoadGroups();

            this.pickGroup.SelectedItem = VeldaZo.Models.Main.EditVaultPassword.Group;

            // Prefilling depends on Name being non-empty, not on isEdit. Group and name are locked
            // so an existing entry keeps its key, which is why the edit branch of SavePassword
            // never writes them.
            if (VeldaZo.Models.Main.EditVaultPassword.Name != "")
            {
                this.pickGroup.IsEnabled = false;
                this.imgAddGroup.IsVisible = false;

                this.txtName.Text = VeldaZo.Models.Main.EditVaultPassword.Name;
                this.txtName.IsEnabled = false;

                this.txtWeb.Text = VeldaZo.Models.Main.EditVaultPassword.Web;
                this.txtLogin.Text = VeldaZo.Models.Main.EditVaultPassword.Login;
                this.txtPassword.Text = VeldaZo.Models.Main.EditVaultPassword.Password;
                this.txtNotes.Text = VeldaZo.Models.Main.EditVaultPassword.Notes;

                this.form.Update();
            }

        }

        /// <summary>
        /// Async void, so errors cannot reach the tap handler. Any exception is instead shown as an
        /// alert, including the NullReferenceException from SelectedItem.ToString() when no group
        /// is picked.
        /// </summary>
        async void SavePassword()
        {
            try
            {
                if (!VeldaZo.Models.Main.EditVaultPassword.isEdit)
                {
                    // caso de inserção
                    var actPsw = this.passwords.Find(x => x.Name == this.txtName.Text && x.Group == this.pickGroup.SelectedItem.ToString());
                    // An entry counts as a duplicate only when both name and group match. The same
                    // name under another group is accepted.
                    if (actPsw != null)
                    {
                        await DisplayAlert("Warning", "A password with this name already exists!", "Ok");
                        return;
                    }

                    // passou na validação

                    // Save on list
                    actPsw = new VaultPassword();
                    actPsw.Group = this.pickGroup.SelectedItem.ToString();
                    actPsw.Name = this.txtName.Text;
                    actPsw.Web = this.txtWeb.Text;
                    actPsw.Login = this.txtLogin.Text;
                    actPsw.Password = this.txtPassword.Text;
                    actPsw.Notes = this.txtNotes.Text;
                    // Appended to the shared list before navigation, so the caller sees the new
                    // entry even before it checks isSaved.
                    this.passwords.Add(actPsw);

                    VeldaZo.Models.Main.EditVaultPassword.Group = this.pickGroup.SelectedItem.ToString();
                    VeldaZo.Models.Main.EditVaultPassword.Name = this.txtName.Text;
                    VeldaZo.Models.Main.EditVaultPassword.Web = this.txtWeb.Text;
                    VeldaZo.Models.Main.EditVaultPassword.Login = this.txtLogin.Text;
                    VeldaZo.Models.Main.EditVaultPassword.Password = this.txtPassword.Text;
                    VeldaZo.Models.Main.EditVaultPassword.Notes = this.txtNotes.Text;
                    // isSaved tells the caller that the page closed through a save rather than
                    // through back navigation.
                    VeldaZo.Models.Main.EditVaultPassword.isSaved = true;

                    await this.Navigation.PopAsync();
                }
                else
                {
                    // caso de edição
                    VeldaZo.Models.Main.EditVaultPassword.Web = this.txtWeb.Text;
                    // In edit mode only these four fields are copied to the shared object. The
                    // passwords list is not touched here.
                    VeldaZo.Models.Main.EditVaultPassword.Login = this.txtLogin.Text;
                    VeldaZo.Models.Main.EditVaultPassword.Password = this.txtPassword.Text;
                    VeldaZo.Models.Main.EditVaultPassword.Notes = this.txtNotes.Text;
                    VeldaZo.Models.Main.EditVaultPassword.isSaved = true;
                    await this.Navigation.PopAsync();
                }

            }
            catch (Exception err)
            {
                await DisplayAlert("Save Password", err.Message, "Ok");
            }
        }

        /// <summary>
        /// Always builds 10 characters: 3 lowercase, 3 uppercase, 2 digits and 2 specials, then
        /// shuffles them so the classes are not grouped. Any exception is swallowed and leaves the
        /// field as it was.
        /// </summary>
        void CreatePassword()
        {
            try
            {
                string digits = "123456789";
                // The letter set has 22 characters and lacks i, j, o and y. Digits lack 0.
                string letters = "abcdefghklmnpqrstuvwxz";
                string specials = "!@#$%";

                List<string> characters = new List<string>();

                Random random = new CryptoRandom();
                for (int i = 1; i <= 3; i++) // 3 letras minusculas
                {
                    characters.Add(letters[random.Next(0, letters.Length)].ToString());
                }
                for (int i = 1; i <= 3; i++) // 3 letras maiusculas
                {
                    characters.Add(letters[random.Next(0, letters.Length)].ToString().ToUpper());
                }
                for (int i = 1; i <= 2; i++) // 2 numeros
                {
                    characters.Add(digits[random.Next(0, digits.Length)].ToString());
                }
                for (int i = 1; i <= 2; i++) // 2 especiais
                {
                    characters.Add(specials[random.Next(0, specials.Length)].ToString());
                }

                Shuffle(characters, random);

                // Replaces whatever is already in the field, so each tap gives a fresh password.
                this.txtPassword.Text = string.Join("", characters);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fisher–Yates shuffle in place. For 10 items, n runs from 9 down to 1, and each step
        /// swaps slot n with a random slot k in 0..n, so every ordering is equally likely given
        /// uniform draws.
        /// </summary>
        private void Shuffle<T>(List<T> list, Random rng)
        {
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        /// <summary>
        /// Overrides Sample and both Next overloads so that every draw used here comes from the
        /// cryptographic generator instead of the default seeded sequence.
        /// </summary>
        private sealed class CryptoRandom : Random
        {
            private readonly RandomNumberGenerator generator = RandomNumberGenerator.Create();

            protected override double Sample()
            {
                byte[] buffer = new byte[8];
                generator.GetBytes(buffer);
                // Keeps the top 53 bits of a random 64-bit value and divides by 2^53, which gives
                // a double in [0, 1). The largest result is (2^53−1)/2^53, which is still below 1.
                return (BitConverter.ToUInt64(buffer, 0) >> 11) / (double)(1UL << 53);
            }

            public override int Next(int maxValue)
            {
                // Truncation maps [0, 1) onto 0..maxValue−1. For example, 0.5 × 22 gives 11.
                return (int)(Sample() * maxValue);
            }

            public override int Next(int minValue, int maxValue)
            {
                // The long cast keeps maxValue − minValue from overflowing. With minValue 0 and
                // maxValue 22, a sample of 0.5 gives index 11, which is 'n' in the letter set.
                return minValue + (int)(Sample() * ((long)maxValue - minValue));
            }
        }

        async void AddGroup()
        {
            try
            {
                // The prompt returns null when the user cancels. An empty string from OK still
                // goes on to the duplicate check.
                string result = await DisplayPromptAsync("Create New Group", "Name", "OK", "Cancel", null, -1, null, "");

                if (result != null)
                {
                    // Duplicates are checked against the picker's items with exact string
                    // comparison, so "work" and "Work" both pass.
                    if (this.pickGroup.Items.Contains(result))
                    {
                        await DisplayAlert("Warning", "This group already exists!", "Ok");
                        return;
                    }

                    // A fresh VaultGroup replaces whatever the shared slot held before. The new
                    // name is added only to the picker, not to the groups list.
                    VeldaZo.Models.Main.EditVaultGroup = new VaultGroup();
                    VeldaZo.Models.Main.EditVaultGroup.Name = result;
                    VeldaZo.Models.Main.EditVaultGroup.isSaved = true;

                    this.pickGroup.Items.Add(result);
                    this.pickGroup.SelectedItem = result;
                }



            }
            catch (Exception err)
            {
                await DisplayAlert("New Group", err.Message, "Ok");
            }
        }

        /// <summary>
        /// Has no await outside the catch, so it finishes synchronously before the constructor
        /// continues.
        /// </summary>
        async void LoadGroups()
        {
            try
            {

                this.pickGroup.Items.Clear();
                foreach (string g in this.groups)
                {
                    this.pickGroup.Items.Add(g);
                }

                // Sets the default selection. The constructor overwrites it straight after this
                // method returns.
                this.pickGroup.SelectedItem = "Private";

            }
            catch (Exception e)
            {
                await DisplayAlert("Load Servers", e.Message, "Ok");
            }
        }

    }
}

/*
 * Builds a form for one ticket from a layout the server sends, submits the values the user enters
 * and, for interactive tickets, polls the server until the run finishes and shows its result as a
 * web page. LoadTicket decodes the layout and adds one control per item to slContent and one
 * TicketVariable per item to VariableList. The two are linked by AutomationIds made of "id" plus a
 * running number. The upload buttons store picked files in uploadFiles and write a "File to
 * upload: ..." label, which CmdSubmit_Clicked later recognises and uploads before posting the
 * joined values. When the result page disappears, LoadTicket runs again in reload mode and resets
 * the existing controls in place; ProcessData and GetDefaultText resolve loadfromtable and
 * loadfromquery references through the same UserTask API.
 */
using Solsato.Behaviours;
using Solsato.Models;
using Solsato.Validators.Implementations;
using VeldaZo.API;
using VeldaZo.Models;
using Plugin.FilePicker;
using Plugin.Media.Abstractions;
using Refit;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Android.Net;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TicketItemPage : ContentPage
    {
        /// <summary>
        /// Refit client for the server chosen at construction. Every myAPI call on this page is
        /// UserTask, and each reply is a base64 text wrapped in one leading and one trailing
        /// character, which are stripped before decoding.
        /// </summary>
        private ICloudServerAPI myAPI;
        /// <summary>
        /// Holds one record per non-empty ticket item, in server order, with Ids "id1", "id2" and
        /// so on. The same key is the AutomationId of the item's control, which is how submit and
        /// reload pair a control with its record. Records are added only on the first load; reloads
        /// look them up but never add any.
        /// </summary>
        private List<TicketVariable> VariableList;
        /// <summary>
        /// Files picked through the upload buttons, keyed by the item's id suffix (for example
        /// "id3"). Submit reads this list, and it is replaced with an empty list when the result
        /// page closes.
        /// </summary>
        private List<UploadItem> uploadFiles;
        private Ticket myTicket;
        /// <summary>
        /// Set anew on each submit. The same value names the server upload folder, prefixes each
        /// uploaded file name and identifies the run for status polling and abort, so it must stay
        /// unchanged across those calls. It is empty until the first submit.
        /// </summary>
        private string TicketID = "";
        public TicketItemPage(Ticket _ticket)
        {
            InitializeComponent();

            myTicket = _ticket;
            // The address is read once here. UploadFile reads Main.ActiveServer.ServerAddress
            // again on every call instead of using this client.
            myAPI = RestService.For<ICloudServerAPI>(Main.ActiveServer.ServerAddress);

            VariableList = new List<TicketVariable>();
            uploadFiles = new List<UploadItem>();
            // Title and description come straight from the ticket passed in. The description
            // label's text is reused later as the result page's title.
            this.Title = myTicket.Name;
            lblDescription.Text = myTicket.Description;
            // LoadTicket is started without being awaited, so the constructor returns before any
            // item controls exist. They appear as the server replies arrive, and errors inside
            // LoadTicket surface as its own alert.
            LoadTicket(myTicket.Name, false);
        }
        /// <summary>
        /// With reload false, builds all controls from the ticket layout and records each item in
        /// VariableList. With reload true, it builds no new controls: it finds the existing ones by
        /// AutomationId and resets them according to each item's reset mode. Both passes number
        /// items the same way, so a reload only hits the right controls if the server returns the
        /// items in the same order.
        /// </summary>
        private async Task LoadTicket(string ticket, bool reload)
        {
            try
            {
                // One shared item template for every ListView built below: a TextCell bound to the
                // item itself, which here is a plain display string, coloured from the app
                // resource ListViewTextColor.
                DataTemplate template = new DataTemplate(typeof(TextCell));
                template.SetValue(TextCell.TextColorProperty, Application.Current.Resources["ListViewTextColor"]);
                template.SetBinding(TextCell.TextProperty, ".");

                var request = new UserTask();
                request.Token = Main.MainUser.Token;
                request.DeviceID = Main.DeviceID;
                // GetTicketData takes the ticket name as its only parameter. Like every request on
                // this page, it also carries the user token and the device id.
                request.Param1 = new String[1] { ticket };
                request.Task = "GetTicketData";
                String sData = await myAPI.UserTask(request);
                // The first and last characters of the reply are dropped and the rest is decoded
                // as ASCII. A reply shorter than two characters makes Substring throw, and the
                // catch at the end turns that into an alert.
                sData = Encoding.ASCII.GetString(Convert.FromBase64String(sData.Substring(1, sData.Length - 2)));

                // Only this exact text is treated as lost access: the page is swapped for the
                // server list and nothing is built. Any other reply is parsed as a layout.
                if (sData == "ERROR:INVALID ACCESS")
                {
                    await DisplayAlert("Error", "Invalid Access!", "Ok");
                    Application.Current.MainPage = new ServersPage();
                    return;
                }
                // oid numbers every non-empty item from 1, whatever its type, and is the shared
                // key between controls and records. defaultsubmit stays true only if no item is
                // marked required.
                Int32 oid = 0;
                bool defaultsubmit = true;
                // Items are separated by ]:[ and their fields by ]#[. Empty pieces, such as the
                // one after a trailing separator, are skipped and do not advance oid. As read
                // below, the fields are: 0 type, 1 description, 2 name, 3 placeholder, 4 flags or
                // data source, 5 default or format.
                foreach (String item in sData.Split(new String[] { "]:[" }, StringSplitOptions.None))
                {
                    if (!item.Equals(""))
                    {
                        // The type field may carry ]@[ sub-fields: type, required flag, required
                        // message. For example, "Textbox]@[1]@[Please fill in" gives type Textbox,
                        // required, message "Please fill in". When ]@[ is present there must be at
                        // least three sub-fields, or the lookup of the message throws.
                        string varType = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[0];
                        bool bRequired = false;
                        string varRequireError = "";
                        if (varType.Contains("]@["))
                        {
                            if (varType.Split(new String[] { "]@[" }, StringSplitOptions.None)[1].Equals("1"))
                            {
                                bRequired = true;
                            }
                            varRequireError = varType.Split(new String[] { "]@[" }, StringSplitOptions.None)[2];
                            varType = varType.Split(new String[] { "]@[" }, StringSplitOptions.None)[0];  // [3] is target table
                        }
                        if (bRequired)
                        {
                            defaultsubmit = false;
                        }
                        // Any ]@[ suffix on the name is cut off, so "Town]@[x" becomes "Town".
                        string varName = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[2];
                        if (varName.Contains("]@["))
                        {
                            varName = varName.Split(new String[] { "]@[" }, StringSplitOptions.None)[0];
                        }
                        // The description is also cut at ]@[ for display. Its second sub-field is
                        // read only on reload, as the reset mode: "1" clears, "2" or "3" restores
                        // the default, and anything else leaves the control as it is.
                        string varDescription = "";
                        if (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[1].Contains("]@["))
                        {
                            varDescription = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[1].Split(new String[] { "]@[" }, StringSplitOptions.None)[0];
                        }
                        else
                        {
                            varDescription = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[1];
                        }

                        // A full set of candidate controls is created for every item, though each
                        // type uses only a few of them. The three buttons get their click handlers
                        // here whether or not they end up on the page.
                        StackLayout newControl = new StackLayout();
                        Label newLabel = new Label();
                        Label uploadLabel = new Label();
                        Entry newEntry = new Entry();
                        Picker newPicker = new Picker();
                        ListView newListView = new ListView();
                        newListView.ItemTemplate = template;
                        Editor newEditor = new Editor();
                        CheckBox newCheckbox = new CheckBox();
                        DatePicker newDateTimePicker = new DatePicker();
                        ActivityIndicator newActivityIndicator = new ActivityIndicator();
                        Button newUpload = new Button();
                        Button newTake = new Button();
                        Button newPick = new Button();
                        WebView newWebView = new WebView();
                        BoxView newLine = new BoxView();

                        newUpload.Clicked += NewUpload_Clicked;
                        newTake.Clicked += NewTakePhoto_Clicked;
                        newPick.Clicked += NewPickPhoto_Clicked;

                        newLabel.Text = varDescription;
                        newLabel.FontAttributes = FontAttributes.Bold;

                        oid++;

                        // On first load, items named "info" or "Line" keep this empty record,
                        // which has no Id but is still added to VariableList below. Every other
                        // item gets a record keyed "id" plus oid. On reload the record is looked
                        // up by that key and is null when none matches. The name check is on
                        // varName, while the switch below tests varType.
                        TicketVariable tv = new TicketVariable();
                        if (!reload)
                        {
                            if ((varName != "info") && (varName != "Line"))
                            {

                                tv = new TicketVariable
                                {
                                    Id = "id" + oid.ToString(),
                                    varName = varName,
                                    varType = varType,
                                    bRequired = bRequired
                                };

                            }
                        }
                        else
                        {
                            tv = VariableList.Find(x => x.Id == ("id" + oid.ToString()));
                        }


                        switch (varType)
                        {
                            case "Info":
                                // An Info item shows its text only when field 4 is not "1". Field
                                // 5 goes through GetDefaultText, so it may be literal text or a
                                // loadfromtable or loadfromquery reference. Info and Line items
                                // are left alone on reload.
                                if ((!reload) && (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4] != "1"))
                                {
                                    // If item is already disabled, don't show it! Not even in interactive tickets!
                                    newLabel.Text = await GetDefaultText(item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5]);
                                    slContent.Children.Add(newLabel);
                                }
                                break;
                            case "Line":
                                if ((!reload) && (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4] != "1"))
                                {
                                    // If item is already disabled, don't show it! Not even in interactive tickets!
                                    newLine = new BoxView();
                                    newLine.HorizontalOptions = LayoutOptions.FillAndExpand;
                                    newLine.HeightRequest = 1;
                                    newLine.Color = Color.DarkGray;
                                    slContent.Children.Add(newLine);
                                }
                                break;
                            case "Textbox":
                                // Reload searches only Entry controls, so a Textbox shown as a
                                // DatePicker is not reset. The reset mode is the second ]@[
                                // sub-field of the description, which must exist for this lookup.
                                if (reload)
                                {
                                    foreach (View uic in slContent.Children)
                                    {
                                        if (uic.GetType() == typeof(Entry))
                                        {
                                            Entry thisControl = (Entry)uic;
                                            if (thisControl.AutomationId == ("id" + oid.ToString()))
                                            {
                                                switch (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[1].Split(new String[] { "]@[" }, StringSplitOptions.None)[1])
                                                {
                                                    case "1":
                                                        thisControl.Text = "";

                                                        break;
                                                    case "2":
                                                    case "3":
                                                        // For modes 2 and 3 the default is the part of field
                                                        // 5 after ]-[, the same source the first load uses
                                                        // for the entry's text; with no ]-[ the text is
                                                        // kept.
                                                        if (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5].Contains("]-["))
                                                        {
                                                            string autoLoad = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5].Split(new String[] { "]-[" }, StringSplitOptions.None)[1];
                                                            if (!autoLoad.Equals(""))
                                                            {
                                                                thisControl.Text = await GetDefaultText(autoLoad);
                                                            }
                                                        }
                                                        break;
                                                    case "0":
                                                    default:
                                                        break;
                                                }
                                                // Stops scanning once the matching Entry has been
                                                // handled, since each item's AutomationId is unique.
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    slContent.Children.Add(newLabel);

                                    string dateFlag = "0";
                                    string passwordFlag = "0";
                                    // Field 4 is either one character (date flag only) or at least
                                    // two (date flag, then password flag). For example, "0" gives
                                    // a plain entry, "01" a password entry and "10" a date picker.
                                    // An empty field 4 takes the else branch, where Substring
                                    // throws.
                                    if (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4].Length.Equals(1))
                                    {
                                        // Be compatible with the old 1 digit type
                                        dateFlag = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4];
                                    }
                                    else
                                    {
                                        dateFlag = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4].Substring(0, 1);
                                        passwordFlag = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4].Substring(1, 1);
                                    }
                                    // Field 3 is the placeholder text, used the same way for
                                    // Textarea editors.
                                    newEntry.Placeholder = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[3];

                                    if (passwordFlag.Equals("1"))
                                    {
                                        newEntry.IsPassword = true;
                                    }

                                    // Date flag "1" builds a DatePicker instead of an Entry. Field
                                    // 5 is its format, taken from before ]-[ when present, so
                                    // "dd/MM/yyyy]-[..." uses "dd/MM/yyyy". Whichever branch runs
                                    // replaces the initial "d-MM-yyyy". The password flag and the
                                    // required check are not applied to the date picker.
                                    if (dateFlag.Equals("1"))
                                    {
                                        // Date
                                        newDateTimePicker.AutomationId = "id" + oid.ToString();

                                        string dateFormat = "d-MM-yyyy";
                                        if (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5].Contains("]-["))
                                        {
                                            dateFormat = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5].Split(new String[] { "]-[" }, StringSplitOptions.None)[0];
                                        }
                                        else
                                        {
                                            dateFormat = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5];
                                        }
                                        newDateTimePicker.Format = dateFormat;

                                        // The format is stored on the record as metadata with Id
                                        // "format". Submit looks it up there to turn the picked
                                        // date into text, so the date is sent in the format it was
                                        // shown in.
                                        MetaDataItem metaDataItem = new MetaDataItem { Id = "format", Data = dateFormat };
                                        tv.metaData.Add(metaDataItem);

                                        slContent.Children.Add(newDateTimePicker);
                                    }
                                    else
                                    {
                                        newEntry.AutomationId = "id" + oid.ToString();
                                        // A required entry joins the page's validation group form
                                        // on its Text property, with the message taken from the
                                        // type field.
                                        if (bRequired)
                                        {
                                            var val = new ValidationBehavior
                                            {
                                                Group = form,
                                                PropertyName = nameof(newEntry.Text)
                                            };
                                            val.Validators.Add(new RequiredValidator { Message = varRequireError });
                                            newEntry.Behaviors.Add(val);
                                        }
                                        // A default is loaded only from the part of field 5 after
                                        // ]-[. A field 5 without ]-[ gives no default text.
                                        if (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5].Contains("]-["))
                                        {
                                            string defaultQuery = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5].Split(new String[] { "]-[" }, StringSplitOptions.None)[1];
                                            if (!defaultQuery.Equals(""))
                                            {
                                                newEntry.Text = await GetDefaultText(defaultQuery);
                                            }
                                        }
                                        slContent.Children.Add(newEntry);
                                    }
                                }
                                break;
                            case "Listbox":
                                // On reload, mode 1 clears the list's selection. Modes 2 and 3
                                // fetch the rows again and select the first row flagged as the
                                // default.
                                if (reload)
                                {
                                    foreach (View uic in slContent.Children)
                                    {
                                        if (uic.GetType() == typeof(ListView))
                                        {
                                            ListView thisControl = (ListView)uic;
                                            if (thisControl.AutomationId == ("id" + oid.ToString()))
                                            {
                                                switch (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[1].Split(new String[] { "]@[" }, StringSplitOptions.None)[1])
                                                {
                                                    case "1":
                                                        thisControl.SelectedItem = null;
                                                        break;
                                                    case "2":
                                                    case "3":
                                                        // Reselect the default item from the database
                                                        var resultListbox = await ProcessData(item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4]);

                                                        // Rows are separated by {CRLF} and shaped
                                                        // {display}{value}{default}. For "{Red}{R01}{1}" the
                                                        // pattern gives $1 "Red", $2 "R01" and $3 "1".
                                                        // Regex.Replace returns a row that does not fit the
                                                        // pattern unchanged, so such a row is compared to
                                                        // "1" as a whole.
                                                        foreach (string auto in resultListbox.Split(new String[] { "{CRLF}" }, StringSplitOptions.None))
                                                        {
                                                            if ((auto != "") && Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$3").Equals("1"))
                                                            {
                                                                thisControl.SelectedItem = Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$1");
                                                                break;
                                                            }
                                                        }
                                                        break;

                                                    case "0":
                                                    default:
                                                        break;
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    slContent.Children.Add(newLabel);
                                    // The list is fixed at 250 units high, and its rows are the
                                    // display texts only. The value behind each text is kept in
                                    // the record's metadata.
                                    newListView.AutomationId = "id" + oid.ToString();
                                    newListView.VerticalOptions = LayoutOptions.Start;
                                    newListView.HasUnevenRows = true;
                                    newListView.HeightRequest = 250;
                                    List<string> list = new List<string>();

                                    var resultListbox = await ProcessData(item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4]);

                                    string autoLoad = "";
                                    // Each row adds its display text to the list and a metadata
                                    // entry mapping that text to its value. When several rows are
                                    // flagged "1", the last one is selected here, while a reload
                                    // selects the first. With duplicate display texts, submit
                                    // finds only the first matching metadata entry.
                                    foreach (string auto in resultListbox.Split(new String[] { "{CRLF}" }, StringSplitOptions.None))
                                    {
                                        if (auto != "")
                                        {
                                            string newItem = Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$1");
                                            list.Add(newItem);

                                            if (Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$3").Equals("1"))
                                            {
                                                autoLoad = Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$1");
                                            }
                                            MetaDataItem metaDataItem = new MetaDataItem { Id = newItem, Data = Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$2") };
                                            tv.metaData.Add(metaDataItem);
                                        }
                                    }


                                    newListView.ItemsSource = list;

                                    if (autoLoad != "")
                                    {
                                        newListView.SelectedItem = autoLoad;
                                    }

                                    slContent.Children.Add(newListView);

                                }
                                break;
                            case "Dropdownlist":
                                // On reload, mode 1 clears the Picker with index -1. Modes 2 and 3
                                // fetch the rows again and select the last row flagged "1",
                                // keeping the current choice if no row is flagged.
                                if (reload)
                                {
                                    foreach (View uic in slContent.Children)
                                    {
                                        if (uic.GetType() == typeof(Picker))
                                        {
                                            Picker thisControl = (Picker)uic;
                                            if (thisControl.AutomationId == ("id" + oid.ToString()))
                                            {
                                                switch (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[1].Split(new String[] { "]@[" }, StringSplitOptions.None)[1])
                                                {
                                                    case "1":
                                                        thisControl.SelectedIndex = -1;
                                                        break;
                                                    case "2":
                                                    case "3":
                                                        // Reselect the default item from the database
                                                        string autoLoad = "";
                                                        var resultPicker = await ProcessData(item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4]);

                                                        foreach (string auto in resultPicker.Split(new String[] { "{CRLF}" }, StringSplitOptions.None))
                                                        {
                                                            if (auto != "")
                                                            {
                                                                if (Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$3").Equals("1"))
                                                                {
                                                                    autoLoad = Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$1");
                                                                }
                                                            }
                                                        }
                                                        if (autoLoad != "")
                                                        {
                                                            thisControl.SelectedItem = autoLoad;
                                                        }
                                                        break;

                                                    case "0":
                                                    default:
                                                        break;
                                                }
                                                break;
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    slContent.Children.Add(newLabel);
                                    newPicker.AutomationId = "id" + oid.ToString();
                                    string autoLoad = "";
                                    // Filled like the Listbox: display texts go into Picker.Items,
                                    // each text's value into metadata, and the last row flagged
                                    // "1" becomes the initial choice.
                                    var resultDropdown = await ProcessData(item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4]);
                                    foreach (string auto in resultDropdown.Split(new String[] { "{CRLF}" }, StringSplitOptions.None))
                                    {
                                        if (!auto.Equals(""))
                                        {
                                            string name = Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$1");
                                            newPicker.Items.Add(name);

                                            if (Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$3").Equals("1"))
                                            {
                                                autoLoad = Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$1");
                                            }
                                            MetaDataItem metaDataItem = new MetaDataItem { Id = name, Data = Regex.Replace(auto, "^{(.+)}{(.+)}{(.+)}", "$2") };
                                            tv.metaData.Add(metaDataItem);
                                        }
                                    }
                                    if (!autoLoad.Equals(""))
                                    {
                                        newPicker.SelectedItem = autoLoad;
                                    }

                                    slContent.Children.Add(newPicker);
                                }
                                break;
                            // Checkboxlist and webview items get no control, yet on first load
                            // their keyed record is still stored in VariableList. With no control
                            // to read it from, submit never sends them.
                            case "Checkboxlist":
                                break;
                            case "Checkbox":
                                // Each checkbox sits inside its own horizontal StackLayout, so
                                // reload looks one level down. Modes 1, 2 and 3 all just uncheck,
                                // and checkboxFound ends the outer scan once the box has been
                                // handled.
                                if (reload)
                                {
                                    bool checkboxFound = false;
                                    foreach (View uic in slContent.Children)
                                    {
                                        if (uic.GetType() == typeof(StackLayout))
                                        {
                                            StackLayout myStack = (StackLayout)uic;
                                            foreach (View sluic in myStack.Children)
                                            {
                                                if (sluic.GetType() == typeof(CheckBox))
                                                {
                                                    CheckBox thisControl = (CheckBox)sluic;
                                                    if (thisControl.AutomationId == ("id" + oid.ToString()))
                                                    {
                                                        switch (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[1].Split(new String[] { "]@[" }, StringSplitOptions.None)[1])
                                                        {
                                                            case "1":
                                                            case "2":
                                                            case "3":
                                                                thisControl.IsChecked = false;

                                                                break;
                                                            case "0":
                                                            default:
                                                                break;
                                                        }
                                                        checkboxFound = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        if (checkboxFound)
                                        {
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // The box and its description share one horizontal row, with
                                    // the label centred beside the box. Checkboxes get no required
                                    // validator.
                                    newLabel.VerticalTextAlignment = TextAlignment.Center;
                                    newLabel.VerticalOptions = LayoutOptions.FillAndExpand;
                                    newControl.Orientation = StackOrientation.Horizontal;
                                    newControl.VerticalOptions = LayoutOptions.Center;

                                    newCheckbox.AutomationId = "id" + oid.ToString();
                                    newCheckbox.VerticalOptions = LayoutOptions.FillAndExpand;

                                    newControl.Children.Add(newCheckbox);
                                    newControl.Children.Add(newLabel);
                                    slContent.Children.Add(newControl);
                                }
                                break;
                            case "Textarea":
                                // Same reset rules as for Textbox, applied to Editor controls.
                                if (reload)
                                {
                                    foreach (View uic in slContent.Children)
                                    {
                                        if (uic.GetType() == typeof(Editor))
                                        {
                                            Editor thisControl = (Editor)uic;
                                            if (thisControl.AutomationId == ("id" + oid.ToString()))
                                            {
                                                switch (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[1].Split(new String[] { "]@[" }, StringSplitOptions.None)[1])
                                                {
                                                    case "1":
                                                        thisControl.Text = "";

                                                        break;
                                                    case "2":
                                                    case "3":
                                                        if (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5].Contains("]-["))
                                                        {
                                                            string autoLoad = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5].Split(new String[] { "]-[" }, StringSplitOptions.None)[1];
                                                            if (!autoLoad.Equals(""))
                                                            {
                                                                thisControl.Text = await GetDefaultText(autoLoad);
                                                            }
                                                        }
                                                        break;
                                                    case "0":
                                                    default:
                                                        break;
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    slContent.Children.Add(newLabel);
                                    newEditor.Placeholder = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[3];
                                    // A multi-line editor 100 units high. Its required check and
                                    // default text work the same way as for a Textbox entry.
                                    newEditor.HeightRequest = 100;
                                    newEditor.VerticalOptions = LayoutOptions.Fill;
                                    newEditor.AutomationId = "id" + oid.ToString();
                                    if (bRequired)
                                    {
                                        var val = new ValidationBehavior
                                        {
                                            Group = form,
                                            PropertyName = nameof(newEditor.Text)
                                        };
                                        val.Validators.Add(new RequiredValidator { Message = varRequireError });
                                        newEditor.Behaviors.Add(val);
                                    }
                                    if (item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5].Contains("]-["))
                                    {
                                        string defaultQuery = item.Split(new String[] { "]#[" }, StringSplitOptions.None)[5].Split(new String[] { "]-[" }, StringSplitOptions.None)[1];
                                        if (defaultQuery != "")
                                        {
                                            newEditor.Text = await GetDefaultText(defaultQuery);
                                        }
                                    }
                                    slContent.Children.Add(newEditor);
                                }
                                break;
                            case "webview":
                                break;
                            case "FileUpload":
                                // On reload, the upload label is emptied and the item's Select
                                // File, Take Picture and Pick Picture buttons are re-enabled, so a
                                // new file can be chosen. This happens whatever the item's reset
                                // mode is.
                                if (reload)
                                {
                                    foreach (View uic in slContent.Children)
                                    {
                                        if (uic.GetType() == typeof(Label))
                                        {
                                            Label thisItem = (Label)uic;
                                            if (thisItem.AutomationId == ("uploadid" + oid.ToString()))
                                            {
                                                // Once the text is empty, submit no longer sees a
                                                // "File to upload" label for this item.
                                                thisItem.Text = "";
                                                foreach (View tuic in slContent.Children)
                                                {
                                                    if (tuic.GetType() == typeof(StackLayout))
                                                    {
                                                        StackLayout myStack = (StackLayout)tuic;
                                                        if (myStack.AutomationId == ("sluploadid" + oid.ToString()))
                                                        {
                                                            foreach (View tsuic in myStack.Children)
                                                            {
                                                                if (tsuic.GetType() == typeof(Button))
                                                                {
                                                                    Button thisControl = (Button)tsuic;
                                                                    if (!thisControl.IsEnabled)
                                                                    {
                                                                        if ((thisControl.AutomationId == ("fileid" + oid.ToString())) ||
                                                                        (thisControl.AutomationId == ("takeid" + oid.ToString())) ||
                                                                        (thisControl.AutomationId == ("pickid" + oid.ToString())))
                                                                        {
                                                                            // Only this item's three upload buttons are
                                                                            // re-enabled; a successful pick disabled the whole
                                                                            // row.
                                                                            thisControl.IsEnabled = true;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                        }
                                                    }
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Field 4 is resolved through ProcessData, and the characters
                                    // at positions 2, 3 and 4 choose the buttons: "1" at position
                                    // 2 shows Select File, at 3 Take Picture and at 4 Pick
                                    // Picture. For example, "xx101" shows Select File and Pick
                                    // Picture. The result must be at least five characters long,
                                    // or Substring throws.
                                    var resultFileBrowse = await ProcessData(item.Split(new String[] { "]#[" }, StringSplitOptions.None)[4]);
                                    slContent.Children.Add(newLabel);
                                    // The label starts empty and later shows the chosen file name.
                                    // When the item is required, the validator watches this Text,
                                    // which stays empty until a file is picked.
                                    uploadLabel.Text = "";
                                    uploadLabel.AutomationId = "uploadid" + oid.ToString();
                                    if (bRequired)
                                    {
                                        var val = new ValidationBehavior
                                        {
                                            Group = form,
                                            PropertyName = nameof(uploadLabel.Text)
                                        };
                                        val.Validators.Add(new RequiredValidator { Message = varRequireError });
                                        uploadLabel.Behaviors.Add(val);
                                    }
                                    slContent.Children.Add(uploadLabel);
                                    // The indicator is added spinning but hidden, and
                                    // NewTakePhoto_Clicked shows it while the camera is in use.
                                    // All of this item's AutomationIds share the suffix "id" plus
                                    // oid: for item 3 they are "uploadid3", "aiid3",
                                    // "sluploadid3", "fileid3", "takeid3" and "pickid3". The click
                                    // handlers rebuild these names from the button's own id.
                                    newActivityIndicator.AutomationId = "aiid" + oid.ToString();
                                    newActivityIndicator.Color = Color.DarkGray;
                                    newActivityIndicator.HeightRequest = 24;
                                    newActivityIndicator.IsRunning = true;
                                    newActivityIndicator.IsVisible = false;
                                    slContent.Children.Add(newActivityIndicator);
                                    newControl.AutomationId = "sluploadid" + oid.ToString();
                                    newControl.Orientation = StackOrientation.Horizontal;
                                    newControl.VerticalOptions = LayoutOptions.Center;
                                    newControl.HorizontalOptions = LayoutOptions.FillAndExpand;


                                    newUpload.AutomationId = "fileid" + oid.ToString();
                                    newUpload.Text = "Select File";
                                    newUpload.HorizontalOptions = LayoutOptions.FillAndExpand;
                                    if (resultFileBrowse.Substring(2, 1) == "1")
                                    {
                                        newControl.Children.Add(newUpload);
                                    }

                                    newTake.AutomationId = "takeid" + oid.ToString();
                                    newTake.Text = "Take Picture";
                                    newTake.HorizontalOptions = LayoutOptions.FillAndExpand;
                                    if (resultFileBrowse.Substring(3, 1) == "1")
                                    {
                                        newControl.Children.Add(newTake);
                                    }

                                    newPick.AutomationId = "pickid" + oid.ToString();
                                    newPick.Text = "Pick Picture";
                                    newPick.HorizontalOptions = LayoutOptions.FillAndExpand;
                                    if (resultFileBrowse.Substring(4, 1) == "1")
                                    {
                                        newControl.Children.Add(newPick);
                                    }
                                    slContent.Children.Add(newControl);
                                }
                                break;
                            default:
                                break;
                        }
                        // Records are added only on the first load, one per non-empty item,
                        // including empty ones for the "info" and "Line" names.
                        if ((reload == false) && (tv != null))
                        {
                            VariableList.Add(tv);
                        }
                    }
                }
                // Called once, after all controls and validation behaviours exist. The submit
                // button is made visible here only when no item is required; otherwise its
                // visibility is left as it is.
                form.Update();
                if (defaultsubmit)
                {
                    cmdSubmit.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Load Ticket", ex.Message, "Ok");
            }
        }

        /// <summary>
        /// Handles Pick Picture. With "pick(.+)", the button id "pickid3" becomes "id3", which
        /// names the label "uploadid3" and the button row "sluploadid3". The gallery opens only
        /// after the matching label is found. A picked photo is stored in uploadFiles under "id3",
        /// its file name goes into the label, and the row is locked. Cancelling leaves everything
        /// unchanged.
        /// </summary>
        private async void NewPickPhoto_Clicked(object sender, EventArgs e)
        {
            try
            {
                var btn = (Button)sender;
                string id = Regex.Replace(btn.AutomationId, "pick(.+)", "$1");

                // The media plugin is initialised on every click, before its capability flags are
                // read.
                await Plugin.Media.CrossMedia.Current.Initialize();

                if (!Plugin.Media.CrossMedia.Current.IsPickPhotoSupported)
                {
                    await DisplayAlert("No Gallery", "Picking an image is not supported!", "Ok");
                    return;
                }


                foreach (View uic in this.slContent.Children)
                {
                    if (uic.GetType() == typeof(Label))
                    {
                        Label myItem = (Label)uic;
                        if (myItem.AutomationId != null)
                        {
                            if (myItem.AutomationId == ("upload" + id))
                            {
                                UploadItem ui = new UploadItem();
                                ui.Photo = await Plugin.Media.CrossMedia.Current.PickPhotoAsync();

                                if (ui.Photo != null)
                                {
                                    ui.Id = id;
                                    uploadFiles.Add(ui);

                                    // CmdSubmit_Clicked looks for this "File to upload: " prefix
                                    // and strips it again to rebuild the file name, so both places
                                    // must use the same text.
                                    myItem.Text = "File to upload: " + System.IO.Path.GetFileName(ui.Photo.Path);

                                    foreach (View suic in slContent.Children)
                                    {
                                        if (suic.GetType() == typeof(StackLayout))
                                        {
                                            StackLayout myStack = (StackLayout)suic;
                                            if (myStack.AutomationId == "slupload" + id)
                                            {
                                                foreach (View thisuic in myStack.Children)
                                                {
                                                    // Disabling every child of the row stops further
                                                    // picks for this item until a reload enables them
                                                    // again.
                                                    thisuic.IsEnabled = false;
                                                }
                                                break;
                                            }
                                        }
                                    }

                                    form.Update();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Pick Photo", ex.Message, "Ok");
            }
        }
        /// <summary>
        /// Same flow as NewPickPhoto_Clicked, but with the camera, and it needs both a camera and
        /// photo support. myAI starts as a detached indicator, so the finally block always has
        /// something to hide. The photo is not saved to the album.
        /// </summary>
        private async void NewTakePhoto_Clicked(object sender, EventArgs e)
        {
            ActivityIndicator myAI = new ActivityIndicator();
            try
            {
                var btn = (Button)sender;
                string id = Regex.Replace(btn.AutomationId, "take(.+)", "$1");

                await Plugin.Media.CrossMedia.Current.Initialize();

                if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert("No Camera", "No camera available!", "Ok");
                    return;
                }

                // Each ActivityIndicator met is assigned to myAI before the id test. If none
                // matches "ai" plus id, myAI ends as the last one examined, and that one is hidden
                // in finally.
                foreach (View uic in this.slContent.Children)
                {
                    if (uic.GetType() == typeof(ActivityIndicator))
                    {
                        myAI = (ActivityIndicator)uic;
                        if (myAI.AutomationId == ("ai" + id))
                        {
                            myAI.IsVisible = true;
                            break;
                        }
                    }
                }

                foreach (View uic in this.slContent.Children)
                {
                    if (uic.GetType() == typeof(Label))
                    {
                        Label myItem = (Label)uic;
                        if (myItem.AutomationId != null)
                        {
                            if (myItem.AutomationId == ("upload" + id))
                            {
                                UploadItem ui = new UploadItem();

                                ui.Photo = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                                {
                                    SaveToAlbum = false
                                });

                                if (ui.Photo != null)
                                {
                                    ui.Id = id;
                                    uploadFiles.Add(ui);
                                    myItem.Text = "File to upload: " + System.IO.Path.GetFileName(ui.Photo.Path);

                                    foreach (View suic in slContent.Children)
                                    {
                                        if (suic.GetType() == typeof(StackLayout))
                                        {
                                            StackLayout myStack = (StackLayout)suic;
                                            if (myStack.AutomationId == "slupload" + id)
                                            {
                                                foreach (View thisuic in myStack.Children)
                                                {
                                                    thisuic.IsEnabled = false;
                                                }
                                                break;
                                            }
                                        }
                                    }

                                    form.Update();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Take Photo", ex.Message, "Ok");
            }
            finally
            {
                myAI.IsVisible = false;
            }
        }

        /// <summary>
        /// Handles Select File with the file picker plugin. "fileid3" gives "id3", and a picked
        /// file is recorded, labelled and locked in as in the photo handlers, using the picker's
        /// FileName for the label. If the picker returns null, nothing changes. The inner catch
        /// covers the picker and UI work; the outer one covers reading the sender.
        /// </summary>
        private async void NewUpload_Clicked(object sender, EventArgs e)
        {
            try
            {
                var btn = (Button)sender;
                string id = Regex.Replace(btn.AutomationId, "file(.+)", "$1");
                try
                {
                    var file = await CrossFilePicker.Current.PickFile();

                    if (file != null)
                    {
                        foreach (View uic in this.slContent.Children)
                        {
                            if (uic.GetType() == typeof(Label))
                            {
                                Label myItem = (Label)uic;
                                if (myItem.AutomationId != null)
                                {
                                    if (myItem.AutomationId == ("upload" + id))
                                    {
                                        UploadItem ui = new UploadItem
                                        {
                                            File = file,
                                            Id = id
                                        };
                                        uploadFiles.Add(ui);
                                        myItem.Text = "File to upload: " + file.FileName;

                                        foreach (View suic in slContent.Children)
                                        {
                                            if (suic.GetType() == typeof(StackLayout))
                                            {
                                                StackLayout myStack = (StackLayout)suic;
                                                if (myStack.AutomationId == "slupload" + id)
                                                {
                                                    foreach (View thisuic in myStack.Children)
                                                    {
                                                        thisuic.IsEnabled = false;
                                                    }
                                                    break;
                                                }
                                            }
                                        }

                                        form.Update();
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Upload File", ex.Message, "Ok");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Upload File", ex.Message, "Ok");
            }
        }
        /// <summary>
        /// Turns a list source into rows. Text matching loadfromtable:X:Y (any case) is sent as
        /// TicketLoadFromTable with X and Y, and text matching loadfromquery:Q as
        /// TicketLoadFromQuery with Q. Anything else is returned as it is, so a literal
        /// {CRLF}-separated row list also works. The two checks run one after the other, so a table
        /// reply that reads loadfromquery:... is resolved once more. An ERROR reply or an exception
        /// yields an empty string.
        /// </summary>
        private async Task<string> ProcessData(string data)
        {
            try
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(data, "(?i:loadfromtable:).+:.+"))
                {
                    // This is a table query, let the server resolve it
                    var request = new UserTask();
                    request.Token = Main.MainUser.Token;
                    request.DeviceID = Main.DeviceID;
                    // {CRLF} markers are removed before the parts are cut out. The first group is
                    // greedy, so "loadfromtable:a:b:c" sends "a:b" and "c". IsMatch is not
                    // anchored and Replace keeps any text before the match, so
                    // "xloadfromtable:T:C" sends "xT" and "xC".
                    request.Param1 = new String[2] { Regex.Replace(data.Replace("{CRLF}", ""), "(?i:loadfromtable:)(.+):(.+)", "$1"), Regex.Replace(data.Replace("{CRLF}", ""), "(?i:loadfromtable:)(.+):(.+)", "$2") };
                    request.Task = "TicketLoadFromTable";
                    String reply = await myAPI.UserTask(request);
                    data = Encoding.ASCII.GetString(Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                    if (data.StartsWith("ERROR"))
                    {
                        data = "";
                    }
                }

                if (System.Text.RegularExpressions.Regex.IsMatch(data, "(?i:loadfromquery:).+"))
                {
                    var request = new UserTask();
                    request.Token = Main.MainUser.Token;
                    request.DeviceID = Main.DeviceID;
                    request.Param1 = new String[1] { Regex.Replace(data.Replace("{CRLF}", ""), "(?i:loadfromquery:)(.+)", "$1") };
                    request.Task = "TicketLoadFromQuery";
                    String reply = await myAPI.UserTask(request);
                    data = Encoding.ASCII.GetString(Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                    if (data.StartsWith("ERROR"))
                    {
                        data = "";
                    }
                }

                return data;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Process Data", ex.Message, "Ok");
            }
            return "";
        }

        /// <summary>
        /// Resolves a single default value with the same two server requests as ProcessData, with
        /// some differences. Only one of the requests runs, and {CRLF} is not removed from the
        /// input before matching. ERROR replies are shown to the user before being emptied. Every
        /// {CRLF} in the final text is removed, so a multi-row reply comes back as one joined
        /// string. Plain input is returned without its {CRLF} markers, and an exception shows an
        /// alert and returns empty.
        /// </summary>
        private async Task<string> GetDefaultText(String data)
        {
            try
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(data, "(?i:loadfromtable:).+:.+"))
                {
                    // This is a table query, let the server resolve it
                    var request = new UserTask();
                    request.Token = Main.MainUser.Token;
                    request.DeviceID = Main.DeviceID;
                    request.Param1 = new String[2] { Regex.Replace(data, "(?i:loadfromtable:)(.+):(.+)", "$1"), Regex.Replace(data, "(?i:loadfromtable:)(.+):(.+)", "$2") };
                    request.Task = "TicketLoadFromTable";
                    String reply = await myAPI.UserTask(request);
                    data = Encoding.ASCII.GetString(Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                    if (data.StartsWith("ERROR"))
                    {
                        await DisplayAlert("ERROR", data, "Ok");
                        data = "";
                    }
                }
                else if (System.Text.RegularExpressions.Regex.IsMatch(data, "(?i:loadfromquery:).+"))
                {
                    var request = new UserTask();
                    request.Token = Main.MainUser.Token;
                    request.DeviceID = Main.DeviceID;
                    request.Param1 = new String[1] { Regex.Replace(data, "(?i:loadfromquery:)(.+)", "$1") };
                    request.Task = "TicketLoadFromQuery";
                    String reply = await myAPI.UserTask(request);
                    data = Encoding.ASCII.GetString(Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                    if (data.StartsWith("ERROR"))
                    {
                        await DisplayAlert("ERROR", data, "Ok");
                        data = "";
                    }
                }


                return data.Replace("{CRLF}", "");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Get Default Text", ex.Message, "Ok");
            }
            return "";
        }
        /// <summary>
        /// Reads the current value of every control, uploads the picked files, submits the ticket
        /// and, for interactive tickets (Interactive "1"), polls until the server reports the run
        /// finished. Interactive tickets hide the form behind the overlay and swap Submit for Abort
        /// during the run. The finally block puts the form and buttons back on every path,
        /// including early returns.
        /// </summary>
        private async void CmdSubmit_Clicked(object sender, EventArgs e)
        {
            if (myTicket.Interactive.Equals("1"))
            {
                slContent.IsVisible = false;
                overlay.IsVisible = true;
                cmdSubmit.IsVisible = false;
                cmdAbort.IsVisible = true;
            }
            lblStatus.Text = "";
            lblUploadStatus.Text = "";
            try
            {
                string submitData = "";
                // A new run id: the hash code of a fresh GUID's text, printed as lowercase hex,
                // for example "1f3a9c0d". Negative hashes print as their 32-bit two's complement,
                // so the id has at most eight digits.
                TicketID = Guid.NewGuid().ToString().GetHashCode().ToString("x");


                // Build submitData (string of data to post to process)
                foreach (View uic in slContent.Children)
                {
                    // Controls are read in on-screen order, so submitData lists variables in that
                    // order. Types are compared exactly, so each view matches at most one block
                    // below. A control whose AutomationId has no record is skipped.
                    TicketVariable tv = null;
                    if (uic.GetType() == typeof(Entry))//Single line input
                    {
                        Entry myItem = (Entry)uic;
                        tv = VariableList.Find(x => x.Id == myItem.AutomationId);
                        if (tv != null)
                        {
                            tv.varData = myItem.Text;
                        }
                    }
                    if (uic.GetType() == typeof(DatePicker))//Single line input is type DATE
                    {
                        DatePicker myItem = (DatePicker)uic;
                        tv = VariableList.Find(x => x.Id == myItem.AutomationId);
                        if (tv != null)
                        {
                            MetaDataItem metaDataItem = tv.metaData.Find(x => x.Id == "format");
                            // Uses the format that was added to this same record when the date
                            // picker was built.
                            tv.varData = myItem.Date.ToString(metaDataItem.Data);
                        }
                    }
                    if (uic.GetType() == typeof(Picker))//Selection list
                    {
                        Picker myItem = (Picker)uic;
                        tv = VariableList.Find(x => x.Id == myItem.AutomationId);
                        if (tv != null)
                        {
                            // No selection (index -1) sends an empty value.
                            MetaDataItem metaDataItem = myItem.SelectedIndex < 0 ? null : tv.metaData.Find(x => x.Id == myItem.Items[myItem.SelectedIndex]);
                            // The chosen item's display text is mapped back to its value through
                            // metadata. No selection, or a text missing from metadata, sends an
                            // empty value.
                            tv.varData = metaDataItem == null ? "" : metaDataItem.Data;
                        }
                    }
                    if (uic.GetType() == typeof(ListView))//Selection list (Listbox)
                    {
                        ListView myItem = (ListView)uic;
                        tv = VariableList.Find(x => x.Id == myItem.AutomationId);
                        if (tv != null)
                        {
                            // Same mapping as for the Picker, but through the selected display
                            // string.
                            MetaDataItem metaDataItem = myItem.SelectedItem == null ? null : tv.metaData.Find(x => x.Id == myItem.SelectedItem.ToString());
                            tv.varData = metaDataItem == null ? "" : metaDataItem.Data;
                        }
                    }
                    if (uic.GetType() == typeof(Editor))//Multi line input
                    {
                        Editor myItem = (Editor)uic;
                        tv = VariableList.Find(x => x.Id == myItem.AutomationId);
                        if (tv != null)
                        {
                            tv.varData = myItem.Text;
                        }
                    }
                    // Upload items are found by their label text, not by the button row.
                    // "uploadid3" minus "upload" gives "id3", the record key. The value sent is
                    // the server path UploadPath\TicketID\filename, with the file name taken from
                    // after "File to upload: ".
                    if (uic.GetType() == typeof(Label))
                    {
                        Label myItem = (Label)uic;

                        if (myItem.Text.StartsWith("File to upload"))
                        {
                            if (myTicket.Interactive.Equals("1"))
                            {
                                lblUploadStatus.IsVisible = true;
                            }
                            string id = Regex.Replace(myItem.AutomationId, "upload(.+)", "$1");
                            tv = VariableList.Find(x => x.Id == id);
                            if (tv != null)
                            {
                                //if fileupload
                                tv.varData = Main.UploadPath + "\\" + TicketID + "\\" + Regex.Replace(myItem.Text, "File to upload: (.*)", "$1");
                                // Takes the first UploadItem with this id. A pick locks the row,
                                // so each id gets at most one item until the list is reset.
                                UploadItem myUploadItem = uploadFiles.Find(x => x.Id == id);
                                // Each file is uploaded as soon as its label is reached, before
                                // the ticket itself is submitted. One failed upload ends the whole
                                // submit with no ticket sent; files already uploaded in this pass
                                // are not undone here.
                                if (!await UploadFile(myUploadItem.File, myUploadItem.Photo))
                                {
                                    return;
                                }
                            }
                        }
                    }

                    // A StackLayout is either a checkbox row or an upload button row. Only rows
                    // holding a CheckBox produce a value: "1" for checked, "0" for unchecked.
                    if (uic.GetType() == typeof(StackLayout)) // Checkbox
                    {
                        StackLayout myStack = (StackLayout)uic;
                        foreach (View suic in myStack.Children)
                        {
                            if (suic.GetType() == typeof(CheckBox))
                            {
                                CheckBox myItem = (CheckBox)suic;
                                tv = VariableList.Find(x => x.Id == myItem.AutomationId);
                                if (tv != null)
                                {
                                    if (myItem.IsChecked)
                                    {
                                        tv.varData = "1";
                                    }
                                    else
                                    {
                                        tv.varData = "0";
                                    }
                                }
                            }
                        }
                    }

                    if (tv != null)
                    {
                        // Each value is written as name]#[value]:[, using the same separators as
                        // the ticket layout. A text item Town = Bergen and a checked Urgent build
                        // "Town]#[Bergen]:[Urgent]#[1]:[". A null Entry or Editor text gives an
                        // empty value.
                        submitData += tv.varName + "]#[" + tv.varData + "]:[";
                    }

                    tv = null;
                }

                var request = new UserTask();
                request.Token = Main.MainUser.Token;
                request.DeviceID = Main.DeviceID;
                // The parameters are the ticket name, the joined values, a literal "1", the run id
                // and the web user name.
                request.Param1 = new String[5] { myTicket.Name, submitData, "1", TicketID, Main.MainUser.WEB_USER };
                request.Task = "SubmitTicket";
                String Status = await myAPI.UserTask(request);

                Status = Encoding.ASCII.GetString(Convert.FromBase64String(Status.Substring(1, Status.Length - 2)));

                // As in LoadTicket, this exact reply sends the user back to the server list. The
                // finally block still runs.
                if (Status == "ERROR:INVALID ACCESS")
                {
                    await DisplayAlert("Error", "Invalid Access!", "Ok");
                    Application.Current.MainPage = new ServersPage();
                    return;
                }

                // After a successful submit, non-interactive tickets stop here; only interactive
                // ones are followed.
                if (Status.StartsWith("ERROR") == false)
                {
                    if (myTicket.Interactive.Equals("1"))
                    {
                        //Check status of script execution
                        lblStatus.IsVisible = true;
                        var finished = false;
                        // Polls GetTicketStatus for this TicketID every 500 ms. An ERROR reply
                        // shows an alert and stops; "done:" builds the result page and stops; any
                        // other reply is shown as progress text in lblStatus. Apart from an
                        // exception, the loop ends only on one of those two replies.
                        while (!finished)
                        {
                            request = new UserTask();
                            request.Token = Main.MainUser.Token;
                            request.DeviceID = Main.DeviceID;
                            request.Param1 = new String[1] { TicketID };
                            request.Task = "GetTicketStatus";
                            Status = await myAPI.UserTask(request);
                            Status = Encoding.ASCII.GetString(Convert.FromBase64String(Status.Substring(1, Status.Length - 2)));

                            if (Status.StartsWith("ERROR"))
                            {
                                overlay.IsVisible = false;
                                await DisplayAlert("ERROR", Status, "Ok");
                                finished = true;
                            }
                            else if (Status.StartsWith("done:"))
                            {
                                // Drops the "done:" prefix. A result containing ]|[ reads
                                // message]|[links, with links separated by ]#[ and each shaped
                                // name::x::base, giving the link base+name:
                                // "report.pdf::a::/files/" links to "/files/report.pdf". The
                                // middle part is not used. Names and links are HTML-encoded, while
                                // the message, and any result without ]|[, go into the page as
                                // they stand.
                                string result = Regex.Replace(Status, "done.(.+)", "$1");
                                string html = result;
                                if (result.Contains("]|["))
                                {
                                    html = "<p>" + Regex.Replace(result.Split(new String[] { "]|[" }, StringSplitOptions.None)[0], "done.(.+)", "$1") + "</p>";
                                    html += "<p>There are files you can download:</p>";
                                    html += "<div style='border:1px solid #808080;'><table width='100%' cellpadding='1' cellspacing ='1' border='0'>";

                                    foreach (string link in result.Split(new String[] { "]|[" }, StringSplitOptions.None)[1].Split(new String[] { "]#[" }, StringSplitOptions.None))
                                    {
                                        if (link != "")
                                        {
                                            string linkName = link.Split(new String[] { "::" }, StringSplitOptions.None)[0];
                                            string linkUrl = link.Split(new String[] { "::" }, StringSplitOptions.None)[2] + linkName;
                                            html += "<tr><td style='text-align:left;background:#f0f0f0;'>" + System.Net.WebUtility.HtmlEncode(linkName) + "</td><td style='width:85px;text-align:center;background:#fafafa;''><a href='" + System.Net.WebUtility.HtmlEncode(linkUrl) + "'>download</a></td></tr>";
                                        }
                                    }
                                    html += "</table></div>";
                                }

                                // The HTML is shown in a WebView on a new page titled with the
                                // ticket description.
                                HtmlWebViewSource source = new HtmlWebViewSource
                                {
                                    Html = "<html><body bgcolor='WhiteSmoke'>" + html + "</body></html>"
                                };

                                var wb = new WebView
                                {
                                    VerticalOptions = LayoutOptions.FillAndExpand,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Source = source
                                };
                                // Link taps go to Wb_Navigating, which opens them outside the app.
                                wb.Navigating += Wb_Navigating;

                                finished = true;
                                ContentPage newPage = new ContentPage
                                {
                                    Content = wb,
                                    Title = lblDescription.Text
                                };
                                // When this page disappears, ResultPage_Disappearing reloads the
                                // form in reset mode, so the next run starts from each item's
                                // reset rules.
                                newPage.Disappearing += ResultPage_Disappearing;

                                await Navigation.PushAsync(newPage);
                            }
                            else
                            {
                                lblStatus.Text = Status;
                            }
                            // After the result page is pushed, the loop waits once more and then
                            // exits.
                            await Task.Delay(500);
                        }
                    }
                }
                else
                {
                    // A rejected submit hides the overlay and shows the server's text.
                    overlay.IsVisible = false;
                    await DisplayAlert("Submit Error", Status, "Ok");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "Ok");
            }
            finally
            {
                // Runs on every path, including after the result page is pushed and after a failed
                // upload. It puts the form back and clears both status labels.
                slContent.IsVisible = true;
                overlay.IsVisible = false;
                cmdSubmit.IsVisible = true;
                cmdAbort.IsVisible = false;
                lblUploadStatus.IsVisible = false;
                lblUploadStatus.Text = "";
                lblStatus.Text = "";
            }
        }

        /// <summary>
        /// Runs LoadTicket in reload mode each time the result page disappears, resetting the
        /// form's controls in place rather than rebuilding them.
        /// </summary>
        private async void ResultPage_Disappearing(object sender, EventArgs e)
        {
            // The reload clears the upload labels, so the files they showed are dropped too.
            uploadFiles = new List<UploadItem>();
            await LoadTicket(myTicket.Name, true);
        }

        /// <summary>
        /// Posts one file as multipart form data to the active server's /api/upload/ path, reading
        /// the server address at call time. When both a file and a photo are given, the photo wins
        /// because it is assigned second. With neither, content stays null, the header line throws
        /// and the catch reports it. Returns true only on a success status code.
        /// </summary>
        private async Task<bool> UploadFile(Plugin.FilePicker.Abstractions.FileData myFile, Plugin.Media.Abstractions.MediaFile myPhoto)
        {
            try
            {
                string filename = "";
                HttpContent content = null;
                if (myFile != null)
                {
                    content = new StreamContent(myFile.GetStream());
                    filename = myFile.FileName;
                }
                if (myPhoto != null)
                {
                    content = new StreamContent(myPhoto.GetStream());
                    filename = System.IO.Path.GetFileName(myPhoto.Path);
                }

                // Progress is appended to lblUploadStatus, so several uploads in one submit build
                // up text such as "uploading [a.jpg] ...done\n".
                lblUploadStatus.Text += "uploading [" + filename + "] ...";
                // The part's file name is TicketID@@filename, for example "1f3a9c0d@@a.jpg", which
                // ties the file to this run. The form field is named "file".
                content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "file", FileName = TicketID + "@@" + filename };
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // Each upload uses a new client with the Android native handler and a five-minute
                // timeout. Disposing formData also disposes the stream content added to it.
                using (var client = new HttpClient(new AndroidClientHandler()))
                {
                    client.Timeout = new TimeSpan(0, 5, 0);
                    using (var formData = new MultipartFormDataContent())
                    {
                        formData.Add(content);
                        var response = await client.PostAsync(Main.ActiveServer.ServerAddress + "/api/upload/", formData);
                        if (!response.IsSuccessStatusCode)
                        {
                            await DisplayAlert("Upload Error", response.ReasonPhrase, "Ok");
                            return false;
                        }
                        lblUploadStatus.Text += "done\n";
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Upload Error", ex.Message, "Ok");
            }
            return false;
        }
        /// <summary>
        /// Cancels every navigation inside the result WebView and opens the URL with the system
        /// launcher instead.
        /// </summary>
        async void Wb_Navigating(object sender, WebNavigatingEventArgs e)
        {
            e.Cancel = true;
            await Launcher.OpenAsync(e.Url);
        }

        /// <summary>
        /// Asks the server to abort the run named by TicketID. The reply is decoded but not
        /// inspected. The finally block sets the status to Aborted and restores the buttons,
        /// whether or not the request worked.
        /// </summary>
        private async void CmdAbort_Clicked(object sender, EventArgs e)
        {
            try
            {
                var request = new UserTask();
                request.Token = Main.MainUser.Token;
                request.DeviceID = Main.DeviceID;
                request.Param1 = new String[1] { TicketID };
                request.Task = "AbortTicket";
                String Status = await myAPI.UserTask(request);
                Status = Encoding.ASCII.GetString(Convert.FromBase64String(Status.Substring(1, Status.Length - 2)));
            }
            catch (Exception ex)
            {
                await DisplayAlert("Abort", ex.Message, "Ok");
            }
            finally
            {
                lblStatus.Text = "Aborted";
                overlay.IsVisible = false;
                cmdSubmit.IsVisible = true;
                cmdAbort.IsVisible = false;
            }
        }
    }
}

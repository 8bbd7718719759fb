using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WelneMex.Data;

namespace WelneMex
{
    /// <summary>
    /// Edits a copy of the settings; Save checks it, makes the hourly-quota entry of the server in
    /// use and stores it. Each control is named after the field it edits.
    /// </summary>
    public class SettingsForm : Form
    {
        private readonly AppData _data = AppDataManager.Me.MakeACloneOfAppData();
        private readonly List<EMailMessageTemplate> _templates;
        private EMailMessageTemplate _template;
        private readonly TableLayoutPanel _panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        private readonly Label _lblError = new Label { Dock = DockStyle.Bottom, Height = 20, ForeColor = Color.Red };

        private readonly CheckBox UseSendGridApi = new CheckBox();
        private readonly TextBox SmtpHost = new TextBox();
        private readonly NumericUpDown SmtpPort = new NumericUpDown { Maximum = 65535 };
        private readonly CheckBox UseSSL = new CheckBox();
        private readonly CheckBox UseAuthentication = new CheckBox();
        private readonly TextBox Username = new TextBox();
        private readonly TextBox Password = new TextBox { PasswordChar = '*' };
        private readonly TextBox ReplyToEmailAddress = new TextBox();
        private readonly NumericUpDown NumberOfEmailsToSendPerHour = new NumericUpDown { Maximum = 100000 };
        private readonly NumericUpDown NumberOfRetryInCaseMailSendingFailed = new NumericUpDown { Maximum = 100 };
        private readonly TextBox EmailsToFilter = new TextBox { Multiline = true, Height = 60, ScrollBars = ScrollBars.Vertical };
        private readonly ComboBox DeliveryEmailAddressOption = OptionsBox();
        private readonly ComboBox PromptTemplateOption = OptionsBox();
        private readonly ComboBox PrinterRedirectionOption = OptionsBox();
        private readonly CheckBox RedirectNonEmailPages = new CheckBox();
        private readonly NumericUpDown PromptTimeout = new NumericUpDown { Minimum = 1, Maximum = 3600 };
        private readonly CheckBox ShouldSavePagesWithNoEmail = new CheckBox();
        private readonly TextBox PathSavePagesWithNoEmail = new TextBox();
        private readonly ComboBox MessageTemplates = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox TemplateName = new TextBox();
        private readonly TextBox TemplateSubject = new TextBox();
        private readonly TextBox TemplateBody = new TextBox { Multiline = true, Height = 60, ScrollBars = ScrollBars.Vertical };
        private readonly CheckBox TemplateIsDefault = new CheckBox();
        private readonly CheckBox UseLocalSettings = new CheckBox();

        private static ComboBox OptionsBox()
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(Enum.GetNames(typeof(Options)));
            return box;
        }

        public SettingsForm()
        {
            Text = "WelneMex: Settings";
            ClientSize = new Size(560, 640);
            StartPosition = FormStartPosition.CenterScreen;
            foreach (var field in GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                var control = field.GetValue(this) as Control;
                if (control != null && control.Name == "" && control != _panel && control != _lblError)
                {
                    control.Name = field.Name;
                    control.Width = Math.Max(control.Width, 300);
                }
            }
            var browse = new Button { Name = "btnBrowse", Text = "Browse..." };
            var addTemplate = new Button { Name = "btnAddTemplate", Text = "Add Template" };
            var removeTemplate = new Button { Name = "btnRemoveTemplate", Text = "Remove Template" };
            var save = new Button { Name = "btnSave", Text = "Save", Dock = DockStyle.Bottom };
            var cancel = new Button { Name = "btnCancel", Text = "Cancel", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _panel, _lblError, save, cancel });
            CancelButton = cancel;

            AddRow("Use SendGrid:", UseSendGridApi);
            AddRow("SMTP Host:", SmtpHost);
            AddRow("SMTP Port:", SmtpPort);
            AddRow("Use SSL:", UseSSL);
            AddRow("Use Authentication:", UseAuthentication);
            AddRow("Username:", Username);
            AddRow("Password:", Password);
            AddRow("From/Reply to:", ReplyToEmailAddress);
            AddRow("E-mails per hour:", NumberOfEmailsToSendPerHour);
            AddRow("Retries:", NumberOfRetryInCaseMailSendingFailed);
            AddRow("E-mails to filter:", EmailsToFilter);
            AddRow("Prompt for e-mail:", DeliveryEmailAddressOption);
            AddRow("Prompt for template:", PromptTemplateOption);
            AddRow("Printer redirection:", PrinterRedirectionOption);
            AddRow("Redirect pages without e-mail:", RedirectNonEmailPages);
            AddRow("Prompt timeout (s):", PromptTimeout);
            AddRow("Save pages without e-mail:", ShouldSavePagesWithNoEmail);
            AddRow("Save to:", PathSavePagesWithNoEmail);
            AddRow("", browse);
            AddRow("Message template:", MessageTemplates);
            AddRow("Name:", TemplateName);
            AddRow("Subject:", TemplateSubject);
            AddRow("Body:", TemplateBody);
            AddRow("Default:", TemplateIsDefault);
            AddRow(addTemplate, removeTemplate);
            AddRow("Use local settings:", UseLocalSettings);

            UseSendGridApi.Checked = _data.UseSendGridApi;
            SmtpHost.Text = _data.SmtpHost;
            SmtpPort.Value = _data.SmtpPort;
            UseSSL.Checked = _data.UseSSL;
            UseAuthentication.Checked = _data.UseAuthentication;
            Username.Text = _data.Username;
            Password.Text = _data.Password;
            ReplyToEmailAddress.Text = _data.ReplyToEmailAddress;
            NumberOfEmailsToSendPerHour.Value = _data.CurrentSMTPEmailServiceOption?.NumberOfEmailsToSendPerHour ?? 500;
            NumberOfRetryInCaseMailSendingFailed.Value = _data.NumberOfRetryInCaseMailSendingFailed;
            EmailsToFilter.Lines = _data.EmailsToFilter.ToArray();
            DeliveryEmailAddressOption.SelectedIndex = (int)_data.DeliveryEmailAddressOption;
            PromptTemplateOption.SelectedIndex = (int)_data.PromptTemplateOption;
            PrinterRedirectionOption.SelectedIndex = (int)_data.PrinterRedirectionOption;
            RedirectNonEmailPages.Checked = _data.RedirectNonEmailPages;
            PromptTimeout.Value = Math.Max(1, _data.PromptTimeout);
            ShouldSavePagesWithNoEmail.Checked = _data.ShouldSavePagesWithNoEmail;
            PathSavePagesWithNoEmail.Text = _data.PathSavePagesWithNoEmail;
            UseLocalSettings.Checked = AppDataManager.Me.UseLocalSettings;
            UseLocalSettings.Enabled = AppDataManager.Me.IsGlobalSettingsEditable;
            ActiveControl = UseSendGridApi;

            _templates = _data.MessageTemplates.Values.ToList();
            MessageTemplates.SelectedIndexChanged += (s, e) => SelectTemplate(MessageTemplates.SelectedIndex);
            ListTemplates(0);

            browse.Click += OnBrowse;
            addTemplate.Click += (s, e) =>
            {
                StoreTemplate();
                _templates.Add(new EMailMessageTemplate { Name = "New Template", Subject = "", Body = "" });
                ListTemplates(_templates.Count - 1);
            };
            removeTemplate.Click += (s, e) =>
            {
                _templates.Remove(_template);
                _template = null;
                ListTemplates(0);
            };
            save.Click += OnSave;
        }

        private void AddRow(string label, Control control)
        {
            AddRow(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, control);
        }

        private void AddRow(Control left, Control right)
        {
            _panel.Controls.Add(left);
            _panel.Controls.Add(right);
        }

        private void ListTemplates(int selected)
        {
            MessageTemplates.Items.Clear();
            MessageTemplates.Items.AddRange(_templates.Select(t => (object)t.Name).ToArray());
            if (_templates.Count > 0)
            {
                MessageTemplates.SelectedIndex = selected;
            }
            else
            {
                SelectTemplate(-1);
            }
        }

        private void SelectTemplate(int index)
        {
            StoreTemplate();
            _template = index >= 0 ? _templates[index] : null;
            TemplateName.Text = _template?.Name;
            TemplateSubject.Text = _template?.Subject;
            TemplateBody.Text = _template?.Body;
            TemplateIsDefault.Checked = _template?.IsDefault ?? false;
        }

        private void StoreTemplate()
        {
            if (_template != null)
            {
                _template.Name = TemplateName.Text.Trim();
                _template.Subject = TemplateSubject.Text;
                _template.Body = TemplateBody.Text;
                _template.IsDefault = TemplateIsDefault.Checked;
            }
        }

        private void OnBrowse(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog { SelectedPath = AppDataManager.Me.LastBrowsedDir })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    PathSavePagesWithNoEmail.Text = dlg.SelectedPath;
                    AppDataManager.Me.LastBrowsedDir = dlg.SelectedPath;
                }
            }
        }

        private void OnSave(object sender, EventArgs e)
        {
            StoreTemplate();
            _data.UseSendGridApi = UseSendGridApi.Checked;
            _data.SmtpHost = SmtpHost.Text.Trim();
            _data.SmtpPort = (int)SmtpPort.Value;
            _data.UseSSL = UseSSL.Checked;
            _data.UseAuthentication = UseAuthentication.Checked;
            _data.Username = Username.Text;
            _data.Password = Password.Text;
            _data.ReplyToEmailAddress = ReplyToEmailAddress.Text.Trim();
            _data.NumberOfRetryInCaseMailSendingFailed = (int)NumberOfRetryInCaseMailSendingFailed.Value;
            _data.EmailsToFilter = EmailsToFilter.Lines.Select(l => l.Trim()).Where(l => l != "").ToList();
            _data.DeliveryEmailAddressOption = (Options)DeliveryEmailAddressOption.SelectedIndex;
            _data.PromptTemplateOption = (Options)PromptTemplateOption.SelectedIndex;
            _data.PrinterRedirectionOption = (Options)PrinterRedirectionOption.SelectedIndex;
            _data.RedirectNonEmailPages = RedirectNonEmailPages.Checked;
            _data.PromptTimeout = (int)PromptTimeout.Value;
            _data.ShouldSavePagesWithNoEmail = ShouldSavePagesWithNoEmail.Checked;
            _data.PathSavePagesWithNoEmail = PathSavePagesWithNoEmail.Text.Trim();
            _data.MessageTemplates = new Dictionary<string, EMailMessageTemplate>();
            foreach (var template in _templates)
            {
                _data.MessageTemplates[template.Name] = template;
            }

            string error = _data.IsDataOK();
            if (!string.IsNullOrEmpty(error))
            {
                _lblError.Text = error;
                return;
            }
            _data.ManageSMTPSettings(_data.UseSendGridApi ? AppFactoryInfoManager.SG_SMTP_SERVER : _data.SmtpHost, (int)NumberOfEmailsToSendPerHour.Value);
            if (UseLocalSettings.Enabled)
            {
                AppDataManager.Me.UseLocalSettings = UseLocalSettings.Checked;
            }
            AppDataManager.Me.Load(_data);
            AppDataManager.Me.Save();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

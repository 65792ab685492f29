/*
 * Backs the mail server settings dialog. On construction it fills the bound properties from saved
 * user data, falling back to sample values, then creates two commands. The test command checks the
 * SMTP connection and then the IMAP connection, each within a time limit, and colours each result
 * green or red. The save command copies the properties into SmtpSettings and ImapSettings
 * snapshots, writes every value back under the same keys the loader reads, and closes the window
 * with a true dialog result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.VerifierFunctions;

namespace Ultimate_Email_Manager.ViewModels.Dialogs
{
    public partial class VerifierSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The dialog this model drives; SaveSettings sets its DialogResult and closes it.
        /// </summary>
        private readonly Window window;

        /// <summary>
        /// Both pass flags stay false, and both colour brushes stay black, until TestSettings has
        /// run.
        /// </summary>
        [ObservableProperty] private bool _imapPass;
        [ObservableProperty] private bool _smtpPass;
        /// <summary>
        /// The initial values below are replaced in the constructor by LoadDefaultData, which
        /// applies the same fallbacks when nothing usable is stored.
        /// </summary>
        [ObservableProperty] private int _imapDelay = 120;
        [ObservableProperty] private Brush _imapPassColor = Brushes.Black;
        [ObservableProperty] private string _imapPassword = "Password";
        [ObservableProperty] private int _imapPort = 993;
        [ObservableProperty] private string _imapServer = "host.email.com";
        [ObservableProperty] private string _imapUsername = "sample@email.com";
        [ObservableProperty] private bool _imapUseSsl = true;
        [ObservableProperty] private string _smtpFromEmail = "contact@sample.com";
        [ObservableProperty] private string _smtpFromName = "Mr Sample";
        [ObservableProperty] private Brush _smtpPassColor = Brushes.Black;
        [ObservableProperty] private string _smtpPassword = "Password";
        [ObservableProperty] private int _smtpPort = 465;
        [ObservableProperty] private string _smtpServer = "host.email.com";
        [ObservableProperty] private string _smtpUsername = "sample@email.com";
        [ObservableProperty] private bool _smtpUseSsl = true;
        /// <summary>
        /// Kept hidden until TestSettings first runs; after that it stays visible.
        /// </summary>
        [ObservableProperty] private Visibility _testVisibility = Visibility.Hidden;

        /// <summary>
        /// Stored values are loaded before the commands are created, so the bindings see the saved
        /// settings from the start.
        /// </summary>
        public VerifierSettingsViewModel(Window window)
        {
            this.window = window;
            LoadDefaultData();

            SaveSettingCommand = new RelayCommand(SaveSettings);
            TestSettingCommand = new AsyncRelayCommand(TestSettings);
        }

        /// <summary>
        /// Both stay null until SaveSettings runs; they are the values a caller reads once the
        /// dialog returns true.
        /// </summary>
        public ImapSettings? CurrentImapSettings { get; set; }
        public SmtpSettings? CurrentSmtpSettings { get; set; }

        public ICommand SaveSettingCommand { get; set; }
        public ICommand TestSettingCommand { get; set; }

        /// <summary>
        /// Each setting is written as a string under its own key. Numbers use int.ToString and
        /// booleans use bool.ToString, which gives "True" or "False", the form LoadDefaultData
        /// parses back. Renaming a key here without the matching change in LoadDefaultData loses
        /// that value on the next load.
        /// </summary>
        public void SaveDefaultData()
        {
            UserSaveDataService.SaveUserData("verifierSettingsSmtpServerValue", SmtpServer);
            UserSaveDataService.SaveUserData("verifierSettingsSmtpPortValue", SmtpPort.ToString());
            UserSaveDataService.SaveUserData("verifierSettingsSmtpUsernameValue", SmtpUsername);
            UserSaveDataService.SaveUserData("verifierSettingsSmtpPasswordValue", SmtpPassword);
            UserSaveDataService.SaveUserData("verifierSettingsSmtpFromEmailValue", SmtpFromEmail);
            UserSaveDataService.SaveUserData("verifierSettingsSmtpFromNameValue", SmtpFromName);
            UserSaveDataService.SaveUserData("verifierSettingsSmtpUseSslValue", SmtpUseSsl.ToString());

            UserSaveDataService.SaveUserData("verifierSettingsImapServerValue", ImapServer);
            UserSaveDataService.SaveUserData("verifierSettingsImapPortValue", ImapPort.ToString());
            UserSaveDataService.SaveUserData("verifierSettingsImapUsernameValue", ImapUsername);
            UserSaveDataService.SaveUserData("verifierSettingsImapPasswordValue", ImapPassword);
            UserSaveDataService.SaveUserData("verifierSettingsImapUseSslValue", ImapUseSsl.ToString());
            UserSaveDataService.SaveUserData("verifierSettingsImapDelayValue", ImapDelay.ToString());
        }

        /// <summary>
        /// Reads every key that SaveDefaultData writes. Empty or missing strings fall back to the
        /// sample values, and the ports and delay fall back when the text is not an int; for
        /// example, "abc" stored for the SMTP port gives 465.
        /// </summary>
        private void LoadDefaultData()
        {
            var smtpServerData = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpServerValue");
            SmtpServer = string.IsNullOrEmpty(smtpServerData) ? "host.email.com" : smtpServerData;

            var smtpPortData = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpPortValue");
            SmtpPort = int.TryParse(smtpPortData, out var smtpPortParsedValue) ? smtpPortParsedValue : 465;

            var smtpUsernameData = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpUsernameValue");
            SmtpUsername = string.IsNullOrEmpty(smtpUsernameData) ? "sample@email.com" : smtpUsernameData;

            var smtpPassword = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpPasswordValue");
            SmtpPassword = string.IsNullOrEmpty(smtpPassword) ? "Password" : smtpPassword;

            var smtpFromEmailData = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpFromEmailValue");
            SmtpFromEmail = string.IsNullOrEmpty(smtpFromEmailData) ? "contact@sample.com" : smtpFromEmailData;

            var smtpFromNameData = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpFromNameValue");
            SmtpFromName = string.IsNullOrEmpty(smtpFromNameData) ? "Mr Sample" : smtpFromNameData;

            // Only the exact text "True" enables SSL, so a missing key loads as false even though
            // the field starts as true.
            SmtpUseSsl = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpUseSslValue") == "True";


            var imapServerData = UserSaveDataService.RetrieveUserData("verifierSettingsImapServerValue");
            ImapServer = string.IsNullOrEmpty(imapServerData) ? "host.email.com" : imapServerData;

            var imapPortData = UserSaveDataService.RetrieveUserData("verifierSettingsImapPortValue");
            ImapPort = int.TryParse(imapPortData, out var imapPortParsedValue) ? imapPortParsedValue : 993;

            var imapUsernameData = UserSaveDataService.RetrieveUserData("verifierSettingsImapUsernameValue");
            ImapUsername = string.IsNullOrEmpty(imapUsernameData) ? "sample@email.com" : imapUsernameData;

            var imapPassword = UserSaveDataService.RetrieveUserData("verifierSettingsImapPasswordValue");
            ImapPassword = string.IsNullOrEmpty(imapPassword) ? "Password" : imapPassword;
            // Same rule as for SMTP: anything other than "True", including no stored value, gives
            // false.
            ImapUseSsl = UserSaveDataService.RetrieveUserData("verifierSettingsImapUseSslValue") == "True";

            var imapDelayData = UserSaveDataService.RetrieveUserData("verifierSettingsImapDelayValue");
            ImapDelay = int.TryParse(imapDelayData, out var imapDelayParsedValue) ? imapDelayParsedValue : 120;
        }

        /// <summary>
        /// New settings objects are built from the current property values, so later edits to the
        /// properties do not change what the caller receives.
        /// </summary>
        private void SaveSettings()
        {
            var smtpSettings = new SmtpSettings
            {
                Server = SmtpServer,
                Port = SmtpPort,
                UseSsl = SmtpUseSsl,
                Username = SmtpUsername,
                Password = SmtpPassword,
                FromAddress = SmtpFromEmail,
                FromName = SmtpFromName
            };

            var imapSettings = new ImapSettings
            {
                Server = ImapServer,
                Port = ImapPort,
                UseSsl = ImapUseSsl,
                Username = ImapUsername,
                Password = ImapPassword,
                Delay = ImapDelay
            };

            // The snapshots are set and persisted before the window closes, so they are ready when
            // the caller sees the dialog result.
            CurrentSmtpSettings = smtpSettings;
            CurrentImapSettings = imapSettings;
            SaveDefaultData();
            window.DialogResult = true;
            window.Close();
        }

        /// <summary>
        /// The two checks run one after the other, not in parallel, so when both servers are
        /// unreachable a run can take about 20 seconds. Each pass flag is set before its brush, so
        /// the colour always matches the flag.
        /// </summary>
        private async Task TestSettings()
        {
            TestVisibility = Visibility.Visible;
            SmtpPass = await TestSmtpConnection();
            SmtpPassColor = SmtpPass ? Brushes.Green : Brushes.Red;

            const int timeout = 10000; // 10 seconds for Imap connection
            ImapPass = await TestImapConnection(timeout);
            ImapPassColor = ImapPass ? Brushes.Green : Brushes.Red;
        }

        /// <summary>
        /// Connect, login and disconnect share one token source, so the 10 second limit covers all
        /// three steps together. SecureSocketOptions.Auto lets MailKit choose the TLS mode from the
        /// port, not from SmtpUseSsl.
        /// </summary>
        private async Task<bool> TestSmtpConnection()
        {
            try
            {
                const int timeout = 10000; // 10 seconds for SMTP connection
                using var client = new SmtpClient();
                using var cts = new CancellationTokenSource(timeout);
                await client.ConnectAsync(SmtpServer, SmtpPort, SecureSocketOptions.Auto, cts.Token);
                await client.AuthenticateAsync(SmtpUsername, SmtpPassword, cts.Token);
                await client.DisconnectAsync(true, cts.Token);
                return true;
            }
            catch
            {
                // Any failure is reported only as false, whether the token timed out, the
                // connection was refused or the credentials were rejected.
                return false;
            }
        }

        /// <summary>
        /// Runs the same sequence as the SMTP test against the IMAP fields; TestSettings passes
        /// 10000 ms, the same as the default.
        /// </summary>
        private async Task<bool> TestImapConnection(int timeoutMilliseconds = 10000)
        {
            try
            {
                using var client = new ImapClient();
                using var cts = new CancellationTokenSource(timeoutMilliseconds);
                await client.ConnectAsync(ImapServer, ImapPort, SecureSocketOptions.Auto, cts.Token);
                await client.AuthenticateAsync(ImapUsername, ImapPassword, cts.Token);
                await client.DisconnectAsync(true, cts.Token);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

/*
 * Backs the dialog that edits the outgoing SMTP servers used by the mailer. The grid works on a
 * new collection holding the caller's server objects. Adding rows does not change the caller's
 * collection, but editing a row changes the shared object. Test reveals the test column and
 * address box, and SubmitTest then sends a real message through every server in turn and marks
 * each one green or red. Save serializes the list to JSON under the "proMailerSmtpSettings" key
 * and closes with true; Cancel closes with false and saves nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Ultimate_Email_Manager.Models.BulkMailerModels.ProMailerModels;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.ViewModels.Dialogs
{
    public partial class MailerSmtpServerViewModel : ObservableObject
    {
        private readonly Window window;

        [ObservableProperty]
        private string emailAddress;

        [ObservableProperty]
        private Visibility testButtonVisibility;

        [ObservableProperty]
        private ObservableCollection<SmtpSettingModel> modifiedSmtpSettings = [];

        [ObservableProperty]
        private Visibility showTestColumnVisibility = Visibility.Collapsed;

        [ObservableProperty]
        private Visibility testInputVisibility = Visibility.Collapsed;

        public MailerSmtpServerViewModel(Window window, ObservableCollection<SmtpSettingModel> existingSmtpSetting)
        {
            SubmitTestCommand = new AsyncRelayCommand(OnSubmitTest);
            CancelCommand = new RelayCommand(OnCancel);
            SaveCommand = new RelayCommand(OnSave);
            TestCommand = new RelayCommand(OnTest);
            AddNewRowCommand = new RelayCommand(OnAddNewRow);
            // Only the references are copied, so rows added here stay out of the caller's
            // collection, while field edits and test results land on the caller's objects.
            ModifiedSmtpSettings = new ObservableCollection<SmtpSettingModel>(existingSmtpSetting);
            this.window = window;
        }

        public IRelayCommand SubmitTestCommand { get; }
        public IRelayCommand CancelCommand { get; }
        public IRelayCommand SaveCommand { get; }
        public IRelayCommand TestCommand { get; }
        public IRelayCommand AddNewRowCommand { get; }

        /// <summary>
        /// Servers are tried one after another, each with its own client, so a slow server delays
        /// the ones after it and the loop can take up to 10 seconds per server.
        /// </summary>
        private async Task OnSubmitTest()
        {
            if (string.IsNullOrWhiteSpace(EmailAddress))
            {
                CustomDialogService.ShowMessage("Please enter an email address to test.");
                return;
            }

            foreach (SmtpSettingModel smtpServer in ModifiedSmtpSettings)
            {
                using var client = new SmtpClient();
                try
                {
                    // One token covers connect, login and send, so the 10 seconds is the budget
                    // for the whole attempt; a server that takes 8 seconds to connect leaves 2
                    // seconds for login and sending.
                    using var cts = new System.Threading.CancellationTokenSource(10000);
                    await client.ConnectAsync(smtpServer.SmtpServer, smtpServer.SmtpPort,
                        SecureSocketOptions.Auto, cts.Token);
                    await client.AuthenticateAsync(smtpServer.UserName, smtpServer.Password, cts.Token);

                    var message = new MimeMessage();
                    // Uses the configured sender address when one is set; otherwise the login user
                    // name becomes the From address with an empty display name.
                    if (!string.IsNullOrWhiteSpace(smtpServer.FromEmail))
                    {
                        message.From.Add(new MailboxAddress(smtpServer.FromName ?? "", smtpServer.FromEmail));
                    }
                    else
                    {
                        message.From.Add(new MailboxAddress("", smtpServer.UserName));
                    }

                    // Every server sends to the same test address, so a list of three working
                    // servers delivers three messages.
                    message.To.Add(new MailboxAddress("", EmailAddress));
                    message.Subject = "Test Email from SMTP Server";
                    message.Body = new TextPart("plain")
                    {
                        Text = "This is a test message sent via your configured SMTP server."
                    };

                    await client.SendAsync(message, cts.Token);
                    // A server counts as valid only after the message was accepted; any exception
                    // at any step lands in the catch below, marks it red and invalid, and the loop
                    // moves on to the next server.
                    smtpServer.SmtpValid = true;
                    smtpServer.SmtpValidCheckBoxColor = Brushes.Green;
                }
                catch
                {
                    smtpServer.SmtpValidCheckBoxColor = Brushes.Red;
                    smtpServer.SmtpValid = false;
                }
                finally
                {
                    try
                    {
                        // Passing true sends a QUIT command first; errors are swallowed because
                        // the client may never have connected or may already be broken.
                        await client.DisconnectAsync(true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void OnCancel()
        {
            window.DialogResult = false;
            window.Close();
        }

        private void OnSave()
        {
            // The settings are written before the window closes, so a caller seeing DialogResult
            // true can load them from the saved data.
            SaveDefaultData();
            window.DialogResult = true;
            window.Close();
        }

        private void OnTest()
        {
            ShowTestColumnVisibility = Visibility.Visible;
            TestInputVisibility = Visibility.Visible;
            TestButtonVisibility = Visibility.Collapsed;
        }

        private void OnAddNewRow()
        {
            ModifiedSmtpSettings.Add(new SmtpSettingModel());
        }

        public void SaveDefaultData()
        {
            // Preserve adds $id and $values metadata around the collection, so the stored JSON has
            // to be read back with a serializer that also uses Preserve.
            var options = new JsonSerializerOptions
            {
                ReferenceHandler = ReferenceHandler.Preserve, WriteIndented = true
            };
            string json = JsonSerializer.Serialize(ModifiedSmtpSettings, options);
            UserSaveDataService.SaveUserData("proMailerSmtpSettings", json);
        }
    }
}

/*
 * Runs the mailer screen. The SMTP servers are read from the "proMailerSmtpSettings" JSON that the
 * SMTP server dialog saves, and edited through that dialog; the recipients come from the database
 * selector dialog. Start sends the subject and body to every recipient in order, each through the
 * next server in turn, marks its grid row Sent or Failed and counts both. Pause holds the loop
 * between messages, Stop cancels the shared token, and a finally block restores the idle state.
 * The subject and body persist between sessions.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ultimate_Email_Manager.Models.BulkMailerModels.ProMailerModels;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.MailerFunctions;
using Ultimate_Email_Manager.Views.Dialogs;

namespace Ultimate_Email_Manager.ViewModels
{
    public partial class MailerViewModel : ObservableObject, ISaveDefaultData, ITimerServiceContract
    {
        private readonly TimerService timerService;
        private CancellationTokenSource? cancellationTokenSource;

        [ObservableProperty] private string body = string.Empty;
        [ObservableProperty] private int failedEmail;
        [ObservableProperty] private ObservableCollection<MailerModel> mailerDataItems = [];
        [ObservableProperty] private bool mailing;
        [ObservableProperty] private string pauseButtonContent = "Pause Mailer";
        [ObservableProperty] private bool pauseMailer;
        [ObservableProperty] private string processTime = "0 seconds";
        [ObservableProperty] private int sentEmail;
        [ObservableProperty] private ObservableCollection<SmtpSettingModel> smtpSettings = [];
        [ObservableProperty] private string subject = string.Empty;

        public MailerViewModel()
        {
            SmtpServerCommand = new RelayCommand(SmtpServerPopUp, CanSelect);
            SelectFromDatabaseCommand = new RelayCommand(SelectFromDatabasePopUp, CanSelect);
            StartMailerCommand = new AsyncRelayCommand(StartMailerAsync, CanStart);
            PauseMailerCommand = new RelayCommand(PauseButton, CanPause);
            StopMailerCommand = new RelayCommand(StopButton, CanStop);

            timerService = new TimerService(this);
            LoadDefaultData();
        }

        public IRelayCommand SmtpServerCommand { get; }
        public IRelayCommand SelectFromDatabaseCommand { get; }
        public IAsyncRelayCommand StartMailerCommand { get; }
        public IRelayCommand PauseMailerCommand { get; }
        public IRelayCommand StopMailerCommand { get; }

        public void SaveDefaultData()
        {
            UserSaveDataService.SaveUserData("mailerSubjectValue", Subject);
            UserSaveDataService.SaveUserData("mailerBodyValue", Body);
        }

        partial void OnMailingChanged(bool oldValue, bool newValue)
        {
            NotifyAppButton();
        }

        partial void OnPauseMailerChanged(bool oldValue, bool newValue)
        {
            PauseButtonContent = newValue ? "Resume Mailer" : "Pause Mailer";
        }

        private void NotifyAppButton()
        {
            SmtpServerCommand.NotifyCanExecuteChanged();
            SelectFromDatabaseCommand.NotifyCanExecuteChanged();
            StartMailerCommand.NotifyCanExecuteChanged();
            PauseMailerCommand.NotifyCanExecuteChanged();
            StopMailerCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// The servers and recipients stay fixed while a run goes through them.
        /// </summary>
        private bool CanSelect()
        {
            return !Mailing;
        }

        private bool CanStart()
        {
            return MailerDataItems.Count > 0 && SmtpSettings.Count > 0 && !Mailing;
        }

        private bool CanPause()
        {
            return Mailing;
        }

        private bool CanStop()
        {
            return Mailing;
        }

        private async Task StartMailerAsync()
        {
            try
            {
                cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = cancellationTokenSource.Token;
                var mailerFunction = new MailerFunction(SmtpSettings);

                Mailing = true;
                SentEmail = 0;
                FailedEmail = 0;
                timerService.StartTimer();

                foreach (var item in MailerDataItems)
                {
                    while (PauseMailer)
                    {
                        await Task.Delay(500, cancellationToken);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Sent one at a time and awaited on the UI thread, so the row and the counters
                    // are updated there without the dispatcher.
                    var (sent, server, response) = await mailerFunction.SendEmailAsync(item.Email!, Subject, Body, cancellationToken);
                    item.MailerStatus = sent ? "Sent" : "Failed";
                    item.MailerServer = server;
                    item.MailerResponse = response;
                    if (sent) SentEmail++;
                    else FailedEmail++;
                }

                CustomDialogService.ShowMessage("Mailing Completed");
            }
            catch (OperationCanceledException)
            {
                CustomDialogService.ShowMessage("Mailing Cancelled");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
            finally
            {
                Mailing = false;
                PauseMailer = false;
                timerService.StopTimer();
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
            }
        }

        private void SmtpServerPopUp()
        {
            try
            {
                // On Save the dialog has already written the list to "proMailerSmtpSettings".
                MailerSmtpServer mailerSmtpServer = new(SmtpSettings);
                if (mailerSmtpServer.ShowDialog() != true) return;
                SmtpSettings = mailerSmtpServer.ModifiedSmtpSettings;
                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void SelectFromDatabasePopUp()
        {
            try
            {
                MailerDatabaseSelector selector = new();
                // The dialog closes with true only when at least one row was selected.
                if (selector.ShowDialog() != true) return;

                MailerDataItems.Clear();
                int i = 1;
                foreach (DataRow row in selector.Emails.Rows)
                {
                    var email = row["Email"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(email))
                    {
                        MailerDataItems.Add(new MailerModel { No = i++, Email = email, MailerStatus = "Pending" });
                    }
                }

                ProcessTime = "0 seconds";
                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void PauseButton()
        {
            PauseMailer = !PauseMailer;
            timerService.ToggleTimer();
        }

        private void StopButton()
        {
            cancellationTokenSource?.Cancel();
            timerService.StopTimer();
        }

        private void LoadDefaultData()
        {
            Subject = UserSaveDataService.RetrieveUserData("mailerSubjectValue") ?? Subject;
            Body = UserSaveDataService.RetrieveUserData("mailerBodyValue") ?? Body;

            try
            {
                // Read with Preserve, as MailerSmtpServerViewModel writes the list with its $id and
                // $values metadata.
                var json = UserSaveDataService.RetrieveUserData("proMailerSmtpSettings");
                if (string.IsNullOrWhiteSpace(json)) return;
                var options = new JsonSerializerOptions { ReferenceHandler = ReferenceHandler.Preserve };
                SmtpSettings = JsonSerializer.Deserialize<ObservableCollection<SmtpSettingModel>>(json, options) ?? [];
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }
    }
}

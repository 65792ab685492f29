/*
 * Announces a newer version and, on request, downloads its installer into the user's Downloads
 * folder, then selects the file in Explorer and shuts the application down. UpdaterNow derives the
 * file name from the URL and streams the body through DownloadUpdatePackage, which reports
 * progress through two bound properties. IsDownloading disables the Update now command while work
 * runs; it is set and cleared around the download, and the command is told to re-query it each
 * time. Update later hands control back to the dialog object.
 */
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Views.Dialogs;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Path = System.IO.Path;

namespace Ultimate_Email_Manager.ViewModels.Dialogs;

/// <summary>
///     Represents the view model for the update notification dialog.
/// </summary>
internal partial class UpdateNotificationViewModel : ObservableObject
{
    #region Variables

    /// <summary>
    /// The download progress value
    /// </summary>
    [ObservableProperty]
    private double downloadProgressValue;

    /// <summary>
    /// The is downloading
    /// </summary>
    [ObservableProperty]
    private bool isDownloading;

    /// <summary>
    /// The new version
    /// </summary>
    [ObservableProperty]
    private string newVersion;

    /// <summary>
    /// The update later visibility
    /// </summary>
    [ObservableProperty]
    private Visibility updateLaterVisibility;
    /// <summary>
    /// The downloads path
    /// </summary>
    private readonly string downloadsPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>
    /// The update notification
    /// </summary>
    private readonly UpdateNotification updateNotification;

    /// <summary>
    /// The update URL
    /// </summary>
    private readonly string updateUrl;

    /// <summary>
    /// The download progress
    /// </summary>
    [ObservableProperty]
    private string downloadProgress = "Download Progress:";
    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateNotificationViewModel"/> class.
    /// </summary>
    /// <param name="version">The version.</param>
    /// <param name="url">The URL.</param>
    /// <param name="updateNotification">The update notification.</param>
    public UpdateNotificationViewModel(string version, string url, UpdateNotification updateNotification)
    {
        // A version of "2.1" becomes the label "2.1 Version is Available".
        NewVersion = version + " Version is Available";
        updateUrl = url;
        this.updateNotification = updateNotification;
        // The CanExecute callback ties the button to IsDownloading, so a second click cannot start
        // a parallel download.
        UpdaterNowCommand = new AsyncRelayCommand(UpdaterNow, CanExecuteUpdaterNow);
        UpdaterLaterCommand = new RelayCommand(UpdaterLater);
    }

    /// <summary>
    /// Gets the updater later command.
    /// </summary>
    /// <value>
    /// The updater later command.
    /// </value>
    public RelayCommand UpdaterLaterCommand { get; }
    /// <summary>
    /// Gets the updater now command.
    /// </summary>
    /// <value>
    /// The updater now command.
    /// </value>
    public IAsyncRelayCommand UpdaterNowCommand { get; }

    /// <summary>
    /// Determines whether this instance can execute updater now.
    /// </summary>
    /// <returns>
    /// <c>true</c> if this instance can execute updater now; otherwise, <c>false</c>.
    /// </returns>
    private bool CanExecuteUpdaterNow()
    {
        return !IsDownloading;
    }

    /// <summary>
    /// Downloads the update package.
    /// </summary>
    /// <param name="url">The URL.</param>
    /// <param name="destinationFilePath">The destination file path.</param>
    /// <exception cref="System.InvalidOperationException">Failed to download the update package.</exception>
    private async Task DownloadUpdatePackage(string url, string destinationFilePath)
    {
        try
        {
            using var client = new HttpClient();
            // ResponseHeadersRead returns once the headers arrive, so the body is read as a stream
            // below. Progress can then be shown chunk by chunk instead of after the whole file is
            // buffered.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // ContentLength is null when the server sends no length. In that case the file is
            // still written, but no progress is shown.
            var totalBytes = response.Content.Headers.ContentLength;
            await using var contentStream = await response.Content.ReadAsStreamAsync();
            await using var fileStream =
                new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None);

            var buffer = new byte[8192];
            long totalBytesRead = 0;
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                totalBytesRead += bytesRead;

                if (!totalBytes.HasValue)
                {
                    continue;
                }

                // For 5,242,880 of 20,971,520 bytes this gives 25, and the text below reads "5.00
                // MB of 20.00 MB".
                var progress = (double)totalBytesRead / totalBytes.Value * 100;
                DownloadProgressValue = progress;

                var currentMb = totalBytesRead / 1024.0 / 1024.0; // current progress in MB
                var totalMb = totalBytes.Value / 1024.0 / 1024.0; // total size in MB
                DownloadProgress = $"Download Progress: {currentMb:F2} MB of {totalMb:F2} MB";
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
            // The error is logged and then wrapped. The caller shows only the wrapper's message,
            // so the inner detail survives only in the log and in InnerException.
            throw new InvalidOperationException("Failed to download the update package.", ex);
        }
    }

    /// <summary>
    /// Shows the file in folder.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    private static void ShowFileInFolder(string filePath)
    {
        // The path is quoted so that folders with spaces reach Explorer's /select switch as one
        // argument.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{filePath}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Updaters the later.
    /// </summary>
    private void UpdaterLater()
    {
        // Delegates entirely to the dialog's UpdateNowOrLater; this view model keeps no state for
        // the later choice.
        updateNotification.UpdateNowOrLater();
    }

    /// <summary>
    /// Updaters the now.
    /// </summary>
    private async Task UpdaterNow()
    {
        IsDownloading = true;
        // The command does not re-evaluate CanExecute on its own when IsDownloading changes. It is
        // notified explicitly here and again in finally.
        UpdaterNowCommand.NotifyCanExecuteChanged();

        try
        {
            if (!string.IsNullOrEmpty(updateUrl))
            {
                // Only the path part of the URL names the file, so a query string is dropped: a
                // path ending in /files/Setup.exe gives Setup.exe. A malformed URL throws here and
                // is reported by the catch below.
                var fileName = Path.GetFileName(new Uri(updateUrl).LocalPath);
                var downloadFilePath = Path.Combine(downloadsPath, fileName);

                await DownloadUpdatePackage(updateUrl, downloadFilePath);

                // The application shuts down only when the file is really on disk; otherwise the
                // dialog stays as it is.
                if (File.Exists(downloadFilePath))
                {
                    ShowFileInFolder(downloadFilePath);
                    Application.Current.Shutdown();
                }
            }
            else
            {
                MessageBox.Show("Failed to retrieve the update URL. Please try again later.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("An error occurred while updating: " + ex.Message, "Error", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs whether the download succeeded or failed, and re-enables the command.
            IsDownloading = false;
            UpdaterNowCommand.NotifyCanExecuteChanged();
        }
    }
}

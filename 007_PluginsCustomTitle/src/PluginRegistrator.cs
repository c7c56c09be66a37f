/*
 * Plugin entry point that wires custom title lookup into the host. It creates a
 * JumpListRecentFileRetriever, hands it to a CustomTitleRetreiver registered as the
 * IDocumentRetreiver service, and prepares that retriever's settings file. A CustomTitle.txt with
 * custom content in the app data directory is carried over, and a default settings file is written
 * if none exists. Jump list checking follows the PauseAutoJumpListDocumentCheck setting at startup
 * and on every settings change until Dispose.
 */
using System;
using System.IO;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class PluginRegistrator : IDisposable
    {
        private readonly CustomTitleRetreiver _titleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _appSettingsSubscription;

        public PluginRegistrator(GlobalAppSettings appSettings,
              IServiceRegistry serviceRegistry,
              PluginContext pluginContext)
        {
            // One snapshot serves both the data directory lookup and the initial enabled state
            // applied at the end of the constructor.
            var currentSettings = appSettings.Snapshot();

            _jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            _titleRetreiver = new CustomTitleRetreiver(
                pluginContext.RootPluginDirectory,
                pluginContext.TemporaryDirectory,
                _jumpListRecentFileRetriever
            );
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(_titleRetreiver);

            // Migration comes first; a default file is then written only if nothing exists at the
            // settings path afterwards.
            CopyFileIfNewer(
                Path.Combine(currentSettings.DataDirectory, "CustomTitle.txt"),
                _titleRetreiver.SettingsFilePath);
            CreateBackupFileIfMissing(_titleRetreiver.SettingsFilePath);

            // The subscription is kept so Dispose can end it; the direct call below applies the
            // current value right away.
            _appSettingsSubscription = appSettings.SafeSubscribe(OnAppSettingsChanged);

            OnAppSettingsChanged(currentSettings);
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot settings)
        {
            // A missing or null setting counts as false, so the check stays enabled.
            var pauseAutoJumpListDocumentCheck =
                settings.Get<bool?>("PauseAutoJumpListDocumentCheck") == true;

            // Pausing the check disables it.
            _jumpListRecentFileRetriever.SetIsEnabled(!pauseAutoJumpListDocumentCheck);
        }

        /// <summary>
        /// Decides by file content, not by dates. Source missing: nothing happens. Source equal to
        /// the default content: the source is deleted and the target is left alone. Otherwise the
        /// source is copied when the target is missing or holds only the default content; a target
        /// with its own text is kept. Errors are logged and swallowed so construction continues.
        /// </summary>
        private void CopyFileIfNewer(string existingFile, string backupFile)
        {
            try
            {
                if (!File.Exists(existingFile))
                {
                    return;
                }

                if (File.ReadAllText(existingFile) == CustomTitleRetreiver.DefaultFileContent)
                {
                    File.Delete(existingFile);
                }
                else
                {
                    if (!File.Exists(backupFile))
                    {
                        EnsureDirectoryExists(backupFile);
                        File.Copy(existingFile, backupFile);
                    }
                    else
                        if (File.ReadAllText(backupFile) == CustomTitleRetreiver.DefaultFileContent)
                        {
                            File.Delete(backupFile);
                            File.Copy(existingFile, backupFile);
                        }
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Writes the default content only when the file is absent, so an existing file is never
        /// overwritten; failures are logged only.
        /// </summary>
        private void CreateBackupFileIfMissing(string szFile)
        {
            try
            {
                if (!File.Exists(szFile))
                {
                    EnsureDirectoryExists(szFile);
                    File.WriteAllText(szFile, CustomTitleRetreiver.DefaultFileContent);

                    Log.Debug("Backup file doesn't exist, empty version created in {0}", szFile);
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// GetDirectoryName returns null for a root path, in which case nothing is created.
        /// </summary>
        private static void EnsureDirectoryExists(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);

            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Settings callbacks are stopped before the title retriever is disposed.
        /// </summary>
        public void Dispose()
        {
            _appSettingsSubscription?.Dispose();

            _titleRetreiver.Dispose();
        }
    }
}

using MsaTool.Core.DataStorage;

namespace MsaTool.App.En
{
    /// <summary>Own data root of the English variant: own settings file and own product folders, so that a workstation can use the German and English program with two different shared data folders.</summary>
    internal static class EnDataRoot
    {
        /// <summary>
        /// The local folder differs from the German program's. The shared sub-folder name is the
        /// same, so the two programs stay apart only by using different shared folders.
        /// </summary>
        public const string LocalProductFolder = "QM-Toolbox English";
        public const string SharedProductFolder = "QM-Toolbox";

        public static DataStorageSettingsStore SettingsStore() =>
            DataStorageSettingsStore.ForProduct(LocalProductFolder);

        public static DataRoot Current()
        {
            var store = SettingsStore();
            // The key combines "EN|" with this variant's settings path. Any mode other than the
            // shared folder uses the local root.
            return DataRoot.ActiveForSession("EN|" + store.FilePath,
                () =>
                {
                    var settings = store.Load();
                    return settings.Mode == DataStorageMode.Gemeinsam
                        ? DataRoot.Shared(settings.SharedFolder, SharedProductFolder)
                        : DataRoot.Local(LocalProductFolder);
                });
        }

        /// <summary>
        /// The English local root is passed as the local data of the admin service.
        /// </summary>
        public static DataStorageAdminService CreateAdminService() =>
            new DataStorageAdminService(SharedProductFolder, SettingsStore(), DataRoot.Local(LocalProductFolder));
    }
}

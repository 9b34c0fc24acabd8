namespace NationalInstruments.Skyline.TestMonitor
{
    using System;

    /// <summary>
    /// Brings stored data to LatestVersion one migration at a time. Each migration returns the
    /// version it reaches, which is recorded before the next one runs; data newer than
    /// LatestVersion is left to HandleDowngrade.
    /// </summary>
    public abstract class DataMigrationManager
    {
        public abstract int LatestVersion { get; }

        public abstract int GetCurrentVersion();

        public abstract void UpdateVersion(int version);

        public abstract Func<int> GetMigration(int version);

        public abstract void HandleDowngrade();

        public void Migrate()
        {
            var version = GetCurrentVersion();
            if (version > LatestVersion)
            {
                HandleDowngrade();
                return;
            }

            while (version < LatestVersion)
            {
                version = GetMigration(version)();
                UpdateVersion(version);
            }
        }
    }
}

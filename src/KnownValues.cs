/*
 * Fixed ids of the default rows that every primary database holds: the KnownValue rows and the
 * FileDatastore rows written by SQLiteUtils.RecreatePrimaryDatabaseTables.
 */
using System;

namespace TELRAVIK.VLM.DatabaseCommon
{
    public static class KnownValues
    {
        // KnownValue rows
        public static readonly Guid CurrentContractPeriod = new Guid("3d1f6a52-8c0e-4b7a-9e21-5f4c7d2a6b01");
        public static readonly Guid CurrentArchiveDatabase = new Guid("3d1f6a52-8c0e-4b7a-9e21-5f4c7d2a6b02");

        // FileDatastore rows
        public static readonly Guid MainConfig = new Guid("7a90c4e3-1b5d-4f28-8d63-2e0b9f4c1a01");
        public static readonly Guid VendorDaemonConfig = new Guid("7a90c4e3-1b5d-4f28-8d63-2e0b9f4c1a02");
        public static readonly Guid CurrentLicenseFile = new Guid("7a90c4e3-1b5d-4f28-8d63-2e0b9f4c1a03");
    }
}

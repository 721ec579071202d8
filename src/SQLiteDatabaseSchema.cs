/*
 * Produces the SQLite statements that create and upgrade three kinds of database (main, archive
 * and agreement) from SQL kept inside this one static class. Each CREATE TABLE text is a private
 * static property tagged with CreationSqlAttribute, and each upgrade statement comes from a
 * private static method tagged with UpdateSqlAttribute that takes the version being upgraded from.
 * The public methods pick one location flag and hand it to GetCreationSql or GetUpdateSql, which
 * find the tagged members by reflection. They keep the members whose attribute includes that
 * location, sort them by element kind and return the SQL text. Adding a table or upgrade step
 * therefore needs only a new tagged member, with no list to register it in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TELRAVIK.VLM.DatabaseCommon
{
    /// <summary>
    /// Holds no state; every call rebuilds its results from attributes on the class's own private
    /// static members.
    /// </summary>
    internal static class SQLiteDatabaseSchema
    {
        /// <summary>
        /// Marks a private static string property whose value is a creation statement;
        /// GetCreationSql only looks at properties, so putting this on anything else would have no
        /// effect.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        private sealed class CreationSqlAttribute : SqlAttribute
        {
            /// <summary>
            /// Passes both arguments straight to SqlAttribute, so this type differs from
            /// UpdateSqlAttribute only in its AttributeUsage target and its identity, which is what
            /// the reflection filters tell apart.
            /// </summary>
            public CreationSqlAttribute(DatabaseElement databaseElement, Locations locations) : base(databaseElement, locations) { }
        }

        /// <summary>
        /// Marks a private static method that takes one Version argument and returns a statement;
        /// GetUpdateSql invokes it with exactly that single argument, so a different parameter list
        /// makes reflection throw when the sequence is enumerated.
        /// </summary>
        [AttributeUsage(AttributeTargets.Method)]
        private sealed class UpdateSqlAttribute : SqlAttribute
        {
            public UpdateSqlAttribute(DatabaseElement databaseElement, Locations locations) : base(databaseElement, locations) { }
        }

        /// <summary>
        /// Base shared by both attributes, carrying the element kind used for ordering and the set
        /// of database locations the statement belongs to.
        /// </summary>
        private abstract class SqlAttribute : Attribute
        {
            /// <summary>
            /// May combine several Locations flags, such as Main | Archive | Agreement for a table
            /// that exists in all three databases.
            /// </summary>
            private readonly Locations locations;

            protected SqlAttribute(DatabaseElement databaseElement, Locations locations)
            {
                this.locations = locations;
                Element = databaseElement;
            }

            /// <summary>
            /// Only the ordering step in GetCreationSql and GetUpdateSql reads this value; it has
            /// no effect on which statements are chosen.
            /// </summary>
            public DatabaseElement Element { get; private set; }

            /// <summary>
            /// Uses HasFlag, which is true only when every bit of the argument is set, so callers
            /// pass one flag; for CheckoutCurrent (Main | Agreement), Archive gives false and Main
            /// gives true.
            /// </summary>
            public bool IsInLocation(Locations singleLocation) { return locations.HasFlag(singleLocation); }
        }

        /// <summary>
        /// Each value is a separate bit (1, 2, 4), so any combination stays distinct and HasFlag
        /// can test one database at a time.
        /// </summary>
        [Flags]
        private enum Locations
        {
            Main = 0x1,
            Archive = 0x2,
            Agreement = 0x4
        }

        /// <summary>
        /// The declared order sets the output order, because statements are sorted by this enum
        /// ascending: Table (0) before Index (1) before Property (2).
        /// </summary>
        private enum DatabaseElement
        {
            /// <summary>
            /// Sorting first means every table is created before any index or property statement
            /// that may depend on it.
            /// </summary>
            Table,
            Index,
            Property
        }

        #region Creation SQL
        /// <summary>
        /// Exists only in the agreement database.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Agreement)]
        private static string AdminInfo
        {
            get
            {
                return @"CREATE TABLE AdminInfo (
                            AdminInfo_GUID                      text PRIMARY KEY,
                            Name                                text,
                            Email                               text,
                            Phone                               text,
                            Url                                 text
                        ) STRICT";
            }
        }

        /// <summary>
        /// Created in all three databases; the UNIQUE clause makes a second insert with the same
        /// checkout, component and requested version fail unless the insert says how to handle the
        /// conflict.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string CheckoutComponent
        {
            get
            {
                return @"CREATE TABLE CheckoutComponent (
                            CheckoutComponent_GUID              text PRIMARY KEY,
                            Checkout_GUID                       text ,
                            ComponentName                       text,
                            ComponentVersionRequested           text,
                            UNIQUE (Checkout_GUID, ComponentName, ComponentVersionRequested) --This ensures we don't get duplicate data from heartbeat checkouts
                        ) STRICT";
            }
        }

        /// <summary>
        /// Main and agreement only; the UNIQUE clause allows at most one current row per user, Flex
        /// computer name and package, and an insert that omits ConfirmedCheckout stores 0.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Agreement)]
        private static string CheckoutCurrent
        {
            get
            {
                return @"CREATE TABLE CheckoutCurrent (
                            Checkout_GUID                       text PRIMARY KEY,
                            PackageName                         text,
                            PackageVersion                      text,
                            Username                            text,
                            FlexComputerName                    text,
                            ComputerName                        text,
                            CheckoutTime                        integer,
                            ConfirmedCheckout                   integer DEFAULT 0,
                            ServerSession_GUID                  text ,
                            UNIQUE (Username, FlexComputerName, PackageName)
                        ) STRICT";
            }
        }

        /// <summary>
        /// Keyed by checkout like CheckoutCurrent, but its uniqueness is per client name, package
        /// and IsUser, so a user and a computer sharing a name can each hold a row for the same
        /// package.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Agreement)]
        private static string CheckoutCurrentViaDisconnection
        {
            get
            {
                return @"CREATE TABLE CheckoutCurrentViaDisconnection (
                            Checkout_GUID                       text PRIMARY KEY,
                            PackageName                         text,
                            PackageVersion                      text,
                            ClientName                          text,
                            IsUser                              integer,
                            CheckoutTime                        integer,
                            InitialDisconnectionTime            integer,
                            ExpirationDate                      integer NULL,
                            UNIQUE (ClientName, PackageName, IsUser)
                        ) STRICT";
            }
        }

        /// <summary>
        /// Unlike CheckoutCurrent it has no UNIQUE clause beyond the key, and CheckinTime and
        /// CheckinSource may be NULL, so a row can exist before its check-in values are known.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string CheckoutDuration
        {
            get
            {
                return @"CREATE TABLE CheckoutDuration (
                            Checkout_GUID                       text PRIMARY KEY,
                            PackageName                         text,
                            PackageVersion                      text,
                            Username                            text,
                            ComputerName                        text,
                            CheckoutTime                        integer,
                            CheckoutResult                      integer,
                            CheckinTime                         integer NULL,
                            CheckinSource                       integer NULL
                        ) STRICT";
            }
        }

        /// <summary>
        /// Agreement only; ComputerId is the only column declared NULL here.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Agreement)]
        private static string Client
        {
            get
            {
                return @"CREATE TABLE Client (
                            Client_GUID                         text PRIMARY KEY,
                            ClientName                          text,
                            IsUser                              integer,
                            ComputerId                          text NULL
                        ) STRICT";
            }
        }

        /// <summary>
        /// Because SQLite treats NULLs as distinct in UNIQUE constraints, two rows with the same
        /// ContractId and a NULL ContractExpiration do not conflict; only matching non-null pairs
        /// do.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Agreement)]
        private static string ContractPeriod
        {
            get
            {
                return @"CREATE TABLE ContractPeriod (
                            ContractPeriod_GUID                 text PRIMARY KEY,
                            ContractId                          text,
                            ContractExpiration                  integer NULL,
                            InstallNewLicenseFileEvent_GUID     text,
                            UNIQUE (ContractExpiration, ContractId)
                        ) STRICT";
            }
        }

        /// <summary>
        /// Only in the main database, so archive and agreement files created from this schema never
        /// contain it.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main)]
        private static string CurrentArchivalState
        {
            get
            {
                return @"CREATE TABLE CurrentArchivalState (
                            CurrentArchivalState_GUID           text PRIMARY KEY,
                            BeginDateTime                       integer,
                            EndDateTime                         integer,
                            LastFinishedStage                   integer
                        ) STRICT";
            }
        }

        /// <summary>
        /// Agreement only; CustomFieldData refers to its rows through CustomField_GUID, though no
        /// foreign key is declared.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Agreement)]
        private static string CustomField
        {
            get
            {
                return @"CREATE TABLE CustomField (
                            CustomField_GUID                    text PRIMARY KEY,
                            Id                                  integer,
                            FieldName                           text,
                            SpecialCustomField                  integer
                        ) STRICT";
            }
        }

        /// <summary>
        /// The UNIQUE pair means each client can hold one value per custom field; a second insert
        /// for the same pair fails unless the insert handles the conflict.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Agreement)]
        private static string CustomFieldData
        {
            get
            {
                return @"CREATE TABLE CustomFieldData (
                            CustomFieldData_GUID                text PRIMARY KEY,
                            Client_GUID                         text,
                            CustomField_GUID                    text,
                            Value                               text,
                            UNIQUE (Client_GUID, CustomField_GUID)
                        ) STRICT";
            }
        }

        /// <summary>
        /// Present in every location and the only table the upgrade SQL below writes to.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string DatabaseInfo
        {
            get
            {
                return @"CREATE TABLE DatabaseInfo (
                            DatabaseInfo_GUID                   text PRIMARY KEY,
                            VlmVersion                          text,
                            OldestEndDateInDatabase             integer,
                            NewestEndDateInDatabase             integer NULL,
                            Type                                integer
                        ) STRICT";
            }
        }

        /// <summary>
        /// Its uniqueness also covers IsHomeLicense, so one client may hold two detached rows for
        /// the same package as long as they differ in that flag.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Agreement)]
        private static string DetachedPackageCurrent
        {
            get
            {
                return @"CREATE TABLE DetachedPackageCurrent (
                            DetachedPackage_GUID                text PRIMARY KEY,
                            PackageName                         text,
                            PackageVersion                      text,
                            ClientName                          text,
                            IsUser                              integer,
                            ExpirationDate                      integer NULL,
                            IsHomeLicense                       integer,
                            HostIdLockedTo                      text,
                            StartTime                           integer,
                            StartSource                         integer,
                            UNIQUE (ClientName, PackageName, IsUser, IsHomeLicense)
                        ) STRICT";
            }
        }

        /// <summary>
        /// Has the same columns as DetachedPackageCurrent plus EndTime and EndSource, with no
        /// UNIQUE clause, so repeated detach periods for the same client and package can all be
        /// stored.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string DetachedPackageDuration
        {
            get
            {
                return @"CREATE TABLE DetachedPackageDuration (
                            DetachedPackage_GUID                text PRIMARY KEY,
                            PackageName                         text,
                            PackageVersion                      text,
                            ClientName                          text,
                            IsUser                              integer,
                            ExpirationDate                      integer NULL,
                            IsHomeLicense                       integer,
                            HostIdLockedTo                      text,
                            StartTime                           integer,
                            StartSource                         integer,
                            EndTime                             integer,
                            EndSource                           integer
                        ) STRICT";
            }
        }

        /// <summary>
        /// Present in every location; it has no uniqueness rule beyond its key, so equal OriginHash
        /// values may repeat.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string ErrorEvent
        {
            get
            {
                return @"CREATE TABLE ErrorEvent (
                            ErrorEvent_GUID                     text PRIMARY KEY,
                            EventTime                           integer,
                            ErrorDump                           text,
                            OriginHash                          integer
                        ) STRICT";
            }
        }

        /// <summary>
        /// Main only; an insert that omits Contents stores the declared default instead of NULL.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main)]
        private static string FileDatastore
        {
            get
            {
                return @"CREATE TABLE FileDatastore (
                            FileDatastore_GUID                  text PRIMARY KEY,
                            Contents                            text DEFAULT '',
                            LastModified                        integer
                        ) STRICT";
            }
        }

        /// <summary>
        /// Both setting columns are nullable, so an event row can record a change to one setting
        /// and leave the other NULL.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string GlobalOverdraftChangedEvent
        {
            get
            {
                return @"CREATE TABLE GlobalOverdraftChangedEvent (
                            GlobalOverdraftChangedEvent_GUID    text PRIMARY KEY,
                            EventTime                           integer,
                            GlobalOverdraftPercentage           integer NULL,
                            IsPayAsYouGo                        integer NULL
                        ) STRICT";
            }
        }

        /// <summary>
        /// ContractPeriod.InstallNewLicenseFileEvent_GUID holds values of this table's key, with no
        /// declared foreign key.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string InstallNewLicenseFileEvent
        {
            get
            {
                return @"CREATE TABLE InstallNewLicenseFileEvent (
                            InstallNewLicenseFileEvent_GUID     text PRIMARY KEY,
                            EventTime                           integer,
                            LicenseFileContents                 text
                        ) STRICT";
            }
        }

        /// <summary>
        /// Main only, with a text key and one text value per row.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main)]
        private static string KnownValue
        {
            get
            {
                return @"CREATE TABLE KnownValue (
                            KnownValue_GUID                     text PRIMARY KEY,
                            Value                               text
                        ) STRICT";
            }
        }

        /// <summary>
        /// EndTime may be NULL, so a row can exist before its end time is known.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string LicenseCount
        {
            get
            {
                return @"CREATE TABLE LicenseCount (
                            LicenseCount_GUID                   text PRIMARY KEY,
                            PackageName                         text,
                            AgreementCount                      integer,
                            StartTime                           integer,
                            EndTime                             integer NULL
                        ) STRICT";
            }
        }

        /// <summary>
        /// UNIQUE (PackageName) allows one row per package name, and IsUser is the only nullable
        /// column.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string LicenseInfo
        {
            get
            {
                return @"CREATE TABLE LicenseInfo (
                            LicenseInfo_GUID                    text PRIMARY KEY,
                            PackageName                         text,
                            DisplayName                         text,
                            IsUser                              integer NULL,
                            IsConcurrent                        integer,
                            SerialNumber                        text,
                            UNIQUE (PackageName)
                        ) STRICT";
            }
        }

        /// <summary>
        /// Main only; it holds a file name and a newest end date for each linked database.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main)]
        private static string LinkedDatabase
        {
            get
            {
                return @"CREATE TABLE LinkedDatabase (
                            LinkedDatabase_GUID                 text PRIMARY KEY,
                            NewestEndDateInDatabase             integer,
                            Filename                            text
                        ) STRICT";
            }
        }

        /// <summary>
        /// Main only; Time is nullable, so an event row may carry no time.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main)]
        private static string Event
        {
            get
            {
                return @"CREATE TABLE Event (
                            Event_GUID                          text PRIMARY KEY,
                            Time                                integer NULL
                        ) STRICT";
            }
        }

        /// <summary>
        /// One row per client name, package and IsUser; an insert that omits IsOverdraftSeat stores
        /// 0.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Agreement)]
        private static string PermissionCurrent
        {
            get
            {
                return @"CREATE TABLE PermissionCurrent (
                            Permission_GUID                     text PRIMARY KEY,
                            PackageName                         text,
                            PackageVersion                      text,
                            ClientName                          text,
                            IsUser                              integer,
                            GrantTime                           integer,
                            GrantSource                         integer,
                            IsOverdraftSeat                     integer DEFAULT 0,
                            UNIQUE (ClientName, PackageName, IsUser)
                        ) STRICT";
            }
        }

        /// <summary>
        /// Repeats PermissionCurrent's columns and adds removal time and source, with no UNIQUE
        /// clause, so one client and package can hold many rows.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string PermissionDuration
        {
            get
            {
                return @"CREATE TABLE PermissionDuration (
                            Permission_GUID                     text PRIMARY KEY,
                            PackageName                         text,
                            PackageVersion                      text,
                            ClientName                          text,
                            IsUser                              integer,
                            GrantTime                           integer,
                            GrantSource                         integer,
                            IsOverdraftSeat                     integer,
                            RemovalTime                         integer,
                            RemovalSource                       integer
                        ) STRICT";
            }
        }

        /// <summary>
        /// Stores only a key and an event time, in every location.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string RestoredFromBackupEvent
        {
            get
            {
                return @"CREATE TABLE RestoredFromBackupEvent (
                            RestoredFromBackupEvent_GUID        text PRIMARY KEY,
                            EventTime                           integer
                        ) STRICT";
            }
        }

        /// <summary>
        /// Declares AgreementSeatDifferential as int, which a STRICT table accepts as an integer
        /// column just like the other columns declared integer.
        /// </summary>
        [CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
        private static string SeatAssignmentCount
        {
            get
            {
                return @"CREATE TABLE SeatAssignmentCount (
                            SeatAssignmentCount_GUID            text PRIMARY KEY,
                            PackageName                         text,
                            AgreementSeatDifferential           int,
                            StartTime                           integer,
                            EndTime                             integer NULL
                        ) STRICT";
            }
        }
        #endregion

        #region API
        /// <summary>
        /// The "primary" database is the Main location; the returned sequence is lazy, so
        /// reflection runs each time it is enumerated.
        /// </summary>
        public static IEnumerable<string> GetPrimaryCreationSql() { return GetCreationSql(Locations.Main); }

        /// <summary>
        /// With the current attributes this yields the tables tagged with Archive, so archive files
        /// never receive Main-only tables such as CurrentArchivalState.
        /// </summary>
        public static IEnumerable<string> GetArchiveCreationSql() { return GetCreationSql(Locations.Archive); }

        /// <summary>
        /// There is no agreement upgrade method, so agreement databases get only creation SQL from
        /// this class.
        /// </summary>
        public static IEnumerable<string> GetAgreementCreationSql() { return GetCreationSql(Locations.Agreement); }

        /// <summary>
        /// Passes updateFrom to every matching update method and keeps only the non-blank
        /// statements they return.
        /// </summary>
        public static IEnumerable<string> GetPrimaryUpgradeSql(Version updateFrom) { return GetUpdateSql(Locations.Main, updateFrom); }

        /// <summary>
        /// Uses the same update methods as the main upgrade whenever their attribute also includes
        /// Archive, as UpgradeDatabaseInfoVlmVersion does.
        /// </summary>
        public static IEnumerable<string> GetArchiveUpgradeSql(Version updateFrom) { return GetUpdateSql(Locations.Archive, updateFrom); }
        #endregion

        #region Utilities
        /// <summary>
        /// Shared by the three creation methods; singleLocation must be one flag because
        /// IsInLocation uses HasFlag.
        /// </summary>
        private static IEnumerable<string> GetCreationSql(Locations singleLocation)
        {
            // Pairs each property with each of its CreationSqlAttribute instances, filters by
            // location and orders by element kind. OrderBy is stable, so members of the same kind
            // keep the order reflection returns them in. Each getter runs with a null target
            // because the properties are static, and a value that is not a string becomes null.
            return typeof(SQLiteDatabaseSchema).GetProperties(BindingFlags.NonPublic | BindingFlags.Static)
                                               .SelectMany(property => property.GetCustomAttributes(typeof(CreationSqlAttribute), false).Cast<CreationSqlAttribute>(), (property, attribute) => new { property, attribute })
                                               .Where(p => p.attribute.IsInLocation(singleLocation))
                                               .OrderBy(p => p.attribute.Element)
                                               .Select(p => p.property.GetValue(null, null) as string);
        }

        /// <summary>
        /// Like GetCreationSql, but it works on methods and passes the caller's version to each;
        /// statements are produced only when the sequence is enumerated.
        /// </summary>
        private static IEnumerable<string> GetUpdateSql(Locations singleLocation, Version updateFrom)
        {
            // Invoke runs each tagged method with updateFrom as its only argument. A result that
            // is not a string becomes null through the as cast, and null, empty or whitespace
            // results are dropped, so a method can return a blank string to add nothing for that
            // starting version. An exception thrown inside a method reaches the caller wrapped in
            // TargetInvocationException.
            return typeof(SQLiteDatabaseSchema).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                                               .SelectMany(method => method.GetCustomAttributes(typeof(UpdateSqlAttribute), false).Cast<UpdateSqlAttribute>(), (method, attribute) => new { method, attribute })
                                               .Where(p => p.attribute.IsInLocation(singleLocation))
                                               .OrderBy(p => p.attribute.Element)
                                               .Select(p => new { p, sqlStatement = p.method.Invoke(null, new object[] { updateFrom }) as string })
                                               .Where(p => !string.IsNullOrWhiteSpace(p.sqlStatement))
                                               .Select(p => p.sqlStatement);
        }
        #endregion

        #region Update SQL

        /// <summary>
        /// Builds the statement through SQLiteUtils.FormatString with SQLiteUtils.CurrentVersion as
        /// text. upgradeFrom is not read, so every starting version gets the same statement, and
        /// with no WHERE clause it sets VlmVersion on every DatabaseInfo row. Tagging it Property
        /// sorts it after any Table or Index update steps.
        /// </summary>
        [UpdateSql(DatabaseElement.Property, Locations.Main | Locations.Archive)]
        private static string UpgradeDatabaseInfoVlmVersion(Version upgradeFrom) { return SQLiteUtils.FormatString("UPDATE DatabaseInfo SET VlmVersion = '{0}'", SQLiteUtils.CurrentVersion.ToString()); }

        #endregion
    }
}

/*
 * Holds the module id, the session key for transaction requests, and the Guid and name of each
 * global setting shared by the Dynamics actions. It also builds the list of global settings those
 * actions offer. The actions read setting values with GetGlobalSettingsValue, using the Guids
 * declared here.
 */
using Intelledox.Extension;
using System;
using System.Collections.Generic;

namespace Dynamics365Extension
{
    public static class ExtensionSettings
    {
        public static string ModuleId = "9011"; //DYN

        /// <summary>
        /// A new list is built on each call, and SortOrder runs from 0 to 5 in the order the
        /// settings appear. The defaults are strings, and each flag setting defaults to "false",
        /// which the actions read back as a bool.
        /// </summary>
        public static List<GlobalSetting> GetAvailableGlobalSettings()
        {
            return new List<GlobalSetting>
            {
                new GlobalSetting
                {
                    // Only the connection string is marked Encrypt, since connection strings
                    // commonly carry credentials. Its empty default makes each action fail until a
                    // value is set here or passed in as an input.
                    Id = globalSettingId_DefaultConnectionString,
                    Name = globalSettingName_DefaultConnectionString,
                    Encrypt = true,
                    ObfuscateDisplay = true,
                    SortOrder = 0,
                    DefaultValue = ""
                },
                new GlobalSetting
                {
                    Id = globalSettingId_ForceImpersonate,
                    Name = globalSettingName_ForceImpersonate,
                    SortOrder = 1,
                    DefaultValue = "false"
                },
                new GlobalSetting
                {
                    Id = globalSettingId_SuppressDuplicateDetection,
                    Name = globalSettingName_SuppressDuplicateDetection,
                    SortOrder = 2,
                    DefaultValue = "false"
                },
                new GlobalSetting
                {
                    Id = globalSettingId_UpdateDuplicateOnCreate,
                    Name = globalSettingName_UpdateDuplicateOnCreate,
                    SortOrder = 3,
                    DefaultValue = "false"
                },
                new GlobalSetting
                {
                    Id = globalSettingId_DefaultTransactionMode,
                    Name = globalSettingName_DefaultTransactionMode,
                    SortOrder = 4,
                    DefaultValue = "false"
                },
                new GlobalSetting
                {
                    Id = globalSettingId_DebugMode,
                    Name = globalSettingName_DebugMode,
                    SortOrder = 5,
                    DefaultValue = "false"
                }
            };
        }

        /// <summary>
        /// ExecuteTransactionAction reads an OrganizationRequestCollection from the wizard's
        /// SessionPropertyBag under this key, so any code that stores transaction requests must use
        /// the same string.
        /// </summary>
        public static string TransactionPropertyName = "D365.TxRequests";

        /// <summary>
        /// Settings are looked up by these Guids, so changing one means values stored under the old
        /// Guid are no longer read. Guid parsing ignores case, so the upper-case Guids behave like
        /// the rest.
        /// </summary>
        public static Guid globalSettingId_DefaultConnectionString = new Guid("c3d598e5-f31c-4932-a8e1-963df12f9143");
        public static string globalSettingName_DefaultConnectionString = "Default connection string";

        public static Guid globalSettingId_DebugMode = new Guid("effe86ee-1f98-406c-bf13-32ed1efc2764");
        public static string globalSettingName_DebugMode = "Debug mode [true|false]";

        public static Guid globalSettingId_UpdateDuplicateOnCreate = new Guid("F74187D3-477E-47DB-91F5-2F4BF8CAE977");
        public static string globalSettingName_UpdateDuplicateOnCreate = "Update duplicate on create [true|false]";

        public static Guid globalSettingId_SuppressDuplicateDetection = new Guid("FD0E601B-716F-404F-BF08-308C9A0E7AC0");
        public static string globalSettingName_SuppressDuplicateDetection = "Suppress duplicate detection [true|false]";

        /// <summary>
        /// When this flag is true, ExecuteTransactionAction impersonates the current interview user
        /// whenever no username input is given.
        /// </summary>
        public static Guid globalSettingId_ForceImpersonate = new Guid("4312923e-40b8-4f96-b93f-585f2311f5af");
        public static string globalSettingName_ForceImpersonate = "Force impersonate [true|false]";

        public static Guid globalSettingId_DefaultTransactionMode = new Guid("90299d0d-0d3a-4ca4-ae58-3823c8713307");
        public static string globalSettingName_DefaultTransactionMode = "Transaction Mode [true|false]";
    }
}

using System;
using System.Collections.Generic;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.RsmConsole
{
    /// <summary>
    /// Functionality to write and read MisaLix.AppSettings settings
    /// </summary>
    internal class ApplicationSettingCommands : AbstractConsoleOperation
    {
        #region Private data

        /// <summary>
        /// Set by ProcessOperationArgs and read by ExecuteOperation; false means a single "get"
        /// readback.
        /// </summary>
        private bool _setOption;
        /// <summary>
        /// Holds one entry for "get" and one per section/setting/value triple for "set".
        /// </summary>
        private readonly IList<ApplicationSetting> _appSettings = new List<ApplicationSetting>();

        #endregion

        #region Public interface

        public ApplicationSettingCommands(String[] args)
            : base(args)
        {
        }

        #endregion

        #region Public interface via AbstractConsoleOperation

        protected override void ProcessOperationArgs()
        {
            // Required: operator, section, setting [, value ]
            if (Args.Length < 4)
            {
                throw new ArgumentException(SystemMessage.Format("Not enough arguments provided"));
            }

            // Parse the operator
            if (Args[1].Equals("set", StringComparison.OrdinalIgnoreCase))
            {
                _setOption = true;
            }
            else if (Args[1].Equals("get", StringComparison.OrdinalIgnoreCase))
            {
                _setOption = false;
            }
            else
            {
                throw new ArgumentException(SystemMessage.Format("Invalid {get|set} argument operator: {0}", Args[1]));
            }

            // Verify we have the right number of arguments for the operator
            if (_setOption)
            {
                // Three arguments per setting + the operator + command
                if ((Args.Length % 3) != 2)
                {
                    throw new ArgumentException(SystemMessage.Format("Incorrect number of arguments for '{0}' option.", "set"));
                }

                // Each remaining argument group is a section, setting and value
                for (int i = 2; i < Args.Length; i += 3)
                {
                    _appSettings.Add(new ApplicationSetting(Args[i], Args[i + 1], Args[i + 2]));
                }
            }
            else
            {
                // Should not be too many args
                if (Args.Length != 4)
                {
                    throw new ArgumentException(SystemMessage.Format("Incorrect number of arguments for '{0}' option.", "get"));
                }

                // There should be just a section name and setting name
                _appSettings.Add(new ApplicationSetting(Args[2], Args[3], null)); // no value specified since this is a readback
            }
        }

        protected override void PrintOperationUsage()
        {
            Console.WriteLine("    appsettings {operator} [arguments]");
            Console.WriteLine("      where operator:");

            Console.WriteLine("\n        get: Gets a setting value from the MisaLix.AppSettings file");
            Console.WriteLine("          where arguments:");
            Console.WriteLine("            SectionName SettingName");

            Console.WriteLine("\n        set: Sets an application setting value in the MisaLix.AppSettings file");
            Console.WriteLine("          where arguments:");
            Console.WriteLine("            SectionName SettingName Value [ SectionName2 SettingName2 Value2 ...]");
        }

        /// <summary>
        /// Returns 0 on success and 1 when the setting could not be written or read, so scripts can
        /// test the exit code.
        /// </summary>
        protected override Int32 ExecuteOperation()
        {
            if (_setOption)
            {
                if (!ApplicationSetting.ModifyAppsettingValues(_appSettings, true))
                {
                    return 1;
                }
            }
            else
            {
                // There should just be one setting in the list
                string valueText = null;
                if (ApplicationSetting.TryGetAppsettingValue(_appSettings[0], out valueText))
                {
                    Console.WriteLine(valueText);
                }
                else
                {
                    return 1;
                }
            }

            return 0;
        }

        #endregion
    }
}

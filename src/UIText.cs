using System;
using System.Globalization;
using System.Resources;
using System.Text;

namespace FwUpdateUI
{
    /// <summary>
    /// A data structure for enumerating strings used by FwUpdateUI called UIText.
    /// It's main purpose is to combine hardcoded text fields into the local
    /// resource manager and to bridle any program dependency on the underlying
    /// semantics.
    /// </summary>
    static class UIText
    {
        // manager for localized text
        static ResourceManager LocRM = new ResourceManager("FwUpdateUI.Resources.UserInterfaceStrings", typeof(FwUpdateUIForm).Assembly);

        // culture used for all localized strings
        static CultureInfo culture;
        /// <summary>
        /// Sentinel file count. FileString(int) compares against it as unsigned and, on a match,
        /// fills the format with an empty string instead of a number.
        /// </summary>
        const uint INDETERMINATE = 0x11111111;

        /// <summary>
        /// ErrorString treats any errorMessageSet other than SIMPLE_MESSAGES as the advanced set.
        /// </summary>
        public const int SIMPLE_MESSAGES = 0;
        public const int ADVANCED_MESSAGES = 1;

        /// <summary>
        /// Probes on start of the application the current locale and assigns
        /// the appropriate localization.
        /// </summary>
        public static void EstablishCulture()
        {
            // Captured once, so lookups keep this culture even if the thread's culture changes
            // later. Until this runs, culture is null and ResourceManager uses the current
            // thread's UI culture.
            culture = CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// Accessor method to return strings based on the application's state.
        /// </summary>
        /// <param name="statusCode">Application state</param>
        /// <returns></returns>
        public static string StatusString(int statusCode)
        {
            // Numbers outside EnumeratedStates, such as 0 or 7, return an empty string.
            switch (statusCode)
            {
                case (int)StateManager.EnumeratedStates.TOOL_INITIALIZATION_STATE:
                    return LocRM.GetString("stateMsgToolInit", culture);
                case (int)StateManager.EnumeratedStates.FW_FILE_VALIDATION_STATE:
                    return LocRM.GetString("stateMsgFileValidation", culture);
                case (int)StateManager.EnumeratedStates.MODEM_VALIDATION_STATE:
                    return LocRM.GetString("stateMsgModemValidation", culture);
                case (int)StateManager.EnumeratedStates.MODEM_PREPARATION_STATE:
                    return LocRM.GetString("stateMsgModemPrep", culture);
                case (int)StateManager.EnumeratedStates.DOWNLOAD_PROTOCOL_CONFIG_STATE:
                    return LocRM.GetString("stateMsgConfigProt", culture);
                case (int)StateManager.EnumeratedStates.FIRMWARE_DOWNLOAD_STATE:
                    return LocRM.GetString("stateMsgFwDl", culture);
                case (int)StateManager.EnumeratedStates.MODEM_CONFIGURATION_STATE:
                    return LocRM.GetString("stateMsgModemConfig", culture);
                case (int)StateManager.EnumeratedStates.APP_MODE_RESET_STATE:
                    return LocRM.GetString("stateMsgModemReset2", culture);
                case (int)StateManager.EnumeratedStates.DOWNLOAD_VALIDATION_STATE:
                    return LocRM.GetString("stateMsgDlValidation", culture);
                case (int)StateManager.EnumeratedStates.TOOL_SHUTDOWN_STATE:
                    return LocRM.GetString("stateMsgToolShutdown", culture);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Accessor method to return error code-dependent strings.
        /// </summary>
        /// <param name="statusCode">Application state to enable state inference</param>
        /// <param name="errorCode">Error code supplying failure code</param>
        /// <param name="errorMessageSet">Switch determining which encoding to return</param>
        /// <returns></returns>
        public static string ErrorString(int statusCode, int errorCode, int errorMessageSet)
        {
            // Simple set: short messages, with the code shown only in the generic errMsgSimpleUI
            // text.
            if (errorMessageSet == SIMPLE_MESSAGES)
            {
                switch (errorCode)
                {
                    // Codes 7, 12 and 13 have fixed messages whatever the state.
                    case 7:
                        return LocRM.GetString("errMsgLowBattery", culture);
                    // 12 returns the reboot text without the code in both sets.
                    case 12:
                        return LocRM.GetString("rebootMsg", culture);
                    case 13:
                        return LocRM.GetString("errMsgUnrecError", culture);
                    default:
                        return string.Format(LocRM.GetString("errMsgSimpleUI", culture), errorCode);
                }
            }
            else
            {
                // Advanced set: errFormatString joins a message and the code, so every result
                // except code 12 includes the number.
                switch (errorCode)
                {
                    case 7:
                        return  string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgLowBattery", culture), errorCode);
                    case 12:
                        return LocRM.GetString("rebootMsg", culture);
                    case 13:
                        return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgUnrecError", culture), errorCode);
                    default:
                        // Return state-dependent error messages.
                        switch (statusCode)
                        {
                            case (int)StateManager.EnumeratedStates.TOOL_INITIALIZATION_STATE:
                                return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgToolInit", culture), errorCode);
                            case (int)StateManager.EnumeratedStates.FW_FILE_VALIDATION_STATE:
                                return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgInvalidImg", culture), errorCode);
                            case (int)StateManager.EnumeratedStates.MODEM_VALIDATION_STATE:
                                return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgModemComm", culture), errorCode);
                            case (int)StateManager.EnumeratedStates.MODEM_PREPARATION_STATE:
                                return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgDlModeReset", culture), errorCode);
                            case (int)StateManager.EnumeratedStates.DOWNLOAD_PROTOCOL_CONFIG_STATE:
                                return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgProtInit", culture), errorCode);
                            case (int)StateManager.EnumeratedStates.FIRMWARE_DOWNLOAD_STATE:
                                return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgFwDl", culture), errorCode);
                            case (int)StateManager.EnumeratedStates.MODEM_CONFIGURATION_STATE:
                                return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgFwFlash", culture), errorCode);
                            case (int)StateManager.EnumeratedStates.APP_MODE_RESET_STATE:
                                return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgAppModeReset", culture), errorCode);
                            case (int)StateManager.EnumeratedStates.DOWNLOAD_VALIDATION_STATE:
                                return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgDlValidation", culture), errorCode);
                            default:
                                return string.Format(LocRM.GetString("errFormatString", culture), LocRM.GetString("errMsgUnknown", culture), errorCode);
                        }
                }
            }
        }

        /// <summary>
        /// Method to return a numerator to denominator over the size of the firmware download.
        /// </summary>
        /// <param name="currentBytes"></param>
        /// <param name="totalBytes"></param>
        /// <returns></returns>
        public static string BytesString(int currentBytes, int totalBytes)
        {
            // Arguments go in the order current, then total, filling the resource's {0} and {1}.
            return string.Format(LocRM.GetString("bytesFormatString", culture), currentBytes, totalBytes);
        }

        /// <summary>
        /// Generates a string to display the progress of indexing the components that must be updated.
        /// Overloaded methods depends on whether a progress string is available and whether the size is known.
        /// </summary>
        /// <param name="fileCount"></param>
        /// <returns>Formatted string labeling number of files that have been validated.</returns>
        public static string FileString(int fileCount)
        {
            // The cast makes the comparison unsigned to match the uint sentinel.
            if ((uint)fileCount == INDETERMINATE)
                return FileString();
            return string.Format(LocRM.GetString("fileFormatString", culture), fileCount);
        }

        /// <summary>
        /// Generates a string to display the progress of indexing the components that must be updated.
        /// Overloaded methods depends on whether a progress string is available and whether the size is known.
        /// </summary>
        /// <returns>Formatted string labeling number of files that have been validated.</returns>
        public static string FileString()
        {
            // Same format with an empty argument, used for the sentinel case.
            return string.Format(LocRM.GetString("fileFormatString", culture), string.Empty);
        }

        /// <summary>
        /// Method to return a version of the formatted percentage string.
        /// </summary>
        /// <param name="percent"></param>
        /// <returns></returns>
        public static string TitleString(int percent)
        {
            return string.Format(LocRM.GetString("titleFormatString", culture), percent);
        }

        /// <summary>
        /// Formats an end-of-state string that describes the rate at which the modem was able to download
        /// the firmware.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="milliSeconds"></param>
        /// <returns></returns>
        public static string DownloadTimeString(int bytes, int milliSeconds)
        {
            // Integer division truncates: 2999 ms shows as 2 seconds, and anything under 1000 ms
            // as 0.
            return string.Format(LocRM.GetString("dlTimeFormatString", culture), bytes, milliSeconds/1000);
        }

        /// <summary>
        /// Formats an end-of-state string relaying how long the utility took to complete the given device.
        /// </summary>
        /// <param name="milliSeconds"></param>
        /// <returns></returns>
        public static string ResultsString(int milliSeconds)
        {
            // Truncated to whole seconds, as in DownloadTimeString.
            return string.Format(LocRM.GetString("resultsFormatString", culture), milliSeconds/1000);
        }

        /// <summary>
        /// Returns locale string indicating that at least one process is not running.
        /// </summary>
        /// <returns></returns>
        public static string FdtCrashString()
        {
            // string.Format still parses the resource text with no arguments, so any literal
            // braces in it must be doubled.
            return string.Format(LocRM.GetString("fdtCrashMsg", culture));
        }

        /// <summary>
        /// Returns locale-dependent classnames.
        /// </summary>
        /// <returns></returns>
        public static string FwDlUINameString()
        {
            return string.Format(LocRM.GetString("fwUIName", culture));
        }

        /// <summary>
        /// Return a locale-dependent string for the simple UI's title.
        /// </summary>
        /// <returns>String</returns>
        public static string SimpleUITitleString()
        {
            return LocRM.GetString("simpleUITitleString", culture);
        }

        /// <summary>
        /// Return a locale-dependent string for the simple UI's body text.
        /// </summary>
        /// <returns>String</returns>
        public static string SimpleUITextString(int percent)
        {
            return String.Format(LocRM.GetString("simpleUITextFormatString", culture), percent);
        }

        /// <summary>
        /// Return a locale-dependent string for the simple UI's success code.
        /// </summary>
        /// <returns>String</returns>
        public static string SimpleUISuccessString()
        {
            return LocRM.GetString("simpleUISuccessString", culture);
        }

        /// <summary>
        /// Get's locale support for checkbox's on this toolbox's form.
        /// </summary>
        /// <returns></returns>
        public static string LeaveOpenCheckboxString()
        {
            return LocRM.GetString("leaveOpenCheckboxText", culture);
        }

        /// <summary>
        /// Returns the default string that is displayed over the shutdown background image
        /// </summary>
        /// <returns></returns>
        public static string ShutdownScreenString()
        {
            return LocRM.GetString("shutdownScreenMsg", culture);
        }

        /// <summary>
        /// Returns a statement that the user has approved of a required restart.
        /// </summary>
        /// <returns></returns>
        public static string PowerRequestReasonString()
        {
            return LocRM.GetString("powerRequestReason", culture);
        }

    }
}

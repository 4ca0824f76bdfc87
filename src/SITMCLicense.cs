/*
 * Queries and consumes licences on a management server through GarroviaApiLibrary, with connection
 * settings from SITSettings.GetMCSettings, which also receives any explicit address, user and
 * password arguments. Each method first returns the settings error as an int when the settings
 * have one, then calls the library with product type GarroviaOptical and the given product id. A
 * non-negative library result is mapped to 200, and for some product names the settings that
 * worked are saved to the registry; negative results are returned unchanged.
 */
namespace VeldaFen
{
    using System;

    class SITMCLicense
    {
        private static SITLog sitLog = SITLog.Instance;

        /// <summary>
        /// On success unRemainingLicenses receives the library result and 200 is returned; on any
        /// failure it stays 0.
        /// </summary>
        public static int GetRemainingLicensesFromMC(string strProductName, int nProductId, ref UInt32 unRemainingLicenses, string mcAddress = null, string mcUsername = null, string mcPassword = null)
        {
            // gets the number of remaining licenses in Garrovia Light/Garrovia Drive Eraser
            unRemainingLicenses = 0;

            SITSettings.MCSettings Settings = SITSettings.GetMCSettings(strProductName, mcAddress, mcUsername, mcPassword);

            // A settings error ends the call before any server request, so the error enum value
            // becomes the return code.
            if (Settings.error != SITSettings.MCSettingsError.NONE)
            {
                string strErrorCodeDescription = Settings.GetErrorDescription();
                return (int)Settings.error;
            }

            // The MC API product type is always GarroviaOptical; nProductId selects the licence.
            int result = GarroviaApiLibrary.getMcRemainingLicenses((uint)MCAPI_ProductType.GarroviaOptical, Settings.GetServerAddress(), Settings.strUsername, Settings.strPassword, (uint)nProductId);
            if (result >= 0)
            {
                unRemainingLicenses = (uint)result;
                result = 200;
                // save settings for File Eraser in Registry

                if (strProductName.StartsWith("Garrovia File Eraser"))
                {
                    // Only product names starting with "Garrovia File Eraser" store the settings
                    // that just worked.
                    SITProductSettings.SaveMCSettingsToRegistry(Settings, strProductName);
                }
            }
            
            return result;
        }

        public static int ConsumeLicensesFromMC(string strProductName, int nProductId, UInt32 unNumberLicenses, string mcAddress = null, string mcUsername = null, string mcPassword = null)
        {
            // consumes licenses in Garrovia Light/Garrovia Drive Eraser
            // returns 200 if success or error code if not

            SITSettings.MCSettings Settings = SITSettings.GetMCSettings(strProductName, mcAddress, mcUsername, mcPassword);

            if (Settings.error != SITSettings.MCSettingsError.NONE)
            {
                string strErrorCodeDescription = Settings.GetErrorDescription();
                return (int)Settings.error;
            }

            int result = GarroviaApiLibrary.consumeLicense((uint)MCAPI_ProductType.GarroviaOptical, Settings.GetServerAddress(), Settings.strUsername, Settings.strPassword, (uint)nProductId, unNumberLicenses);
            if (result >= 0)
            {
                result = 200;
                // save settings for File Eraser in Registry

                if (strProductName.StartsWith("Garrovia File Eraser") || (strProductName.StartsWith("Garrovia Removable Media Eraser") && nProductId == 11))
                {
                    // Settings are also saved for "Garrovia Removable Media Eraser" names, but
                    // only with product id 11.
                    SITProductSettings.SaveMCSettingsToRegistry(Settings, strProductName);
                }
            }

            return result;
        }

        public static int GetExpirationDateFromMC(string strProductName, int nProductId, ref string strExpireDate, string mcAddress = null, string mcUsername = null, string mcPassword = null)
        {
            // Cleared first, so a failed call leaves an empty string.
            strExpireDate = "";
            SITSettings.MCSettings Settings = SITSettings.GetMCSettings(strProductName, mcAddress, mcUsername, mcPassword);

            if (Settings.error != SITSettings.MCSettingsError.NONE)
            {
                string strErrorCodeDescription = Settings.GetErrorDescription();
                return (int)Settings.error;
            }

            long result = GarroviaApiLibrary.getMcLicenseExpiration((uint)MCAPI_ProductType.GarroviaOptical, Settings.GetServerAddress(), Settings.strUsername, Settings.strPassword, (uint)nProductId);
            if (result >= 0)
            {
                DateTime dt = new DateTime(1970, 1, 1);
                // The result is taken as seconds since 1970-01-01, e.g. 86400 gives 1970-01-02,
                // and is then formatted by SITDateFunctions.
                dt = dt.AddSeconds(result);
                strExpireDate = SITDateFunctions.GetDateTimeAsString(dt);
                result = 200;
                // save settings for File Eraser in Registry
                if (strProductName.StartsWith("Garrovia File Eraser"))
                {
                    SITProductSettings.SaveMCSettingsToRegistry(Settings, strProductName);
                }
            }

            // result is a long: after success it is 200, otherwise it is the negative library
            // value cast to int.
            return (int)result;
        }

        public static int GetMCServerTime(string strProductName, ref string strResponse)
        {
            strResponse = "";
            SITSettings.MCSettings Settings = SITSettings.GetMCSettings(strProductName, null, null, null);

            if (Settings.error != SITSettings.MCSettingsError.NONE)
            {
                string strErrorCodeDescription = Settings.GetErrorDescription();
                return (int)Settings.error;
            }

            // Only the server address is used here. The timestamp is returned as decimal text in
            // strResponse, with code 200.
            long result = GarroviaApiLibrary.getMcTimestamp((uint)MCAPI_ProductType.GarroviaOptical, Settings.GetServerAddress());
            if (result >= 0)
            {
                strResponse = result.ToString();
                result = 200;
            }

            return (int)result;
        }

        /// <summary>
        /// Returns the settings error description, or an empty string when the product's settings
        /// have no error; it makes no server call.
        /// </summary>
        public static string GetMCErrorMessage(string strProductName)
        {
            string strErrorCodeDescription = "";
            SITSettings.MCSettings Settings = SITSettings.GetMCSettings(strProductName, null, null, null);

            if (Settings.error != SITSettings.MCSettingsError.NONE)
            {
                strErrorCodeDescription = Settings.GetErrorDescription();
            }

            return strErrorCodeDescription;
        }
    }
}

/*
 * Wraps the GarroviaApiLibrary calls for the local HASP licence key and logs each call and its
 * result at level 2. Most methods start from -1 and return it, after logging the exception, when
 * the library call throws; GetLDK has no catch, so its exceptions reach the caller. Expiration
 * values are taken as seconds since 1970-01-01.
 */
namespace VeldaFen
{
    using System;

    class SITLocalHASP
    {
        /// <summary>
        /// Shared log singleton; rows at level 2 are written only when the configured log level is
        /// 2 or higher.
        /// </summary>
        private SITLog sitLog = SITLog.Instance;

        /// <summary>
        /// Get remaining licenses from local HASP
        /// </summary>
        /// <see cref="MCAPI_ProductType">ProductType</see>
        public int GetRemainingLicensesFromLocalHASP(uint licenseType)
        {
            int ret = -1;

            try
            {
                ret = GarroviaApiLibrary.getHaspRemainingLicenses(licenseType);
                sitLog.AddLogRow(2, "GetRemainingLicensesFromLocalHASP Productid: " + licenseType.ToString() + " result: " + ret.ToString());
            }
            catch (Exception ex)
            {
                sitLog.AddLogRow(2, "GetRemainingLicensesFromLocalHASP exception: " + ex.ToString());
            }

            return ret;
        }

        public bool GetLDK()
        {
            bool ret = false;

            ret = GarroviaApiLibrary.getLDK();
            sitLog.AddLogRow(2, "GetLDK result: " + (ret ? "true" : "false"));

            return ret;
        }

        /// <summary>
        /// Consume licenses from local HASP
        /// </summary>
        /// <see cref="MCAPI_ProductType">ProductType</see>
        public int ConsumeLicensesFromLocalHASP(uint licenseType, uint amount)
        {
            int ret = -1;

            try
            {
                // The expiration is checked before consuming. A result of 0 or less skips
                // consumption and is returned as it is.
                ret = GarroviaApiLibrary.getHaspLicenseExpiration(licenseType);
                sitLog.AddLogRow(2, "ConsumeLicensesFromLocalHASP Productid: " + licenseType.ToString() + " result: " + ret.ToString());

                if (ret > 0)
                {
                    DateTime dt = new DateTime(1970, 1, 1);
                    // E.g. 86400 becomes 1970-01-02. A date earlier than the local current time
                    // counts as expired and returns -100 without consuming.
                    dt = dt.AddSeconds(ret);
                    if (dt < DateTime.Now)
                    {
                        return -100;    // expired
                    }

                    // ret is replaced by the consume result, which is what the caller receives.
                    ret = GarroviaApiLibrary.consumeHaspLicense(licenseType, amount);
                    sitLog.AddLogRow(2, "ConsumeLicensesFromLocalHASP Productid: " + licenseType.ToString() + " amount: " + amount.ToString() + " result: " + ret.ToString());
                }

            }
            catch (Exception ex)
            {
                sitLog.AddLogRow(2, "ConsumeLicensesFromLocalHASP exception: " + ex.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Get expire date from local HASP
        /// </summary>
        /// <param name="licenseType">
        /// License product type
        /// </param>
        public int GetExpirationDateFromLocalHASP(uint licenseType, ref string strExpireDate)
        {
            int ret = -1;

            try
            {
                ret = GarroviaApiLibrary.getHaspLicenseExpiration(licenseType);
                sitLog.AddLogRow(2, "GetExpirationDateFromLocalHASP Productid: " + licenseType.ToString() + " result: " + ret.ToString());

                // strExpireDate is set only for a positive result; otherwise it keeps the caller's
                // value.
                if (ret > 0)
                {
                    DateTime dt = new DateTime(1970, 1, 1);
                    dt = dt.AddSeconds(ret);
                    strExpireDate = SITDateFunctions.GetDateTimeAsString(dt);
                }
            }
            catch (Exception ex)
            {
                sitLog.AddLogRow(2, "GetExpirationDateFromLocalHASP exception: " + ex.ToString());
            }

            return ret;
        }

        public int updateLocalHasp(string activationKey)
        {
            int ret = -1;

            try
            {
                // The activation key is passed unchanged, and the library's result, or -1 on an
                // exception, is returned.
                ret = GarroviaApiLibrary.updateHasp(activationKey);
                sitLog.AddLogRow(2, "updateLocalHasp result: " + ret.ToString());
            }
            catch (Exception ex)
            {
                sitLog.AddLogRow(2, "updateLocalHasp exception: " + ex.ToString());
            }

            return ret;
        }

    }
}

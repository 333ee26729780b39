/*
 * Decrypts a pipe-delimited license key and turns it into a license type, a product description,
 * or a full LicenseResult for the caller's request. GetLicenseType and
 * GetLicenseProductDisplayName each read only one or two fields of the decrypted key. CheckLicense
 * returns a fixed valid result when the CRM runs offline, and otherwise hands off to
 * CheckLicenseAllUserPossible. That method handles trial mode, decryption with a fallback, the CRM
 * version gate, per-type field parsing, expiry dates, business unit and product checks, seat
 * counts and read-only and per-user access, then settles the final state. Each method writes debug
 * output only while Debugger.DebuggingIsActive, and CheckLicenseAllUserPossible also writes back
 * into the caller's LicenseRequiredInformation.
 */
using System;
using System.Linq;

using Storage.CrmDataProvider;
using Storage.CrmDataProvider.PerfectCoding;
using Storage.CrmDataProvider.Helper;
using Storage.CrmDataProvider.Titan.Settings;

namespace Storage.CrmDataProvider.Licensing
{
    /// <summary>
    /// Stateless holder of static license checks. Every result comes from the request object, the
    /// key fields and the clock.
    /// </summary>
    public sealed class LicenseValidation
    {
        #region Public Methods
        [MethodName("GetLicenseType")]
        public static LicenseResult.eLicenseType GetLicenseType(LicenseRequiredInformation inInfoContainer, IDebugger inDebug = null)
        {
            // The debugger is created only while debugging is active. It uses the passed-in
            // debugger if there is one, then the plugin passthrough, then the user debugger. Every
            // later log call checks that debugMgr is not null.
            IDebugger debugMgr = null;
            if (Debugger.DebuggingIsActive)
                debugMgr = inDebug ?? (inInfoContainer.IDebugDataExtensionBasePassthrough != null ? Debugger.PluginDebuggerNoSandbox(inInfoContainer.IDebugDataExtensionBasePassthrough).StartMemberDebugging(nameof(GetLicenseType), null) : Debugger.UserDebugger.StartMemberDebugging(nameof(GetLicenseType), null));
            LicenseResult.eLicenseType lret;
            String debugExitParameter = string.Empty;
            // perSite is the default. A type field that matches none of the case labels below
            // leaves the result as perSite rather than throwing.
            lret = LicenseResult.eLicenseType.perSite;
            try
            {
                // The key is decrypted before anything else. A decryption failure goes to the
                // catch below, where it is logged and rethrown to the caller.
                String lDecryptedLKey = LicenseCryptography.DecryptData7DF(inInfoContainer.LicenseKey);
                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("InLicenseKey - " + inInfoContainer.LicenseKey);
                String[] lParts = lDecryptedLKey.Split('|');
                if (lParts.Length < 5)
                    throw new ArgumentException("InLicenseKey error - ");
                // Field 5 of the decrypted key carries the license model. It is lowercased so
                // that, for example, "PER_USER" and "per_user" both match.
                String lPart6 = lParts[5].ToLower();
                switch (lPart6)
                {
                    case "per_site":
                        {
                            if (Debugger.DebuggingIsActive && debugMgr != null)
                                debugMgr.Information("Lizenztyp: per_site");
                            lret = LicenseResult.eLicenseType.perSite;
                            break;
                        }
                    case "per_site_iro":
                        {
                            if (Debugger.DebuggingIsActive && debugMgr != null)
                                debugMgr.Information("Lizenztyp: per_siteIRO");
                            lret = LicenseResult.eLicenseType.perSiteIgnoreReadOnly;
                            break;
                        }
                    case "per_device":
                        {
                            if (Debugger.DebuggingIsActive && debugMgr != null)
                                debugMgr.Information("Lizenztyp: per_device");
                            lret = LicenseResult.eLicenseType.perDevice;
                            break;
                        }
                    case "per_user":
                        {
                            if (Debugger.DebuggingIsActive && debugMgr != null)
                                debugMgr.Information("Lizenztyp: per_user");
                            lret = LicenseResult.eLicenseType.perUser;
                            break;
                        }
                }
                // The exit text is built only here, on the success path. After an exception the
                // finally block stops debugging with an empty exit text.
                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugExitParameter = "Returned licenseResult: " + lret.ToString();
                return lret;
            }
            catch (Exception ex)
            {
                // Logs the exception and every inner exception down the chain, and stores the
                // outer one on the debugger so later code can read it after the rethrow.
                if (Debugger.DebuggingIsActive && debugMgr != null)
                {
                    debugMgr.Error(ex);
                    for (Exception e = ex.InnerException; e != null; e = e.InnerException)
                        debugMgr.InnerError(e);
                    debugMgr.LastException = ex;
                }
                throw ex;
            }
            finally
            {
                // Runs on success and on failure alike, so every StartMemberDebugging above has a
                // matching stop.
                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.StopMemberDebugging(debugExitParameter);
            }
        }

        /// <summary>
        /// Returns (product enum, display name, field 2 of the key), where field 2 is the same
        /// field CheckLicenseAllUserPossible treats as the granted business unit.
        /// </summary>
        public static Tuple<eProduct, String, String> GetLicenseProductDisplayName(
            String inLicenseKey, IDebugger inDebug = null)
        {
            IDebugger debugMgr = null;
            if (Debugger.DebuggingIsActive)
                debugMgr = inDebug ?? Debugger.UserDebugger.StartMemberDebugging(nameof(GetLicenseProductDisplayName), null);
            // This is the fallback result. If the key has too few fields, or its product name is
            // not mapped in SettingsEntity.ProductLicenseNames, the caller gets (Undefined, null,
            // null).
            Tuple<eProduct, string, string> output = new Tuple<eProduct, string, string>(eProduct.Undefined, null, null);
            String debugExitParameter = string.Empty;
            try
            {
                var sPart = LicenseCryptography.DecryptData7DF(inLicenseKey).Split('|');

                // At least six fields are required here, as opposed to the seven
                // CheckLicenseAllUserPossible demands.
                if (sPart.Length > 5)
                {
                    // Enum.Parse is case-sensitive and throws ArgumentException for a name not in
                    // eLicenseNames. That exception is logged and rethrown below rather than
                    // mapped to Undefined.
                    var licenseProductName = (eLicenseNames)Enum.Parse(typeof(eLicenseNames), sPart[0]);

                    if (SettingsEntity.ProductLicenseNames.Values.Contains(licenseProductName))
                    {
                        // ProductLicenseNames maps product to license name, so this is a reverse
                        // lookup. The Contains check above guarantees a match, so FirstOrDefault
                        // never falls back to a default pair. If several products share a license
                        // name, the first one in enumeration order wins.
                        var product = SettingsEntity.ProductLicenseNames
                            .Where(x => x.Value == licenseProductName)
                            .FirstOrDefault().Key;
                        output = new Tuple<eProduct, string, string>(product,
                            SettingsEntity.GetProductDisplayNameFromProductEnum(product), sPart[2]);

                    }
                }
                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugExitParameter = "Returned tuple: " + output.ToString();
                return output;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugMgr != null)
                {
                    debugMgr.Error(ex);
                    for (Exception e = ex.InnerException; e != null; e = e.InnerException)
                        debugMgr.InnerError(e);
                    debugMgr.LastException = ex;
                }
                throw ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.StopMemberDebugging(debugExitParameter);
            }
        }

        /// <summary>
        /// Public entry point. It logs only through the debugger passed in and never builds one
        /// itself, unlike the other methods.
        /// </summary>
        public static LicenseResult CheckLicense(LicenseRequiredInformation inInfoContainer, Boolean useADIdentification, IDebugger debug)
        {
            if (debug != null)
                debug.Information("Start CheckLicense");

            // When the CRM runs offline, no key is decrypted at all. The caller gets a valid
            // perSite result whose BU, key and product name are all the literal "OFFLINE", and the
            // request object passed in is ignored.
            if (InitParameters.IsCrmOffline)
            {
                if (debug != null)
                    debug.Information("Setting a result for an offline scenario");

                var result = new LicenseResult();
                var requestInfo = new LicenseRequiredInformation();
                requestInfo.RequiredLicensedBUFriendlyName = "OFFLINE";
                requestInfo.LicenseKey = "OFFLINE";
                requestInfo.ProductName = "OFFLINE";
                result.LicenseRequestInfo = requestInfo;
                result.LicenseType = LicenseResult.eLicenseType.perSite;
                result.GrantedLicensedBUFriendlyName = requestInfo.RequiredLicensedBUFriendlyName;
                result.LicenseKey = requestInfo.LicenseKey;
                result.ProductName = requestInfo.ProductName;
                result.LicenseState = LicenseResult.eLicenseStates.valid;
                return result;
            }

            if (debug != null)
                debug.Information("Calling CheckLicenseAllUserPossible");

            return CheckLicenseAllUserPossible(inInfoContainer, useADIdentification, debug);
        }

        /// <summary>
        /// Builds the complete LicenseResult. Early returns cover trial mode, undecryptable keys, a
        /// CRM version mismatch, expiry and offline CRM. Otherwise every check from the BU check
        /// onward can mark the result invalid and append a message, and the state is resolved at
        /// the end. On an exception it rethrows or returns null, depending on
        /// Debugger.ThrowOnException.
        /// </summary>
        [MethodName("CheckLicenseAllUserPossible")]
        static LicenseResult CheckLicenseAllUserPossible(LicenseRequiredInformation inInfoContainer, Boolean useADIdentification, IDebugger inDebug)
        {
            IDebugger debugMgr = null;
            if (Debugger.DebuggingIsActive)
                debugMgr = inDebug ?? (inInfoContainer.IDebugDataExtensionBasePassthrough != null ? Debugger.PluginDebuggerNoSandbox(inInfoContainer.IDebugDataExtensionBasePassthrough).StartMemberDebugging(nameof(CheckLicenseAllUserPossible), null) : Debugger.UserDebugger.StartMemberDebugging(nameof(CheckLicenseAllUserPossible), null));
            // retVal is created before the try so that the finally block can log its state and
            // message even when an exception interrupts the checks.
            LicenseResult retVal = new LicenseResult();
            try
            {
                String[] lPart;
                // Appending null to null yields an empty string in C#, so LicenseMessage is
                // non-null from here on. Later += and StartsWith calls depend on that.
                retVal.LicenseMessage += inInfoContainer.JsonLicenseMessage;
                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("LicenseResult content ");
                retVal.LicenseRequestInfo = inInfoContainer;
                retVal.LicenseType = LicenseResult.eLicenseType.perSite;
                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("inInfoContainer set");
                if (inInfoContainer == null && Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("inInfoContainer == null!");

                // The granted values start as copies of the requested ones. The key-based path
                // then overwrites GrantedLicensedBU with field 2 and sets ProductName again only
                // on a mismatch.
                retVal.GrantedLicensedBUFriendlyName = inInfoContainer.RequiredLicensedBUFriendlyName;
                retVal.LicenseKey = inInfoContainer.LicenseKey;
                retVal.ProductName = inInfoContainer.ProductName;

                // These assignments replace any JSON message copied in above rather than appending
                // to it. They only record the message; the state is not set here, and a version
                // below 7 is not rejected at this point.
                if (inInfoContainer.CrmVersion == null)
                    retVal.LicenseMessage = "Cannot identifiy CRM version. ";
                else if (inInfoContainer.CrmVersion != null &&
                    inInfoContainer.CrmVersion.Major < 7)
                    retVal.LicenseMessage = "CRM Version does not fit - Found: " + inInfoContainer.CrmVersion.ToString() + " - Needed: 7 or above. ";

                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("23.09.2013 - PerSiteLicence, PerSiteLicencesIRO set: " + inInfoContainer.RequiredPerSiteLicences + "/" + inInfoContainer.RequiredNumberOfReadOnlyLicences);
                // An empty key, or the text "no license key" in any casing, puts the result in
                // trial mode. Every required count is granted as requested.
                if ((String.IsNullOrEmpty(inInfoContainer.LicenseKey) ||
                    (inInfoContainer.LicenseKey.ToLower() == "no license key")))
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("Trial mode");
                    retVal.GrantedLicensedBU = inInfoContainer.RequiredLicensedBU;
                    retVal.GrantedNumberOfReadOnlyLicences = inInfoContainer.RequiredNumberOfReadOnlyLicences;
                    retVal.GrantedPerDeviceLicences = inInfoContainer.RequiredPerDeviceLicences;
                    retVal.GrantedPerSiteLicences = inInfoContainer.RequiredPerSiteLicences;
                    retVal.GrantedPerUserLicences = inInfoContainer.RequiredPerUserLicences;
                    retVal.LicenseState = LicenseResult.eLicenseStates.trial;
                    // The trial lasts 14 days from the application directory timestamp. For
                    // example, a timestamp 10 days ago gives an end 4 days from now, so the trial
                    // is still active.
                    retVal.ApplicationDirectoryTS = inInfoContainer.ApplicationDirectoryTS.AddDays(14);

                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("Licensing trial lockout timer checking...");

                    if (retVal.ApplicationDirectoryTS < DateTime.Now)
                    {
                        if (Debugger.DebuggingIsActive && debugMgr != null)
                            debugMgr.Information("Trial expired.");
                        // The product named by eLicenseNames.AttachmentExtractorFive is exempt
                        // from trial expiry. It keeps the trial state even after the 14 days have
                        // passed.
                        if (retVal.LicenseRequestInfo.ProductName != eLicenseNames.AttachmentExtractorFive.ToString())
                        {
                            retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                            retVal.TrialExpired = true;
                            retVal.LicenseMessage = "Trial period expired ...";
                        }
                    }
                    else
                    {
                        if (Debugger.DebuggingIsActive)
                            debugMgr.Information("Trial still active");
                        retVal.TrialExpired = false;
                    }

                    return retVal;
                }

                // The key path keeps the directory timestamp unchanged. Only the trial path adds
                // the 14 days.
                retVal.ApplicationDirectoryTS = inInfoContainer.ApplicationDirectoryTS;
                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("Decrypting License Key");
                String decryptedLicenecString = null;
                try
                {
                    // This is the primary decryption. A result with fewer than seven '|' fields is
                    // treated the same as a failure: the string is set back to null and the
                    // fallback below is tried.
                    decryptedLicenecString = LicenseCryptography.DecryptData7DF(inInfoContainer.LicenseKey);
                    try
                    {
                        // Reading LicenseCryptography.LastException is wrapped in an empty catch
                        // so that logging can never abort decryption.
                        if (LicenseCryptography.LastException != null && Debugger.DebuggingIsActive && debugMgr != null)
                            debugMgr.Error("LicenseCryptography had an exception: ", LicenseCryptography.LastException);
                    }
                    catch { }
                    if (decryptedLicenecString.Split(new Char[] { '|' }).Length < 7)
                    {
                        decryptedLicenecString = null;
                        throw new ArgumentException("InLicenseKey - ");
                    }
                }
                catch (Exception exDecryptData)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Error("LicenseCryptography.DecryptData7df fehlgeschlagen", exDecryptData);
                }
                // This is the fallback decryption. If it yields any non-null string, the key is
                // treated as an older format and rejected as invalid with an upgrade message. Its
                // fields are never parsed.
                if (decryptedLicenecString == null)
                {
                    try
                    {
                        decryptedLicenecString = LicenseCryptography.DecryptData7DD(inInfoContainer.LicenseKey);
                        if (decryptedLicenecString != null)
                        {
                            retVal.LicenseMessage = "Please update your ALVORIA.Offline Version to the newest available. Support for older licenses ended 12/31/2015";
                            retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                            return retVal;
                        }
                    }
                    catch (Exception exDecryptData)
                    {
                        if (Debugger.DebuggingIsActive && debugMgr != null)
                            debugMgr.Error("LicenseCryptography.DecryptData7df fehlgeschlagen", exDecryptData);
                    }
                }
                // Neither decryption produced a usable string, so the result is invalid with a
                // generic message.
                if (decryptedLicenecString == null)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("Failed to use decrypted license key");
                    retVal.LicenseMessage = "No valid license may be found.";
                    retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                    try
                    {
                        // A key not starting with '#' in an environment where
                        // LicenseCryptography.FIPSComplianceRequired is set gets an extra FIPS
                        // note. Any exception from this check is swallowed so the invalid result
                        // is still returned.
                        if (inInfoContainer.LicenseKey[0] != '#' && LicenseCryptography.FIPSComplianceRequired)
                        {
                            if (Debugger.DebuggingIsActive && debugMgr != null)
                                debugMgr.Information("Environment requires FIPS compliance, non FIPS compliant license given.");
                            retVal.LicenseMessage += " FIPS compliance required, non FIPS compliant license given.";
                        }
                    }
                    catch { }
                    return retVal;
                }

                // An empty decrypted string is rejected as invalid without adding any message.
                if (String.IsNullOrEmpty(decryptedLicenecString))
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("No license key selected");
                    retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                    return retVal;
                }
                // Field layout as this method reads it: 0 product name, 1 licence count, 2
                // business unit, 3 maintenance date, 4 license expiration date, 5 license model, 6
                // read-only count, and 7, when present, the required CRM major version.
                lPart = decryptedLicenecString.Split('|');
                if (lPart.Length < 5)
                    throw new ArgumentException("InLicenseKey error - ");

                #region Check CRM Version

                // The CRM version gate applies only when SubscriptionNumber is false. A key with
                // eight or more fields must match the CRM major version exactly. A shorter key is
                // rejected only when the version is unknown or its major version is above 8.
                if (inInfoContainer.SubscriptionNumber == false)
                {
                    if (lPart.Length > 7)
                    {
                        if (Debugger.DebuggingIsActive && debugMgr != null)
                            debugMgr.Information("New license check enabled - " + lPart[7] + " has been detected.");
                        Int32 requiredCRMVersion = -1;
                        // If field 7 is not numeric, TryParse leaves requiredCRMVersion at 0, so
                        // any real CRM version fails the match. For example, a field "9" with CRM
                        // 9.1 passes, but a field "x" with CRM 9.1 fails.
                        Int32.TryParse(lPart[7], out requiredCRMVersion);
                        if (inInfoContainer.CrmVersion == null || inInfoContainer.CrmVersion.Major != requiredCRMVersion)
                        {
                            retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                            retVal.TrialExpired = true;
                            retVal.LicenseMessage = "CRM Version does not fit - Found: " + (inInfoContainer.CrmVersion != null ? inInfoContainer.CrmVersion.ToString() : "undefined") + " - Needed: " + requiredCRMVersion + ". ";
                            return retVal;
                        }
                    }
                    else if (inInfoContainer.CrmVersion == null || inInfoContainer.CrmVersion.Major > 8)
                    {
                        if (Debugger.DebuggingIsActive && debugMgr != null)
                            debugMgr.Information("Old license check enabled.");
                        retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                        retVal.TrialExpired = true;
                        retVal.LicenseMessage = "CRM Version does not fit - Found: " + (inInfoContainer.CrmVersion != null ? inInfoContainer.CrmVersion.ToString() : "undefined") + " - Needed: lower 7.0 or above. ";
                        return retVal;
                    }
                }
                #endregion

                retVal.GrantedLicensedBU = lPart[2];
                // The state is undefined while the checks run. Any state that is not invalid or
                // unreadable by the end is promoted to valid.
                retVal.LicenseState = LicenseResult.eLicenseStates.undefined;

                // An unrecognised model matches no case, which leaves the type perSite from above
                // with no granted counts parsed. Int32.Parse throws on a non-numeric count field,
                // and the outer catch handles that.
                switch (lPart[5].ToLower())
                {
                    case "per_site":
                        {
                            if (Debugger.DebuggingIsActive && debugMgr != null)
                                debugMgr.Information("Lizenztyp: per_site");
                            retVal.GrantedPerSiteLicences = Int32.Parse(lPart[1]);
                            retVal.LicenseType = LicenseResult.eLicenseType.perSite;
                            retVal.LicenseModellDescription = "Per site license limitation";
                            retVal.GrantedLicences = retVal.GrantedPerSiteLicences;
                            retVal.RequiredLicences = inInfoContainer.RequiredPerSiteLicences;
                            // per_site and per_user read the read-only count from field 6.
                            // per_site_iro and per_device leave GrantedNumberOfReadOnlyLicences at
                            // its default.
                            retVal.GrantedNumberOfReadOnlyLicences = Int32.Parse(lPart[6]);
                            break;
                        }
                    case "per_site_iro":
                        {
                            if (Debugger.DebuggingIsActive && debugMgr != null)
                                debugMgr.Information("Lizenztyp: per_siteIRO");
                            retVal.GrantedPerSiteLicences = Int32.Parse(lPart[1]);
                            retVal.LicenseType = LicenseResult.eLicenseType.perSiteIgnoreReadOnly;
                            retVal.LicenseModellDescription = "Per site ignore RO license limitation";
                            retVal.GrantedLicences = retVal.GrantedPerSiteLicences;
                            retVal.RequiredLicences = inInfoContainer.RequiredPerSiteLicences;

                            break;
                        }
                    case "per_device":
                        {
                            if (Debugger.DebuggingIsActive && debugMgr != null)
                                debugMgr.Information("Lizenztyp: per_device");
                            retVal.GrantedPerDeviceLicences = Int32.Parse(lPart[1]);
                            retVal.LicenseType = LicenseResult.eLicenseType.perDevice;
                            retVal.LicenseModellDescription = "Per device license limitation";
                            retVal.GrantedLicences = retVal.GrantedPerDeviceLicences;
                            retVal.RequiredLicences = inInfoContainer.RequiredPerDeviceLicences;

                            // The device name is lowercased before the lookup, so
                            // AllowedDeviceList must hold lowercase names. A missing name is
                            // looked up as the empty string.
                            if (inInfoContainer.AllowedDeviceList.Contains((inInfoContainer.UserDeviceName ?? String.Empty).ToLower()) == false)
                            {
                                retVal.UserAccessType = LicenseResult.eUserAccessType.fullAccess;
                                retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessDenied;
                                if (String.IsNullOrEmpty(inInfoContainer.UserDeviceName))
                                    retVal.LicenseMessage = "No device name available";
                                else
                                    retVal.LicenseMessage = "Device '" + inInfoContainer.UserDeviceName + "' is not allowed to use the product";
                                // An unlisted device still gets a valid license state. Only
                                // UserAccessState is denied, and the message is replaced rather
                                // than appended.
                                retVal.LicenseState = LicenseResult.eLicenseStates.valid;
                            }
                            else
                            {
                                retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessPossible;
                                retVal.LicenseState = LicenseResult.eLicenseStates.valid;
                            }
                            break;
                        }
                    case "per_user":
                        {
                            if (Debugger.DebuggingIsActive && debugMgr != null)
                                debugMgr.Information("Lizenztyp: per_user");
                            // The per_user case writes back into the caller's request object. It
                            // forces the license source to CRM and sets the required read-only
                            // count to 0, which makes the read-only shortfall check below false
                            // for per-user keys.
                            inInfoContainer.LicenseSource = LicenseRequiredInformation.eLicenseSource.CRM;
                            inInfoContainer.RequiredNumberOfReadOnlyLicences= 0;
                            retVal.GrantedPerUserLicences = Int32.Parse(lPart[1]);
                            retVal.LicenseType = LicenseResult.eLicenseType.perUser;
                            retVal.LicenseModellDescription = "Per user license limitation";
                            retVal.GrantedLicences = retVal.GrantedPerUserLicences;
                            retVal.RequiredLicences = inInfoContainer.RequiredPerUserLicences;
                            retVal.GrantedNumberOfReadOnlyLicences = Int32.Parse(lPart[6]);
                            break;
                        }
                }

                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("Maintainance timestamp");
                // Fields 3 and 4 are parsed by their separator: '-' as day-month-year, '/' as
                // year/month/day, and '.' as month.day.year. Only the first 10 characters are
                // used, so a shorter field throws in Substring. A field with none of these
                // separators leaves its date unset.
                if (lPart[3].IndexOf('-') > -1)
                {
                    String[] s = lPart[3].Substring(0, 10).Split(new String[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
                    retVal.MaintainanceExpirationDate = new DateTime(Int32.Parse(s[2]), Int32.Parse(s[1]), Int32.Parse(s[0]));
                }
                else if (lPart[3].IndexOf('/') > -1)
                {
                    String[] s = lPart[3].Substring(0, 10).Split(new String[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                    retVal.MaintainanceExpirationDate = new DateTime(Int32.Parse(s[0]), Int32.Parse(s[1]), Int32.Parse(s[2]));
                }
                else if (lPart[3].IndexOf('.') > -1)
                {
                    String[] s = lPart[3].Substring(0, 10).Split(new String[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    retVal.MaintainanceExpirationDate = new DateTime(Int32.Parse(s[2]), Int32.Parse(s[0]), Int32.Parse(s[1]));
                }
                if (lPart[4].IndexOf('-') > -1)
                {
                    String[] s = lPart[4].Substring(0, 10).Split(new String[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
                    retVal.LicenseExpirationDate = new DateTime(Int32.Parse(s[2]), Int32.Parse(s[1]), Int32.Parse(s[0]));
                }
                else if (lPart[4].IndexOf('/') > -1)
                {
                    String[] s = lPart[4].Substring(0, 10).Split(new String[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                    retVal.LicenseExpirationDate = new DateTime(Int32.Parse(s[0]), Int32.Parse(s[1]), Int32.Parse(s[2]));
                }
                else if (lPart[4].IndexOf('.') > -1)
                {
                    String[] s = lPart[4].Substring(0, 10).Split(new String[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    retVal.LicenseExpirationDate = new DateTime(Int32.Parse(s[2]), Int32.Parse(s[0]), Int32.Parse(s[1]));
                }

                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("Sind Lizenz und/oder Maintenance uebergelaufen?");
                // Maintenance is compared against the application build timestamp, not the clock.
                // A build produced before the maintenance end date stays covered even after that
                // date has passed.
                retVal.MaintainanceExpired = IsExpired(retVal.MaintainanceExpirationDate, inInfoContainer.ApplicationBuildTS);
                retVal.LicenseExpired = IsExpired(retVal.LicenseExpirationDate);
                // Expiry ends the checks at once, and the message is replaced rather than appended
                // to.
                if (retVal.MaintainanceExpired || retVal.LicenseExpired)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("Maintenance or Lizenze expired");
                    retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                    retVal.LicenseMessage = "License or maintenace expired";
                    return retVal;
                }

                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("no expiration - checking BU");
                // An offline CRM flag on the request skips the BU, product, count and access
                // checks. Because expired keys already returned above, this path sets the state to
                // valid.
                if (inInfoContainer.CrmIsOffline)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("LICENSE IS OK (OFFLINE MODE) - see error and information flags");
                    if (retVal.MaintainanceExpired == false && retVal.LicenseExpired == false)
                        retVal.LicenseState = LicenseResult.eLicenseStates.valid;
                    else
                    {
                        if (Debugger.DebuggingIsActive && debugMgr != null)
                            debugMgr.Information("Exceeds the on-premise limitation period");
                    }
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("Finished work in 'LicenseManager.Helper.CheckLicense'!");
                    return retVal;
                }

                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("BU check");
                // A value that does not parse as a Guid is replaced with a fresh random Guid. Two
                // unparseable values then never compare equal, and the string comparisons decide
                // instead.
                Guid grantedLicensedBu = Guid.NewGuid();
                Guid grantedOrganizationID = Guid.NewGuid();
                if (Guid.TryParse(retVal.GrantedLicensedBU, out grantedLicensedBu) == false)
                    grantedLicensedBu = Guid.NewGuid();
                if (Guid.TryParse(inInfoContainer.RequiredOrganizationID, out grantedOrganizationID) == false)
                    grantedOrganizationID = Guid.NewGuid();
                // The BU is rejected only if all three comparisons fail. For example, the same
                // Guid written in upper case in the key and in lower case as the organization id
                // fails both string tests but passes the Guid test.
                if (retVal.GrantedLicensedBU != inInfoContainer.RequiredLicensedBU &&
                    retVal.GrantedLicensedBU != inInfoContainer.RequiredOrganizationID &&
                    grantedLicensedBu != grantedOrganizationID)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("BU incorrect");
                    retVal.LicenseMessage += System.Environment.NewLine + " Required BU " + inInfoContainer.RequiredLicensedBU + " does not fit with BU " + retVal.GrantedLicensedBU + ". " +
                        "Check if a configuration entity exists in the environment that is specify the licensed organization" + "as well as the CRM organization name - or use license key &" + "as organization id";
                    retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                }

                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("Check product name");
                // On a mismatch, ProductName is overwritten with the key's product name, and that
                // value is what the caller then sees in the result.
                if (retVal.ProductName != lPart[0])
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("Productname incorrect");
                    retVal.ProductName = lPart[0];
                    retVal.LicenseMessage += System.Environment.NewLine + "Productname incorrect";
                    retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                }

                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("Prüfe Readonly Lizenzen");

                // Handles a read-only shortfall. With per-site 50 granted and 40 required, and
                // read-only 8 required and 5 granted, the spare per-site count is 10 and the
                // missing read-only count is 3. Since 3 <= 10, FloatingLicenses becomes 3.
                if(retVal.GrantedNumberOfReadOnlyLicences < inInfoContainer.RequiredNumberOfReadOnlyLicences)
                {
                    Int32 persiteLicenses = -1;
                    Int32 readOnlyLicenses = 0;
                    inInfoContainer.FloatingLicenses = 0;
                    // For a per-user request the spare count stays -1 and the missing count stays
                    // 0. Because 0 <= -1 is false, such a request that reaches the branch below is
                    // marked invalid.
                    if (inInfoContainer.IsPerUserLicense != true)
                    {
                        persiteLicenses = retVal.GrantedPerSiteLicences - inInfoContainer.RequiredPerSiteLicences;
                        readOnlyLicenses = inInfoContainer.RequiredNumberOfReadOnlyLicences - retVal.GrantedNumberOfReadOnlyLicences;
                    }
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("missing ReadOnly:" + readOnlyLicenses + " remaining sitelicences: " + persiteLicenses);

                    // The condition reduces to: the source is Azure, or at least one read-only
                    // licence was granted. A non-Azure key with zero granted read-only licences
                    // skips floating entirely, and FloatingLicenses stays 0.
                    if ((inInfoContainer.LicenseSource == LicenseRequiredInformation.eLicenseSource.Azure) || (inInfoContainer.LicenseSource != LicenseRequiredInformation.eLicenseSource.Azure && retVal.GrantedNumberOfReadOnlyLicences > 0))
                    {
                        if (Debugger.DebuggingIsActive && debugMgr != null)
                            debugMgr.Information("Insufficient floating readonly licenses available");

                        if (readOnlyLicenses <= persiteLicenses)
                        {
                            inInfoContainer.FloatingLicenses = readOnlyLicenses;
                            if (debugMgr != null)
                                debugMgr.Information("sufficient RO licences available (" + inInfoContainer.FloatingLicenses + ")");
                        }
                        else
                        {
                            // The message depends on the source. Azure gets its own text; every
                            // other source gets the insufficient-floating message.
                            if (inInfoContainer.LicenseSource == LicenseRequiredInformation.eLicenseSource.Azure)
                                retVal.LicenseMessage += System.Environment.NewLine + "License is only valid for users on the office 365 licensing source.";
                            else
                                retVal.LicenseMessage += System.Environment.NewLine + "Insufficient floating readonly licenses available";
                            retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                        }
                    }
                }

                if (Debugger.DebuggingIsActive && debugMgr != null)
                {
                    debugMgr.Information("Prüfe PerDevice Lizenzen");
                }
                // Runs for every license model. A per_site key, which never sets
                // GrantedPerDeviceLicences here, fails if any per-device licences are required.
                if(retVal.GrantedPerDeviceLicences < inInfoContainer.RequiredPerDeviceLicences)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                    {
                        debugMgr.Information("Insufficient PerDevice licences");
                    }
                    retVal.LicenseMessage += System.Environment.NewLine + "Insufficient PerDevice licences";
                    retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                }

                // Both per-site models compare the key's count from field 1 against the required
                // per-site count.
                if (retVal.LicenseType == LicenseResult.eLicenseType.perSite || retVal.LicenseType == LicenseResult.eLicenseType.perSiteIgnoreReadOnly)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("LicenseResult.RequiredLicenses = " + retVal.GrantedPerSiteLicences + " from " + inInfoContainer.RequiredPerSiteLicences);
                    if (retVal.GrantedPerSiteLicences < inInfoContainer.RequiredPerSiteLicences)
                    {
                        if (Debugger.DebuggingIsActive && debugMgr != null)
                            debugMgr.Information("not enough licences available");
                        retVal.LicenseMessage += System.Environment.NewLine + "not enough licences available";
                        retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                    }
                }
                if (retVal.LicenseType == LicenseResult.eLicenseType.perUser)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("LicenseResult.RequiredLicenses = " + retVal.GrantedPerUserLicences + " from " + inInfoContainer.RequiredPerUserLicences);

                    if (retVal.GrantedPerUserLicences < inInfoContainer.RequiredPerUserLicences)
                    {
                        if (Debugger.DebuggingIsActive && debugMgr != null)
                            debugMgr.Information("not enough licences available");
                        retVal.LicenseMessage += System.Environment.NewLine + "not enough licences available";
                        retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                    }
                    // GrantedADBasedLicences is not assigned anywhere in this method, so this
                    // compares whatever value LicenseResult holds against the required AD-based
                    // count.
                    if (retVal.GrantedADBasedLicences < inInfoContainer.RequiredADBasedLicences)
                    {
                        if (Debugger.DebuggingIsActive && debugMgr != null)
                            debugMgr.Information("not enough ad based licences available");
                        retVal.LicenseMessage += System.Environment.NewLine + "not enough ad based licences available";
                        retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                    }
                }

                // Read-only access is checked for every model except per_device. A per_site key
                // with zero read-only licences matches neither branch when the user is not
                // read-only, so its access state is left as it was.
                if (retVal.LicenseType != LicenseResult.eLicenseType.perDevice)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("CurrentUserReadOnlyState check");
                    if (inInfoContainer.CurrentUserReadOnlyState)
                    {
                        // A read-only user on a plain per_site key with no read-only licences is
                        // denied access, and the message is replaced. The license state is not
                        // made invalid here, so it can still become valid below.
                        if (retVal.LicenseType == LicenseResult.eLicenseType.perSite && retVal.GrantedNumberOfReadOnlyLicences == 0)
                        {
                            retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessDenied;
                            retVal.UserAccessType = LicenseResult.eUserAccessType.readOnly;
                            retVal.LicenseMessage = "No readonly user allowed to involve the product";
                        }
                        else
                        {
                            // For a read-only user, the reported granted and required counts
                            // switch to the read-only figures.
                            retVal.UserAccessType = LicenseResult.eUserAccessType.readOnly;
                            retVal.GrantedLicences = retVal.GrantedNumberOfReadOnlyLicences;
                            retVal.RequiredLicences = inInfoContainer.RequiredNumberOfReadOnlyLicences;
                            // Per-user keys compare the read-only grant against
                            // RequiredNumberOfPerUserReadOnlyLicences. Other models use
                            // RequiredNumberOfReadOnlyLicences, which per_user has already set to
                            // 0.
                            if (retVal.LicenseType == LicenseResult.eLicenseType.perUser)
                            {
                                if (retVal.GrantedNumberOfReadOnlyLicences < inInfoContainer.RequiredNumberOfPerUserReadOnlyLicences)
                                {
                                    retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                                    retVal.LicenseMessage = "Total number of read only licences exceeded - you aren't allowed to involve this product in readonly mode.";
                                    retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessDenied;
                                }
                                else
                                {
                                    retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessPossible;
                                }
                            }
                            else
                            {
                                if (retVal.GrantedNumberOfReadOnlyLicences < inInfoContainer.RequiredNumberOfReadOnlyLicences)
                                {
                                    retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                                    retVal.LicenseMessage = "Total number of read only licences exceeded - you aren't allowed to involve this product in readonly mode.";
                                    retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessDenied;
                                }
                                else
                                {
                                    retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessPossible;
                                }
                            }
                        }
                    }
                    else if (retVal.LicenseType != LicenseResult.eLicenseType.perSite || retVal.GrantedNumberOfReadOnlyLicences != 0)
                    {
                        // Full access is granted first, and the checks below can then mark the
                        // result invalid without changing UserAccessState.
                        retVal.UserAccessType = LicenseResult.eUserAccessType.fullAccess;
                        retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessPossible;

                        if (retVal.LicenseType == LicenseResult.eLicenseType.perUser)
                        {
                            if(retVal.GrantedNumberOfReadOnlyLicences<inInfoContainer.RequiredNumberOfPerUserReadOnlyLicences 
                                && (retVal.GrantedNumberOfReadOnlyLicences > 0))
                            {
                                retVal.GrantedLicences = retVal.GrantedNumberOfReadOnlyLicences;
                                retVal.RequiredLicences = inInfoContainer.RequiredNumberOfPerUserReadOnlyLicences;
                                retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                                retVal.LicenseMessage = "Total number of per user readonly licences exceeded - you aren't allowed to involve this product with full access.";                                
                            }
                        }
                        else
                        {
                            // Floating licences found earlier count toward the read-only
                            // requirement. In the example above, 5 + 3 = 8 is not below 8, so the
                            // check passes. The check is skipped entirely when no read-only
                            // licences were granted.
                            if ((retVal.GrantedNumberOfReadOnlyLicences +  inInfoContainer.FloatingLicenses ) < inInfoContainer.RequiredNumberOfReadOnlyLicences && (retVal.GrantedNumberOfReadOnlyLicences > 0))
                            {
                                retVal.GrantedLicences = retVal.GrantedNumberOfReadOnlyLicences;
                                retVal.RequiredLicences = inInfoContainer.RequiredNumberOfReadOnlyLicences;
                                retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                                // LicenseRequestInfo is the caller's request set at the start. If
                                // it is null, the source is treated as CRM.
                                if ((retVal.LicenseRequestInfo?.LicenseSource ?? LicenseRequiredInformation.eLicenseSource.CRM) == LicenseRequiredInformation.eLicenseSource.Azure)
                                    retVal.LicenseMessage = "Total gw provided office 365 users - you aren't allowed to involve this product with full access.";
                                else
                                    retVal.LicenseMessage = "Total number of readonly licences exceeded - you aren't allowed to involve this product with full access.";
                            }
                        }
                    }
                }
                if (retVal.LicenseType == LicenseResult.eLicenseType.perUser)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                        debugMgr.Information("Check ADBasedUserIdentity");
                    // With AD identification, access is denied unless the lowercased AD identity
                    // is in AllowedADBasedUsers. A null ADBasedUserIdentity throws here and goes
                    // to the outer catch.
                    if (useADIdentification)
                    {
                        retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessDenied;
                        retVal.UserAccessType = LicenseResult.eUserAccessType.fullAccess;
                        if (inInfoContainer.AllowedADBasedUsers.Contains(inInfoContainer.ADBasedUserIdentity.ToLower()))
                            retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessPossible;
                        else
                            retVal.LicenseMessage = "User '" + inInfoContainer.ADBasedUserIdentity.ToLower() + "' is not allowed to use the product";
                    }
                    else if(inInfoContainer.CurrentUserHasPerUserAccess == false)
                    {
                        // Without AD identification, a caller lacking per-user access is denied,
                        // and the message is appended rather than replaced.
                        retVal.UserAccessState = LicenseResult.eUserAccessStatus.accessDenied;
                        retVal.LicenseMessage += System.Environment.NewLine + "perUser license limitation - caller is not the hosting application user";
                    }
                }
                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("License result building");

                // This resolves the state. An undefined or valid state becomes valid, while
                // invalid and unreadable stay as they are.
                if (retVal.LicenseState != LicenseResult.eLicenseStates.invalid && retVal.LicenseState != LicenseResult.eLicenseStates.unreadable)
                {
                    retVal.LicenseState = LicenseResult.eLicenseStates.valid;
                }

                // A request already flagged invalid overrides every check above, and its message
                // is appended with leading and trailing spaces and periods trimmed.
                if (inInfoContainer.IsInvalid)
                {
                    retVal.LicenseState = LicenseResult.eLicenseStates.invalid;
                    retVal.LicenseMessage += System.Environment.NewLine + inInfoContainer.Message?.Trim(' ', '.');
                }

                // Messages are appended with a leading newline, so the first one may start the
                // string with a newline. That one leading newline is removed here.
                if (retVal.LicenseMessage.StartsWith(System.Environment.NewLine))
                    retVal.LicenseMessage = retVal.LicenseMessage.Substring(System.Environment.NewLine.Length);

                return retVal;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugMgr != null)
                {
                    debugMgr.Error(ex);
                    for (Exception e = ex.InnerException; e != null; e = e.InnerException)
                        debugMgr.InnerError(e);
                    debugMgr.LastException = ex;
                }
                // With ThrowOnException set, the exception reaches the caller. Otherwise the
                // method returns null, so callers of CheckLicense must handle a null result.
                if (Debugger.ThrowOnException)
                    throw ex;
                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.Information("LICENSE IS EXPIRED / INVALID");
                return null;
            }
            finally
            {
                // Runs on every exit, including the early returns, and logs the final state and
                // message before debugging stops.
                if (retVal != null)
                {
                    if (Debugger.DebuggingIsActive && debugMgr != null)
                    {
                        debugMgr.Information("Label - retVal.LicenseState " + retVal.LicenseState);
                        debugMgr.Information("Label - retVal.LicenseMessage " + retVal.LicenseMessage);
                    }
                }

                if (Debugger.DebuggingIsActive && debugMgr != null)
                    debugMgr.StopMemberDebugging();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// A date left at DateTime.MinValue counts as never expiring. Otherwise expiry means the
        /// build timestamp is later than the expiration date, and an equal timestamp is not
        /// expired.
        /// </summary>
        static Boolean IsExpired(DateTime inExpirationDate, DateTime inApplicationBuildTS)
        {
            if (inExpirationDate == DateTime.MinValue)
                return false;
            return (inApplicationBuildTS > inExpirationDate);
        }
        /// <summary>
        /// Same MinValue rule as the overload above, but compared against the local clock. Expiry
        /// starts the moment after the stored date and time.
        /// </summary>
        static Boolean IsExpired(DateTime inExpirationDate)
        {
            if (inExpirationDate == DateTime.MinValue)
                return false;
            return (DateTime.Now > inExpirationDate);
        }
        #endregion
    }
}

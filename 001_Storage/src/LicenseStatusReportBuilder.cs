/*
 * Builds a licence status report as text from a LicenseResult, the product and the worker's
 * connection. CollectRows first fills three row lists, main checks, info and state, where each row
 * is a five-slot array; BuildReport then writes the lists in that order and appends fixed sections
 * for Azure licence sources, the MS Graph cache setting and security-role data. The trial flag is
 * worked out once per builder and cached. Every BuildReport call clears and refills the rows, so
 * one builder can produce several reports.
 */
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.Licensing;
using Storage.CrmDataProvider.PluginBase;
using Storage.CrmDataProvider.Titan.Settings;
using Storage.Plugins.CheckLicense;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal sealed class LicenseStatusReportBuilder
{
    private Storage.CrmDataProvider.PluginBase.DefaultWorker<ManagedConnection> _worker;
    private Storage.CrmDataProvider.Licensing.LicenseResult _licenseResult;
    /// <summary>
    /// Overwritten by the constructor; Undefined only shows before construction completes.
    /// </summary>
    private eProduct _product = eProduct.Undefined;
    private bool _includeRoleInfo;
    private ManagedConnection _connection;
    private bool _isTrialLicense;
    /// <summary>
    /// Row layout in all three lists: slot 0 label, slot 1 granted or actual value, slot 2 required
    /// or expected value, slot 3 status text, slot 4 row key used to tag the output and to match
    /// _suppressibleRowKeys.
    /// </summary>
    private List<object[]> _mainRows = new List<object[]>();
    private List<object[]> _infoRows = new List<object[]>();
    private List<object[]> _stateRows = new List<object[]>();
    /// <summary>
    /// The four status texts that CollectRows places in slot 3 of each row.
    /// </summary>
    private string _statusOk = StringResources.GetString(-1797542181);
    private string _statusError = StringResources.GetString(-1797542204);
    private string _statusWarning = StringResources.GetString(-1797542223);
    private string _statusNeutral = StringResources.GetString(-1797542237);
    /// <summary>
    /// Keys of the four licence-count rows and the read-only row; when BuildReport is asked to
    /// suppress, rows with these keys lose their required value and are shown as errors.
    /// </summary>
    private readonly List<string> _suppressibleRowKeys = new List<string> {
      StringResources.GetString(-1797542226),
      StringResources.GetString(-1797542272),
      StringResources.GetString(-1797542017),
      StringResources.GetString(-1797542056),
      StringResources.GetString(-1797542089)
    };
    /// <summary>
    /// Read only by the product row, where a non-empty label changes the expected product for
    /// DocumentsCorePack.
    /// </summary>
    private string _customLabel;
    /// <summary>
    /// Null until IsTrial runs first; afterwards holds the cached answer.
    /// </summary>
    private bool? _isTrial;

    public LicenseStatusReportBuilder(DefaultWorker<ManagedConnection> worker, LicenseResult licenseResult, eProduct product, bool includeRoleInfo)
    {
        _worker = worker;
        // The worker must not be null here; the connection is taken from its Tag once and not
        // refreshed later.
        _connection = _worker.Tag;
        _licenseResult = licenseResult;
        _product = product;
        _includeRoleInfo = includeRoleInfo;
    }

    public string GetCustomLabel()
    {
        return _customLabel;
    }

    public void SetCustomLabel(string label)
    {
        _customLabel = label;
    }

    private bool IsTrial()
    {
        if (!_isTrial.HasValue)
        {
            // A missing or empty key counts as trial, as does a key that matches a fixed resource
            // value after lower-casing.
            _isTrial = (string.IsNullOrEmpty(_licenseResult.LicenseKey) || _licenseResult.LicenseKey.ToLower() == StringResources.GetString(-1797599528));
        }
        return _isTrial.Value;
    }

    private string GetProductDisplayName()
    {
        // Casts the product value to eProductDisplayName, so both enums must share numeric values;
        // a value with no named member prints as its number.
        return ((eProductDisplayName)_product).ToString();
    }

    public StringBuilder BuildReport(bool suppressRequired)
    {
        // A null LicenseRequestInfo only yields false here; CollectRows still reads
        // LicenseRequestInfo directly and throws in that case.
        var isAzureSource = _licenseResult.LicenseRequestInfo != null && _licenseResult.LicenseRequestInfo.LicenseSource == LicenseRequiredInformation.eLicenseSource.Azure;
        CollectRows(isAzureSource);
        var stringBuilder = new StringBuilder();
        // Only main rows take the suppress flag; info and state rows are written unchanged.
        AppendRows(stringBuilder, _mainRows, suppressRequired);
        AppendRows(stringBuilder, _infoRows, false);
        AppendRows(stringBuilder, _stateRows, false);
        stringBuilder.Append(StringResources.GetString(-1797542127));
        if (isAzureSource)
        {
            stringBuilder.Append(StringResources.GetString(-1797542136));
            // A missing worker or Tag makes the null-conditional chain null, which
            // GetValueOrDefault treats as false.
            var useMsGraphCache = _worker?.Tag?.UseMsGraphCache;
            if (useMsGraphCache.GetValueOrDefault())
            {
                stringBuilder.Append(StringResources.GetString(-1797541936));
            }
        }
        if (_includeRoleInfo)
        {
            var countUsersWithRolesOnly = _connection?.CountUsersWithSecurityRolesOnly;
            if (countUsersWithRolesOnly.GetValueOrDefault())
            {
                stringBuilder.Append(StringResources.GetString(-1797541964));
                List<Guid> appModuleRoles = null;
                try
                {
                    // Reading AppModuleRoles may throw; the error is logged and a one-element list
                    // holding Guid.Empty is used instead, so the role section is still written.
                    appModuleRoles = _connection.AppModuleRoles;
                }
                catch (Exception exception)
                {
                    _worker?.Debugger?.Error(StringResources.GetString(-1797542000), exception);
                    appModuleRoles = new List<Guid> {
          Guid.Empty
        };
                }
                // A null or empty role list leaves out the role line and its log entry.
                if (appModuleRoles != null && appModuleRoles.Count > 0)
                {
                    var roleList = string.Join(StringResources.GetString(-1797611165), appModuleRoles);
                    _worker?.Debugger?.Information(StringResources.GetString(-1797542798) + roleList);
                    stringBuilder.Append(StringResources.GetString(-1797542811) + roleList + StringResources.GetString(-1797542825));
                }
            }
        }
        stringBuilder.Append(StringResources.GetString(-1797542842));
        return stringBuilder;
    }

    private void AppendRows(StringBuilder builder, List<object[]> rows, bool suppressRequired)
    {
        // Every row becomes a wrapper tagged with its key plus four cells in slot order 0, 1, 2,
        // 3; null slots print as empty text.
        foreach (var array in rows)
        {
            // Suppression writes into the row array itself, so the changed values remain in the
            // list until the next CollectRows clears it.
            if (suppressRequired && array.Length > 4 && array[4] != null && _suppressibleRowKeys.Contains(array[4] as string))
            {
                array[2] = string.Empty;
                array[3] = _statusError;
            }
            builder.Append(StringResources.GetString(-1797542850) + array[4] + StringResources.GetString(-1797542876) + array[4] + StringResources.GetString(-1797601458));
            builder.Append(StringResources.GetString(-1797542896) + array[4] + StringResources.GetString(-1797542910) + array[4] + StringResources.GetString(-1797542670) + array[0] + StringResources.GetString(-1797629763) + array[4] + StringResources.GetString(-1797542657));
            builder.Append(StringResources.GetString(-1797542896) + array[4] + StringResources.GetString(-1797542677) + array[4] + StringResources.GetString(-1797542689) + array[1] + StringResources.GetString(-1797629763) + array[4] + StringResources.GetString(-1797542708));
            builder.Append(StringResources.GetString(-1797542896) + array[4] + StringResources.GetString(-1797542724) + array[4] + StringResources.GetString(-1797542768) + array[2] + StringResources.GetString(-1797629763) + array[4] + StringResources.GetString(-1797542783));
            builder.Append(StringResources.GetString(-1797542896) + array[4] + StringResources.GetString(-1797542543) + array[4] + StringResources.GetString(-1797542553) + array[3] + StringResources.GetString(-1797629763) + array[4] + StringResources.GetString(-1797542570));
            builder.Append(StringResources.GetString(-1797542592) + array[4] + StringResources.GetString(-1797605895));
        }
    }

    /// <summary>
    /// Rows are added in a fixed order that sets the report order: model, business unit, user
    /// access, licence count, read-only, expiry, maintenance, key, product, build date, then state
    /// rows.
    /// </summary>
    private void CollectRows(bool azureSource)
    {
        _mainRows.Clear();
        _infoRows.Clear();
        _stateRows.Clear();
        _worker.Debugger?.Information(StringResources.GetString(-1797542577));
        // The licence model row goes into the info rows with neutral status and an empty required
        // value.
        var array = null as object[];
        array = new object[5];
        array[4] = StringResources.GetString(-1797542609);
        array[0] = StringResources.GetString(-1797542654);
        array[1] = _licenseResult.LicenseModellDescription;
        array[2] = string.Empty;
        array[3] = _statusNeutral;
        _infoRows.Add(array);
        array = new object[5];
        array[4] = StringResources.GetString(-1797542415);
        array[0] = StringResources.GetString(-1797542428);
        array[1] = _licenseResult.GrantedLicensedBU;
        array[2] = _licenseResult.LicenseRequestInfo.RequiredLicensedBU;
        // The business unit row is OK only when granted and required are exactly equal.
        array[3] = _licenseResult.GrantedLicensedBU == _licenseResult.LicenseRequestInfo.RequiredLicensedBU ? _statusOk : _statusError;
        _mainRows.Add(array);
        // Legacy user-access types get no access row; per-device licences show the client device
        // name where other types show the access type.
        if (_licenseResult.UserAccessType != LicenseResult.eUserAccessType.legacyLicense)
        {
            if (_licenseResult.LicenseType != LicenseResult.eLicenseType.perDevice)
            {
                array = new object[5];
                array[4] = StringResources.GetString(-1797542437);
                array[0] = StringResources.GetString(-1797542451);
                array[1] = _licenseResult.UserAccessType.ToString();
                array[2] = _licenseResult.UserAccessState.ToString();
                array[3] = _licenseResult.UserAccessState == LicenseResult.eUserAccessStatus.accessPossible ? _statusOk : _statusError;
                _mainRows.Add(array);
            }
            else
            {
                array = new object[5];
                array[4] = StringResources.GetString(-1797542489);
                array[0] = StringResources.GetString(-1797542497);
                if (_licenseResult.LicenseType == LicenseResult.eLicenseType.perDevice)
                {
                    array[1] = _licenseResult.ClientDeviceName;
                    array[2] = _licenseResult.UserAccessState.ToString();
                    array[3] = _licenseResult.UserAccessState == LicenseResult.eUserAccessStatus.accessPossible ? _statusOk : _statusError;
                }
                _mainRows.Add(array);
            }
        }
        // For a legacy (unspecified) licence type, zero required seats is always an error, even
        // though zero granted would otherwise pass the comparison.
        if (_licenseResult.LicenseType == LicenseResult.eLicenseType.legacyLicense)
        {
            array = new object[5];
            array[4] = StringResources.GetString(-1797542226);
            array[0] = StringResources.GetString(-1797543305);
            array[1] = _licenseResult.GrantedLicences.ToString();
            array[2] = _licenseResult.RequiredLicences.ToString();
            array[3] = _licenseResult.GrantedLicences >= _licenseResult.RequiredLicences ? _statusOk : _statusError;
            if (_licenseResult.RequiredLicences == 0)
            {
                array[3] = _statusError;
            }
            _mainRows.Add(array);
        }
        else if (_licenseResult.LicenseType == LicenseResult.eLicenseType.perSite || _licenseResult.LicenseType == LicenseResult.eLicenseType.perSiteIgnoreReadOnly)
        {
            array = new object[5];
            array[4] = StringResources.GetString(-1797542272);
            array[0] = StringResources.GetString(-1797543316);
            array[1] = ((_licenseResult.LicenseRequestInfo.FloatingLicenses > 0) ? (_licenseResult.GrantedPerSiteLicences.ToString() + StringResources.GetString(-1797543346) + _licenseResult.LicenseRequestInfo.FloatingLicenses.ToString() + StringResources.GetString(-1797607204)) : _licenseResult.GrantedPerSiteLicences.ToString());
            array[2] = _licenseResult.LicenseRequestInfo.RequiredPerSiteLicences.ToString();
            array[3] = ((_licenseResult.GrantedPerSiteLicences - _licenseResult.LicenseRequestInfo.FloatingLicenses >= _licenseResult.LicenseRequestInfo.RequiredPerSiteLicences) ? _statusOk : _statusError);
            _mainRows.Add(array);
        }
        else if (_licenseResult.LicenseType == LicenseResult.eLicenseType.perDevice)
        {
            array = new object[5];
            array[4] = StringResources.GetString(-1797542017);
            array[0] = StringResources.GetString(-1797543372);
            array[1] = _licenseResult.GrantedPerDeviceLicences.ToString();
            array[2] = _licenseResult.LicenseRequestInfo.RequiredPerDeviceLicences.ToString();
            array[3] = ((_licenseResult.GrantedPerDeviceLicences >= _licenseResult.LicenseRequestInfo.RequiredPerDeviceLicences) ? _statusOk : _statusError);
            _mainRows.Add(array);
        }
        else
        {
            // Any other licence type is treated as per user, where floating licences are added:
            // granted 5, floating 3, required 8 gives 8 >= 8, so OK; a negative required count
            // always gives error.
            array = new object[5];
            array[4] = StringResources.GetString(-1797542056);
            array[0] = StringResources.GetString(-1797543404);
            array[1] = ((_licenseResult.LicenseRequestInfo.FloatingLicenses > 0) ? (_licenseResult.GrantedPerUserLicences.ToString() + StringResources.GetString(-1797543178) + _licenseResult.LicenseRequestInfo.FloatingLicenses.ToString() + StringResources.GetString(-1797607204)) : _licenseResult.GrantedPerUserLicences.ToString());
            array[2] = _licenseResult.LicenseRequestInfo.RequiredPerUserLicences.ToString();
            array[3] = ((_licenseResult.GrantedPerUserLicences + _licenseResult.LicenseRequestInfo.FloatingLicenses >= _licenseResult.LicenseRequestInfo.RequiredPerUserLicences && _licenseResult.LicenseRequestInfo.RequiredPerUserLicences >= 0) ? _statusOk : _statusError);
            _mainRows.Add(array);
        }
        // Only perSite and perUser get a read-only row, so perSiteIgnoreReadOnly and perDevice
        // never do; the label depends on whether the licence comes from Azure.
        if (_licenseResult.LicenseType == LicenseResult.eLicenseType.perSite || _licenseResult.LicenseType == LicenseResult.eLicenseType.perUser)
        {
            array = new object[5];
            array[4] = StringResources.GetString(-1797542089);
            array[0] = ((!azureSource) ? StringResources.GetString(-1797543204) : StringResources.GetString(-1797543171));
            array[1] = ((_licenseResult.LicenseRequestInfo.FloatingLicenses > 0) ? (_licenseResult.GrantedNumberOfReadOnlyLicences.ToString() + StringResources.GetString(-1797543262) + _licenseResult.LicenseRequestInfo.FloatingLicenses.ToString() + StringResources.GetString(-1797607204)) : _licenseResult.GrantedNumberOfReadOnlyLicences.ToString());
            // A negative required read-only count is shown as a resource text instead of the
            // number.
            array[2] = ((_licenseResult.LicenseRequestInfo.RequiredNumberOfReadOnlyLicences >= 0) ? _licenseResult.LicenseRequestInfo.RequiredNumberOfReadOnlyLicences.ToString() : StringResources.GetString(-1797587126));
            array[3] = _statusNeutral;
            // Granted plus floating is compared with the raw required value, so a negative
            // requirement such as -1 passes whenever granted plus floating is zero or more.
            if (_licenseResult.GrantedNumberOfReadOnlyLicences + _licenseResult.LicenseRequestInfo.FloatingLicenses >= _licenseResult.LicenseRequestInfo.RequiredNumberOfReadOnlyLicences)
            {
                array[3] = _statusOk;
            }
            else
            {
                array[3] = _statusError;
            }
            _mainRows.Add(array);
        }
        // Expiry row: trials show the application directory timestamp, other licences show the
        // licence expiration date.
        array = new object[5];
        array[4] = StringResources.GetString(-1797543256);
        array[0] = StringResources.GetString(-1797543271);
        array[3] = _statusNeutral;
        if (IsTrial())
        {
            array[2] = _licenseResult.ApplicationDirectoryTS;
            // Days left come from TimeSpan.Days, which truncates: 10 days and 12 hours ahead shows
            // 10.
            if (_licenseResult.ApplicationDirectoryTS > DateTime.Now)
            {
                var timeSpan = _licenseResult.ApplicationDirectoryTS - DateTime.Now;
                array[2] = array[2] + StringResources.GetString(-1797607198) + timeSpan.Days.ToString() + StringResources.GetString(-1797543282);
                array[3] = _statusNeutral;
            }
            else
            {
                array[2] += StringResources.GetString(-1797543044);
                array[3] = _statusError;
            }
            _isTrialLicense = true;
        }
        else
        {
            _isTrialLicense = false;
            // An expiration of DateTime.MinValue means no expiry date; the row is then OK only
            // when a maintenance date exists, and an error with empty values otherwise.
            if (_licenseResult.LicenseExpirationDate == DateTime.MinValue)
            {
                if (_licenseResult.MaintainanceExpirationDate == DateTime.MinValue)
                {
                    array[1] = string.Empty;
                    array[2] = string.Empty;
                    array[3] = _statusError;
                }
                else
                {
                    array[1] = StringResources.GetString(-1797543059);
                    array[2] = string.Empty;
                    array[3] = _statusOk;
                }
            }
            else
            {
                array[1] = _licenseResult.LicenseExpirationDate.ToString();
                // Measured from DateTime.Today (midnight), not DateTime.Now as in the trial
                // branch.
                var timeSpan2 = _licenseResult.LicenseExpirationDate - DateTime.Today;
                array[2] = timeSpan2.Days.ToString() + StringResources.GetString(-1797543079);
                if (_licenseResult.LicenseExpired)
                {
                    array[3] = _statusError;
                }
                else if (_licenseResult.LicenseExpirationDate.AddDays(30.0) < DateTime.Today)
                {
                    array[3] = _statusWarning;
                }
                else
                {
                    array[3] = _statusOk;
                }
            }
        }
        _mainRows.Add(array);
        array = new object[5];
        array[4] = StringResources.GetString(-1797543090);
        array[0] = StringResources.GetString(-1797543112);
        // With no maintenance date the row is OK for trials and an error for everything else.
        if (_licenseResult.MaintainanceExpirationDate == DateTime.MinValue)
        {
            array[1] = string.Empty;
            array[2] = string.Empty;
            if (IsTrial())
            {
                array[3] = _statusOk;
            }
            else
            {
                array[3] = _statusError;
            }
        }
        else
        {
            array[1] = _licenseResult.MaintainanceExpirationDate.ToString();
            var timeSpan3 = _licenseResult.MaintainanceExpirationDate - DateTime.Today;
            array[2] = timeSpan3.Days.ToString() + StringResources.GetString(-1797543079);
            // Same order as the expiry row: the MaintainanceExpired flag decides error before the
            // 30-day date check can give a warning.
            if (_licenseResult.MaintainanceExpired)
            {
                array[3] = _statusError;
            }
            else if (_licenseResult.MaintainanceExpirationDate.AddDays(30.0) < DateTime.Today)
            {
                array[3] = _statusWarning;
            }
            else
            {
                array[3] = _statusOk;
            }
        }
        _mainRows.Add(array);
        // The licence key row goes into the info rows; trials get a different label and no value
        // in slot 2.
        array = new object[5];
        array[4] = StringResources.GetString(-1797543126);
        array[1] = _licenseResult.LicenseKey;
        array[3] = _statusNeutral;
        if (IsTrial())
        {
            array[0] = StringResources.GetString(-1797543141);
            array[3] = _statusNeutral;
        }
        else
        {
            array[0] = StringResources.GetString(-1797542928);
            array[2] = StringResources.GetString(-1797542943);
        }
        // A null or empty key is replaced by a resource text, so the key cell never prints blank.
        if (string.IsNullOrEmpty(_licenseResult.LicenseKey))
        {
            array[1] = StringResources.GetString(-1797542948);
        }
        _infoRows.Add(array);
        array = new object[5];
        array[4] = StringResources.GetString(-1797542961);
        array[0] = StringResources.GetString(-1797543005);
        _worker.Debugger?.Information(StringResources.GetString(-1797543020));
        // Slot 1 holds the product named in the licence and slot 2 the product this builder was
        // created for.
        array[1] = ProductHelper.GetProductDisplayNameFromLicenseName(_licenseResult.ProductName);
        _worker.Debugger?.Information(StringResources.GetString(-1797543847));
        array[2] = GetProductDisplayName();
        _worker.Debugger?.Information(StringResources.GetString(-1797543908));
        // Guards against a null connection or a failing Product read; either leaves the expected
        // product unchanged.
        try
        {
            if (_connection.Product == eProduct.DocumentsCorePack && !string.IsNullOrEmpty(GetCustomLabel()))
            {
                array[2] = eProductDisplayName.AutoMerge;
            }
        }
        catch
        {
        }
        try
        {
            // Compared case-insensitively as strings; a null slot throws, and the catch below
            // turns that into an error status.
            if (array[1].ToString().ToLower() == array[2].ToString().ToLower())
            {
                array[3] = _statusOk;
            }
            else
            {
                array[3] = _statusError;
            }
        }
        catch
        {
            array[3] = _statusError;
        }
        _mainRows.Add(array);
        // Build-date row: status follows only MaintainanceExpired; any exception while reading the
        // values drops the whole row, because Add is the last step inside the try.
        try
        {
            array = new object[5];
            array[4] = StringResources.GetString(-1797543697);
            array[0] = StringResources.GetString(-1797543744);
            array[1] = _licenseResult.MaintainanceExpirationDate.ToString();
            array[2] = _licenseResult.LicenseRequestInfo.ApplicationBuildTS.ToString();
            if (!_licenseResult.MaintainanceExpired)
            {
                array[3] = _statusOk;
            }
            else
            {
                array[3] = _statusError;
            }
            _mainRows.Add(array);
        }
        catch
        {
        }
        // The licence state row goes into the state rows: valid gives OK, invalid gives error, any
        // other state gives warning.
        array = new object[5];
        array[4] = StringResources.GetString(-1797543769);
        array[0] = StringResources.GetString(-1797543782);
        array[2] = _licenseResult.LicenseState.ToString();
        if (_licenseResult.LicenseState == LicenseResult.eLicenseStates.valid)
        {
            array[3] = _statusOk;
        }
        else if (_licenseResult.LicenseState == LicenseResult.eLicenseStates.invalid)
        {
            array[3] = _statusError;
        }
        else
        {
            array[3] = _statusWarning;
        }
        _stateRows.Add(array);
        // A user-access state row is added only for two licence model descriptions taken from
        // resources; it reuses the state row label.
        if (_licenseResult.LicenseModellDescription == StringResources.GetString(-1797601272) || _licenseResult.LicenseModellDescription == StringResources.GetString(-1797600456))
        {
            array = new object[5];
            array[4] = StringResources.GetString(-1797543799);
            array[0] = StringResources.GetString(-1797543782);
            array[2] = _licenseResult.UserAccessState.ToString();
            if (_licenseResult.UserAccessState == LicenseResult.eUserAccessStatus.accessPossible)
            {
                array[2] = _licenseResult.UserAccessState.ToString();
                array[3] = _statusOk;
            }
            else if (_licenseResult.UserAccessState == LicenseResult.eUserAccessStatus.accessDenied)
            {
                array[2] = _licenseResult.UserAccessState.ToString();
                array[3] = _statusError;
            }
            else
            {
                array[3] = _statusWarning;
            }
            _stateRows.Add(array);
        }
        _worker.Debugger?.Information(StringResources.GetString(-1797543584));
    }
}

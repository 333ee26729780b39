/*
 * Answers a license request inside a CRM plugin and writes an XML-style reply string into the
 * plugin's output parameters. ValidateLicense checks that the calling user is not impersonated and
 * reads a client version and a Base64 code from the request document. It confirms through
 * HasLicense that the user holds a license record and looks the decoded code up through the
 * organization service. It then encrypts the owning user id and, on request, standard and bypass
 * keys built by GetEncryptedAuthKey from GetLicenseInfo and EncryptLicenseCode. Failures in these
 * steps become an error element in the reply rather than an exception.
 */
using System;
using System.Linq;

/// <summary>
/// Validates license requests.
/// </summary>
internal sealed class LicenseValidator
{
    /// <summary>
    /// Set once by the constructor and copied into the header of every reply, both the success
    /// reply and the error reply.
    /// </summary>
    private string productName = string.Empty;
    private string assemblyVersion = string.Empty;

    /// <summary>
    /// Initialize a new instance of the <see cref="LicenseValidator"/> class.
    /// </summary>
    /// <param name="productName"> The Assembly Product Name.</param>
    /// <param name="assemblyVersion"> The Assembly Version.</param>
    internal LicenseValidator(string productName, string assemblyVersion)
    {
        this.productName = productName;
        this.assemblyVersion = assemblyVersion;
    }

    /// <summary>
    /// Validates the license request and writes the response.
    /// </summary>
    /// <param name="request"> The request input parameters.</param>
    /// <param name="worker"> Default Worker.</param>
    /// <returns> True or False.</returns>
    internal bool ValidateLicense(System.Xml.XmlDocument request, Storage.CrmDataProvider.PluginBase.DefaultWorker<Storage.CrmDataProvider.ManagedConnection> worker)
    {
        // Debugger is optional: the null-conditional call skips logging when it is absent, here
        // and at the end.
        worker.Debugger?.Information(StringResources.GetString(-1797632712));

        System.Text.StringBuilder result = new System.Text.StringBuilder();

        // The flag starts true and only the last statement of the inner try clears it, so any
        // exception before that point selects the error reply. The three keys stay null unless
        // their step is reached.
        bool hasError = true;
        string errorMessage = StringResources.GetString(-1797632722);
        string authKey = null;
        string standardKey = null;
        string bypassKey = null;
        try
        {
            try
            {
                // A missing Tag or context yields Guid.Empty, which the next check rejects with
                // its own message instead of failing on a null reference.
                System.Guid initiatingUserId = worker?.Tag?.context?.InitiatingUserId ?? Guid.Empty;
                System.Guid userId = worker?.Tag?.context?.UserId ?? Guid.Empty;

                if (initiatingUserId == Guid.Empty)
                {
                    throw new Exception(StringResources.GetString(-1797632763));
                }

                if (userId == Guid.Empty)
                {
                    throw new Exception(StringResources.GetString(-1797632524));
                }

                // Requires the initiating user and the effective user to be the same, so a call
                // made on behalf of another user is refused.
                if (initiatingUserId != userId)
                {
                    throw new Exception(StringResources.GetString(-1797632537));
                }

                System.Xml.XmlNodeList versionNodes = request.GetElementsByTagName(StringResources.GetString(-1797632546));
                // Exactly one version element with non-blank text is accepted; an absent or
                // repeated element fails the same way.
                if (versionNodes == null || versionNodes.Count != 1 || string.IsNullOrWhiteSpace(versionNodes[0].InnerText))
                {
                    throw new Exception(StringResources.GetString(-1797632570));
                }

                Version clientVersion;
                try
                {
                    // System.Version needs two to four numeric parts, for example "1.2.3". Text
                    // such as "1" or "abc" throws and is replaced by a resource message.
                    clientVersion = new Version(versionNodes[0].InnerText);
                }
                catch
                {
                    throw new Exception(StringResources.GetString(-1797632586));
                }

                // Version compares part by part as numbers, so 1.9 is lower than 1.10 even though
                // "1.9" sorts after "1.10" as text.
                if (clientVersion < new Version(StringResources.GetString(-1797587501)))
                {
                    throw new Exception(StringResources.GetString(-1797632597));
                }

                System.Text.StringBuilder licenseMessages = new System.Text.StringBuilder();
                // HasLicense gathers its reasons in licenseMessages, and they are appended to the
                // exception text only when any were written.
                if (!HasLicense(initiatingUserId, worker, licenseMessages))
                {
                    throw new Exception(StringResources.GetString(-1797632616) + (licenseMessages?.Length > 0 ? StringResources.GetString(-1797610377) + licenseMessages?.ToString() : string.Empty));
                }

                System.Xml.XmlNodeList codeNodes = request.GetElementsByTagName(StringResources.GetString(-1797632630));
                if (codeNodes == null || codeNodes.Count != 1 || string.IsNullOrWhiteSpace(codeNodes[0].InnerText))
                {
                    throw new Exception(StringResources.GetString(-1797633422));
                }

                string codeValue = null;
                try
                {
                    // Invalid Base64 throws a FormatException, which is reported as a resource
                    // message. The decoded bytes are read as ASCII, so non-ASCII bytes become '?'.
                    codeValue = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(codeNodes[0].InnerText));
                }
                catch (Exception)
                {
                    throw new Exception(StringResources.GetString(-1797633437));
                }

                if (string.IsNullOrWhiteSpace(codeValue))
                {
                    throw new Exception(StringResources.GetString(-1797633450));
                }

                // An element with empty text (for example <x/>) turns on skipUserCheck. An element
                // with any text, or a repeated element, leaves the flag false.
                bool skipUserCheck = false;
                try
                {
                    System.Xml.XmlNodeList skipNodes = request.GetElementsByTagName(StringResources.GetString(-1797633462));
                    if (skipNodes != null && skipNodes.Count == 1 && skipNodes[0].InnerText == string.Empty)
                    {
                        skipUserCheck = true;
                    }
                }
                catch
                {
                    throw new Exception(StringResources.GetString(-1797633486));
                }

                // Finds the record whose code attribute equals the decoded text and fetches one
                // column, which is read below as the owning user id.
                Microsoft.Xrm.Sdk.Query.QueryExpression query = new Microsoft.Xrm.Sdk.Query.QueryExpression(StringResources.GetString(-1797616682));
                query.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(StringResources.GetString(-1797598983));
                query.Criteria.AddCondition(StringResources.GetString(-1797607387), Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, codeValue);
                Microsoft.Xrm.Sdk.EntityCollection records = null;
                try
                {
                    records = worker.PluginManager.Service.RetrieveMultiple(query);
                }
                catch (Exception)
                {
                    throw new Exception(StringResources.GetString(-1797633504));
                }

                // A null result gives null != 1, which is true, so a null result fails like zero
                // matches or several matches do.
                if (records?.Entities.Count != 1)
                {
                    throw new Exception(StringResources.GetString(-1797633514));
                }

                Guid recordUserId = Guid.Empty;
                try
                {
                    // A missing attribute or a value that is not a boxed Guid throws here; both
                    // cases become the same resource message.
                    recordUserId = (Guid)records.Entities[0].Attributes[StringResources.GetString(-1797598983)];
                }
                catch
                {
                    throw new Exception(StringResources.GetString(-1797633532));
                }

                if (recordUserId == Guid.Empty)
                {
                    throw new Exception(StringResources.GetString(-1797633288));
                }

                // In skip mode the code record may belong to any user. Otherwise it must belong to
                // the initiating user.
                if (!skipUserCheck && recordUserId != initiatingUserId)
                {
                    throw new Exception(StringResources.GetString(-1797633298));
                }

                bool includeKeys = false;
                try
                {
                    // Keys can only be requested when the user check is active, so skip mode
                    // replies with the auth key alone.
                    if (!skipUserCheck)
                    {
                        System.Xml.XmlNodeList keyNodes = request.GetElementsByTagName(StringResources.GetString(-1797633316));
                        if (keyNodes != null && keyNodes.Count == 1 && keyNodes[0].InnerText == string.Empty)
                        {
                            includeKeys = true;
                        }
                    }
                }
                catch (Exception)
                {
                    throw new Exception(StringResources.GetString(-1797633298));
                }

                bool includeBoth = false;
                bool bypassOnly = false;
                try
                {
                    // One mode text sets includeBoth and another sets bypassOnly. Any other text,
                    // or an absent or repeated element, sets neither, which selects the standard
                    // key only.
                    System.Xml.XmlNodeList modeNodes = request.GetElementsByTagName(StringResources.GetString(-1797633340));
                    if (modeNodes != null && modeNodes.Count == 1)
                    {
                        string mode = modeNodes[0].InnerText;
                        if (mode == StringResources.GetString(-1797633332))
                        {
                            includeBoth = true;
                        }
                        else if (mode == StringResources.GetString(-1797633356))
                        {
                            bypassOnly = true;
                        }
                    }
                }
                catch (Exception)
                {
                    throw new Exception(StringResources.GetString(-1797633348));
                }

                try
                {
                    // The auth key is the encrypted user id from the code record, not the code
                    // itself.
                    authKey = EncryptLicenseCode(recordUserId);
                }
                catch (Exception e)
                {
                    throw new Exception(StringResources.GetString(-1797633390) + (e?.Message));
                }

                if (includeKeys)
                {
                    if (includeBoth || !bypassOnly)
                    {
                        standardKey = GetEncryptedAuthKey(worker, false);
                    }

                    if (includeBoth | bypassOnly)
                    {
                        bypassKey = GetEncryptedAuthKey(worker, true);
                    }
                }

                hasError = false;
            }
            catch (Exception e)
            {
                // Inner messages are added after the base error text, joined by a resource
                // separator. A blank message leaves the base text unchanged.
                if (e != null && !string.IsNullOrWhiteSpace(e.Message))
                {
                    errorMessage = errorMessage + StringResources.GetString(-1797633384) + e.Message;
                }

                hasError = true;
            }

            result.Append(StringResources.GetString(-1797633408));

            result.Append(StringResources.GetString(-1797633167) + this.productName + StringResources.GetString(-1797633182));

            result.Append(StringResources.GetString(-1797633172) + this.assemblyVersion + StringResources.GetString(-1797633192));

            // The error reply is also used when no step failed but authKey is blank.
            if (hasError || string.IsNullOrWhiteSpace(authKey))
            {
                // Only the error text passes through GetXmlEncodedString. Product name, version
                // and keys are concatenated into the reply as they are.
                result.Append(StringResources.GetString(-1797633211) + Storage.Plugins.General.GetXmlEncodedString(errorMessage, false) + StringResources.GetString(-1797633225));
            }
            else
            {
                string standardKeyXml = string.Empty;
                if (!string.IsNullOrWhiteSpace(standardKey))
                {
                    // An empty string is concatenated between the two closing resource parts, so
                    // that slot is always empty in the standard key fragment.
                    standardKeyXml = StringResources.GetString(-1797633242) + standardKey + StringResources.GetString(-1797633256) + string.Empty + StringResources.GetString(-1797633270);
                }

                string bypassKeyXml = string.Empty;
                if (!string.IsNullOrWhiteSpace(bypassKey))
                {
                    // A key fragment is included only when its key was produced, so an unrequested
                    // key leaves no element in the reply.
                    bypassKeyXml = StringResources.GetString(-1797633039) + bypassKey + StringResources.GetString(-1797633045);
                }

                result.Append(StringResources.GetString(-1797633063) + authKey + StringResources.GetString(-1797633100) + standardKeyXml + bypassKeyXml + StringResources.GetString(-1797633110));
            }

            // After the closing part, the whole string goes onto the first entity of an
            // EntityCollection output parameter. A missing parameter, a value of another type, or
            // an empty collection throws there and reaches the outer catch.
            result.Append(StringResources.GetString(-1797633129));

            ((Microsoft.Xrm.Sdk.EntityCollection)worker.PluginManager.Context.OutputParameters[StringResources.GetString(-1797633147)]).Entities[0].Attributes[StringResources.GetString(-1797633948)] = result.ToString();

            worker.Debugger?.Information(StringResources.GetString(-1797633958));
            // Reached after either kind of reply is stored. The method never returns false; it
            // returns true or throws.
            return true;
        }
        catch (Exception e)
        {
            // Only failures while building or storing the reply reach this catch, because the
            // inner catch absorbs validation errors. The original exception is logged and kept as
            // the inner exception.
            worker.Debugger?.Error(StringResources.GetString(-1797633970), e);
            throw new Exception(StringResources.GetString(-1797633988), e);
        }
    }

    /// <summary>
    /// Get Encrypted AuthKey based On Code.
    /// </summary>
    /// <param name="worker"> The Default Worker.</param>
    /// <param name="bypass"> Set True to get bypass Code.</param>
    /// <returns> Returns Encrypted AuthKey.</returns>
    private string GetEncryptedAuthKey(Storage.CrmDataProvider.PluginBase.DefaultWorker<Storage.CrmDataProvider.ManagedConnection> worker, bool bypass)
    {
        // GetLicenseInfo mostly reports problems by returning Guid.Empty and writing to messages.
        // The catch here only covers exceptions that escape it.
        System.Text.StringBuilder messages = new System.Text.StringBuilder();
        System.Guid codeKey = Guid.Empty;
        try
        {
            codeKey = GetLicenseInfo(worker, messages, bypass).Key;
        }
        catch (Exception e)
        {
            throw new Exception(StringResources.GetString(-1797634024) + e?.Message);
        }

        if (codeKey == Guid.Empty)
        {
            // The collected messages explain an empty key. When none were written, a fallback
            // resource text is used instead.
            throw new Exception(StringResources.GetString(-1797634036) + (messages != null && messages.Length > 0 ? messages?.ToString() : StringResources.GetString(-1797633796)));
        }

        string encrypted = null;
        try
        {
            // The record's Id is what gets encrypted; the code string returned with it is not used
            // here.
            encrypted = EncryptLicenseCode(codeKey);
        }
        catch (Exception e)
        {
            throw new Exception(StringResources.GetString(-1797633837) + e?.Message);
        }

        return encrypted;
    }

    /// <summary>
    /// Get License Info.
    /// </summary>
    /// <param name="worker"> Instance of DefaultWorker.</param>
    /// <param name="messages"> The StringBuilder.</param>
    /// <param name="bypass"> Input True to get bypass Record.</param>
    /// <returns> Code Key, Company Name.</returns>
    private System.Collections.Generic.KeyValuePair<System.Guid, string> GetLicenseInfo(Storage.CrmDataProvider.PluginBase.DefaultWorker<Storage.CrmDataProvider.ManagedConnection> worker, System.Text.StringBuilder messages, bool bypass)
    {
        // This default pair is returned on every failure path. Only a single matching record
        // replaces it.
        System.Collections.Generic.KeyValuePair<System.Guid, string> info = new System.Collections.Generic.KeyValuePair<System.Guid, string>(Guid.Empty, string.Empty);
        try
        {
            Microsoft.Xrm.Sdk.Query.QueryExpression query = new Microsoft.Xrm.Sdk.Query.QueryExpression(StringResources.GetString(-1797616682));
            try
            {
                query.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(StringResources.GetString(-1797598983), StringResources.GetString(-1797607387));
                // The compared Guid is parsed from one of two resource strings, chosen by bypass,
                // after a resource substring is removed. A parse failure is caught below and
                // reported as a message.
                query.Criteria.AddCondition(StringResources.GetString(-1797633832), Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, new System.Guid((bypass ? StringResources.GetString(-1797633666) : StringResources.GetString(-1797633844)).Replace(StringResources.GetString(-1797607001), string.Empty)));
                // The second condition requires a boolean attribute to be false; HasLicense checks
                // for the same attribute name.
                query.Criteria.AddCondition(StringResources.GetString(-1797599199), Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, false);
            }
            catch (Exception)
            {
                messages?.AppendLine(StringResources.GetString(-1797633752));
                return info;
            }

            Microsoft.Xrm.Sdk.EntityCollection records = null;
            try
            {
                records = worker.PluginManager.Service.RetrieveMultiple(query);
            }
            catch (Exception)
            {
                messages?.AppendLine(StringResources.GetString(-1797633766));
                return info;
            }

            // A null collection or null Entities counts as zero matches.
            switch (records?.Entities?.Count ?? 0)
            {
                case 0:
                    messages?.AppendLine(StringResources.GetString(-1797633788));
                    break;
                case 1:
                    // The key is the record Id. The value is the code attribute, which
                    // GetAttributeValue returns as null when it is absent.
                    info = new System.Collections.Generic.KeyValuePair<System.Guid, string>(records.Entities[0].Id, records.Entities[0].GetAttributeValue<string>(StringResources.GetString(-1797607387)));
                    break;
                default:
                    // The default branch is only reached with two or more matches, so this check
                    // always holds there.
                    if (records.Entities.Count > 1)
                    {
                        messages?.AppendLine(StringResources.GetString(-1797633546));
                    }

                    break;
            }
        }
        catch (Exception)
        {
            // Any other failure resets the pair to empty, so callers see the same result as "not
            // found".
            messages?.AppendLine(StringResources.GetString(-1797633568));
            info = new System.Collections.Generic.KeyValuePair<System.Guid, string>(System.Guid.Empty, string.Empty);
        }

        return info;
    }

    /// <summary>
    /// Checks the license for the given id.
    /// </summary>
    /// <param name="id"> The id to check.</param>
    /// <param name="worker"> The Default Worker.</param>
    /// <param name="messages"> String Builder.</param>
    /// <returns> True if valid.</returns>
    private bool HasLicense(System.Guid id, Storage.CrmDataProvider.PluginBase.DefaultWorker<Storage.CrmDataProvider.ManagedConnection> worker, System.Text.StringBuilder messages)
    {
        // The user id is formatted into the FetchXML text with Guid's default hyphenated form, for
        // example 00000000-0000-0000-0000-000000000000.
        bool isValid = false;
        try
        {
            if (id == Guid.Empty)
            {
                messages?.AppendLine(StringResources.GetString(-1797633582));
                return false;
            }

            string fetchXml = StringResources.GetString(-1797633569);
            fetchXml += StringResources.GetString(-1797630211) + id + StringResources.GetString(-1797616093);
            fetchXml += StringResources.GetString(-1797630147);
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            try
            {
                // Parsing only checks that the built string is well-formed XML. The query itself
                // is sent as the string.
                document.LoadXml(fetchXml);
            }
            catch (Exception)
            {
                messages?.AppendLine(StringResources.GetString(-1797630009));
                return false;
            }

            Microsoft.Xrm.Sdk.EntityCollection records = null;
            try
            {
                records = worker.PluginManager.Service.RetrieveMultiple(new Microsoft.Xrm.Sdk.Query.FetchExpression(fetchXml));
            }
            catch (Exception)
            {
                messages?.AppendLine(StringResources.GetString(-1797630032));
                return false;
            }

            // A null result would throw here and fall into the catch, which yields false. A
            // license counts as valid when any returned row contains the attribute at all,
            // whatever its value.
            if (records.Entities.Count > 0)
            {
                if (records.Entities.FirstOrDefault(t => t.Attributes.Contains(StringResources.GetString(-1797599199))) != null)
                {
                    isValid = true;
                }
            }
        }
        catch (Exception)
        {
            // Unexpected failures return false without adding a message, so callers may see an
            // empty reason.
            isValid = false;
        }

        return isValid;
    }

    /// <summary>
    /// Get Encrypted AuthKey based On License Code.
    /// </summary>
    /// <param name="licenseCode"> The License Code.</param>
    /// <returns> Return Encrypted AuthKey.</returns>
    /// <exception cref="Exception">In case of failure.</exception>
    private string EncryptLicenseCode(System.Guid licenseCode)
    {
        string encrypted = null;
        try
        {
            // Guid.ToString gives the 36-character hyphenated form, and that text is what gets
            // encrypted.
            encrypted = Storage.CrmDataProvider.Licensing.LicenseCryptography.EncryptData(licenseCode.ToString());
        }
        catch (Exception)
        {
            // The original exception is dropped, so callers only see this resource message.
            throw new Exception(StringResources.GetString(-1797630019));
        }

        // The output is rejected if it is blank, contains a resource substring, or is shorter than
        // 40 characters. A 39-character result therefore fails even though encryption succeeded.
        if (string.IsNullOrWhiteSpace(encrypted) || encrypted.Contains(StringResources.GetString(-1797637779)) || encrypted.Length < 40)
        {
            throw new Exception(StringResources.GetString(-1797630034));
        }

        return encrypted;
    }
}

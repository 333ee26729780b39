/*
 * Answers a retrieve query by replacing one attribute of the first returned record with an XML
 * reply, but only when the query carries the name condition that FetchAnalysis looks for. The
 * condition's value decides what runs. Text starting with "<" is parsed as a command document and
 * sent to a tenant check, a user-role count or a security-token check. Any other text is read as a
 * product name, optionally followed by comma-separated flags, and runs a licence check.
 * ExecutePlugin creates the ManagedConnection and stores it in inWP.Tag first, the count and
 * licence helpers read it from there, and licence results live in a static cache shared across
 * executions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.Licensing;
using Storage.CrmDataProvider.MetaData;
using Storage.CrmDataProvider.PerfectCoding;
using Storage.CrmDataProvider.PluginBase;
using Storage.MSGraphAPI;
using Storage.Plugins.Common;
using Settings = Storage.CrmDataProvider.Titan.Settings;

namespace Storage.Plugins.CheckLicense
{
    public partial class CheckLicensePlugin : IPlugin
    {
        /// <summary>
        /// Each command name is compared, exactly and case-sensitively, with the inner text of the
        /// command element in the parsed XML; a value matching none of the three makes
        /// ExecutePlugin throw.
        /// </summary>
        public readonly string _CommandCheckGraphId = "commandCheckGraphId";
        public readonly string _CommandCountUserInfo = "commandCountUserInfo";
        public readonly string _CommandAppUserSecurityToken = "commandGetAppUserSecurityToken";
        /// <summary>
        /// Inserted between two resource fragments at the top of every reply this class writes, so
        /// all reply shapes share the same wrapping element.
        /// </summary>
        readonly string _ReturnElementName = "crmscripture";

        /// <summary>
        /// Each value is an eleven-slot array written by GenLicense: 0 message, 1 short-count flag,
        /// 2 short-count helper text, 3 granted licences, 4 report builder, 5 a licensing setting,
        /// 6 the DateTime it was stored, 7 licenseValid, 8 and 9 further settings, 10 the
        /// organization id. Being static it outlives a single execution. GenLicense may also set
        /// values to null when it resets entries, and a later lookup treats a null value as a miss.
        /// </summary>
        static private ConcurrentDictionary<string, object[]> _licenseCashe = new ConcurrentDictionary<string, object[]>();


        /// <summary>
        /// The platform entry point only builds a DefaultWorker around ExecutePlugin with the name
        /// "CheckLicense"; the worker object itself is not kept.
        /// </summary>
        [MethodName("ExecuteCL.Execute")]
        public void Execute(IServiceProvider serviceProvider)
        {
            new DefaultWorker<ManagedConnection>(serviceProvider, ExecutePlugin, "CheckLicense");
        }



        /// <summary>
        /// Exceptions raised in the body are caught and only logged, so the retrieve completes with
        /// whatever the attribute holds when the error happened. On the command path that is the
        /// error notice written just before the throw; on the product path the catch block writes
        /// an error reply itself.
        /// </summary>
        public void ExecutePlugin(DefaultWorker<ManagedConnection> inWP)
        {

            inWP.DebugEntityName = "titan_crmProducts";

            // This outer try only adds a logging catch around reading the conditions.
            // GetConditions builds the map of conditions to look for from a resource key, and
            // FindCondition later fills in whether each was found and its value.
            try
            {
                // The conditions found here decide the request type. Only queries with the name
                // condition are handled; all others pass through untouched.
                Dictionary<string, strConditions> lookFor = FetchAnalysis.GetConditions(StringResources.GetString(-1797630745), true);

                try
                {
                    inWP.Debugger?.Information("Ticks: " + DateTime.UtcNow.Ticks.ToString());

                    // The connection starts with an undefined product; GenerateCountUserInfoHTML
                    // and CheckLicense assign the real product once it has been read from the
                    // request.
                    var localCrmDatabaseOperations = new ManagedConnection(Settings.eProduct.Undefined, Settings.eProductType.server);

                    // The connection is given the plugin's context and organization service, and
                    // later helpers reach both through inWP.Tag.
                    localCrmDatabaseOperations.Init(inWP.PluginManager.Context, inWP.PluginManager.Service);

                    // Storing the connection in inWP.Tag is what lets GenerateCountUserInfoHTML,
                    // GenLicense and CheckLicense reach it; the product path also sets
                    // GraphTenantId on it before calling GenLicense.
                    inWP.Tag = localCrmDatabaseOperations;
                    localCrmDatabaseOperations.localDebugger = inWP.Debugger;

                    var dbg = inWP.Debugger;

                    localCrmDatabaseOperations.OrganizationID = inWP.PluginManager.Context.OrganizationId;

                    XmlDocument xmlDocument;

                    PluginSettings pluginSettings;

                    try
                    {
                        inWP.Debugger?.Information("Analysing fetch");
                        // FindCondition scans the query held by the worker and marks, for each
                        // entry in lookFor, whether it was found and what value it had.
                        FetchAnalysis.FindCondition(inWP, lookFor);

                        // The "name" key must be present in the map from GetConditions, or the
                        // indexer throws KeyNotFoundException, which the catch below logs. Queries
                        // without this condition fall through to a log line, and the output stays
                        // as the platform produced it.
                        if (lookFor["name"].found)
                        {
                            // Everything in this block is diagnostics and runs only while a
                            // debugger is attached to the worker; a failing WhoAmI call is logged
                            // and does not stop the request.
                            if (inWP.Debugger != null)
                            {
                                inWP.Debugger.Information("Erkenne RequestTyp 'License'");

                                inWP.Debugger.Information("Context: " + lookFor[StringResources.GetString(-1797633948)].returnXML);

                                inWP.Debugger.Information("pre LicHlp: " + StringResources.GetString(-1797587501));
                                try
                                {
                                    inWP.PluginManager.Service.Execute(new WhoAmIRequest());
                                }
                                catch (Exception ex)
                                {
                                    inWP.Debugger.Error("Fehler bei Abfrage WhoAmI", ex);
                                }
                                // Differing UserId and InitiatingUserId means the call runs on
                                // behalf of another user; this is only logged.
                                if (localCrmDatabaseOperations.context.UserId != localCrmDatabaseOperations.context.InitiatingUserId)
                                {
                                    inWP.Debugger.Information("Achtung Aufruf im Impersonation Modus");
                                }
                            }

                            // The value that drives the rest of the method is read from a second
                            // condition under a resource key, not from the "name" entry tested
                            // above.
                            string xmlString = lookFor[StringResources.GetString(-1797633948)].returnXML;
                            inWP.Debugger?.Information("CheckLicensePlugin xmlString: " + xmlString);

                            // A blank value leaves the output untouched apart from a log line.
                            if (!string.IsNullOrWhiteSpace(xmlString))
                            {
                                inWP.Debugger?.Information("CheckLicensePlugin !string.IsNullOrWhiteSpace(xmlString)");

                                // wenn das Ergebnis leer ist, die Konfiguration fehlt noch in der CRM DB
                                EntityCollection ec = (EntityCollection)inWP.PluginManager.Context.OutputParameters["BusinessEntityCollection"];
                                // An empty result means the settings record does not exist yet.
                                // CreateDefaultSettings then creates one and returns the resource
                                // marker, and the method stops with the output still empty. Any
                                // other return value, including its diagnostic texts, lets
                                // processing go on.
                                if (ec.Entities.Count == 0)
                                {
                                    inWP.Debugger?.Information("CheckLicensePlugin ec.Entities.Count == 0");
                                    string returnDefaultSettings = CreateDefaultSettings(inWP);
                                    inWP.Debugger?.Information("CheckLicensePlugin returnDefaultSettings: " + returnDefaultSettings);

                                    if (returnDefaultSettings == StringResources.GetString(-1797631388))
                                    {
                                        return;
                                    }
                                }

                                inWP.Debugger?.Information("CheckLicensePlugin weiter");


                                // A leading "<" selects command mode, which parses the whole value
                                // as XML; anything else is treated as a product name with optional
                                // flags, for example "Foo,usems365".
                                if (xmlString.StartsWith("<"))
                                {
                                    try
                                    {
                                        inWP.Debugger?.Information("CheckLicensePlugin parsing xmlString");
                                        // A notice is written into the attribute first, so the
                                        // caller still receives text if a command fails before
                                        // writing its own reply; the catch below replaces it with
                                        // the same notice plus the exception message.
                                        ec.Entities[0].Attributes[StringResources.GetString(-1797633948)] = (object)"Achtung: Fixing eines Bugs: - XML-Datensatz wurde abgelegt, aber Commandline CrmScripture wurde nicht gefunden!";

                                        xmlDocument = new XmlDocument();
                                        try
                                        {
                                            // A parse failure is rethrown with the parser's
                                            // message appended and ends up in the catch below.
                                            xmlDocument.LoadXml(xmlString);

                                        }
                                        catch (Exception ex)
                                        {
                                            throw new Exception("Fehler in LorlaLia-License XML: " + ex.Message);
                                        }

                                        // The command element's tag name comes from a resource.
                                        // When the document lacks it, the XmlNodeList indexer
                                        // yields null and reading InnerText throws, which the
                                        // catch below turns into the error notice.
                                        string commandVariable = xmlDocument.GetElementsByTagName(StringResources.GetString(-1797631244))[0].InnerText;

                                        inWP.Debugger?.Information("CheckLicensePlugin commandVariable: " + commandVariable);

                                        // Each command writes its own reply into the attribute of
                                        // the first record; this method only dispatches and logs.
                                        if (commandVariable == _CommandCheckGraphId)
                                        {
                                            // run command
                                            CheckTMLBase(xmlDocument, inWP);
                                        }
                                        else if (commandVariable == _CommandCountUserInfo)
                                        {
                                            inWP.Debugger?.Information("CheckLicensePlugin CHECK _CommandCountUserInfo");
                                            try
                                            {
                                                // The bool result is only logged. On a reported
                                                // failure GenerateCountUserInfoHTML still writes an
                                                // error reply, and only exceptions reach the catch.
                                                bool ret = GenerateCountUserInfoHTML(xmlDocument, inWP);

                                                inWP.Debugger?.Information("CheckLicensePlugin _CommandCountUserInfo.GenerateCountUserInfoHTML(xmlDocument, inWP);:" + ret.ToString());
                                            }
                                            catch (Exception exxx)
                                            {
                                                inWP.Debugger?.Error("CheckLicensePlugin !GenerateCountUserInfoHTML(xmlDocument, inWP): " + exxx?.Message);
                                                throw;
                                            }
                                        }
                                        else if (commandVariable == _CommandAppUserSecurityToken)
                                        {
                                            inWP.Debugger?.Information("CheckLicensePlugin CHECK _CommandAppUserSecurityToken");
                                            try
                                            {
                                                // LicenseValidator gets the reply element name and
                                                // the command name, so its reply carries the same
                                                // wrapping element and command as the other
                                                // commands.
                                                LicenseValidator token = new LicenseValidator(_ReturnElementName, _CommandAppUserSecurityToken);

                                                bool ret = token.ValidateLicense(xmlDocument, inWP);

                                                inWP.Debugger?.Information("CheckLicensePlugin token.GetCrmMsGraphAppUserSecurityToken(xmlDocument, inWP);:" + ret.ToString());
                                            }
                                            catch (Exception exxx)
                                            {
                                                inWP.Debugger?.Error("CheckLicensePlugin !GetCrmMsGraphAppUserSecurityToken(xmlDocument, inWP): " + exxx?.Message, exxx);
                                                throw new Exception("CheckLicensePlugin !GetCrmMsGraphAppUserSecurityToken(xmlDocument, inWP)", exxx);
                                            }
                                        }
                                        else
                                        {
                                            // An unknown command is thrown so the catch below
                                            // records it in the attribute.
                                            throw new Exception("Die übergebene Aufrufvariable wird nicht unterstützt");
                                        }
                                    }
                                    catch (Exception f)
                                    {
                                        // Overwrites the earlier notice with one carrying the
                                        // failure message, then rethrows. The rethrown exception
                                        // is caught further out and only logged, so this text is
                                        // what the query returns.
                                        ec.Entities[0].Attributes[StringResources.GetString(-1797633948)] = (object)("Achtung: Ausgezeichneter Fehler: - XML-Datensatz wurde abgelegt, aber Commandline CrmScripture wurde nicht gefunden! :" + f?.Message);
                                        throw new Exception("CheckLicensePlugin - XML-Datensatz wurde abgelegt, aber Commandline CrmScripture wurde nicht gefunden! :" + f.Message);
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        inWP.Debugger?.Information("CheckLicensePlugin elseCheckLicensePlugin ");

                                        // Flags after the first comma are matched
                                        // case-insensitively through ToLower; "usems365" is the
                                        // only one recognised, and others are ignored.
                                        bool useLegacyAPICalls = false;
                                        if (xmlString.Contains(','))
                                        {
                                            // Example: "Foo,UseMS365,x" splits into three parts.
                                            // The product name becomes "Foo", the second part
                                            // lowercases to "usems365" and sets useLegacyAPICalls,
                                            // and "x" is ignored.
                                            string[] xmlStrings = xmlString.Split(',');
                                            xmlString = xmlStrings[0];
                                            for (int i = 1; i < xmlStrings.Length; i++)
                                            {
                                                switch (xmlStrings[i].ToLower())
                                                {
                                                    case "usems365":
                                                        useLegacyAPICalls = true;
                                                        break;
                                                }
                                            }
                                        }
                                        // An unrecognised product name yields Undefined and is
                                        // thrown, and the catch at the end of this branch turns it
                                        // into an error reply.
                                        Settings.eProduct productName = ProductHelper.GetProductNameOfStringProductName(xmlString);
                                        inWP.Debugger?.Information(":::::" + productName.ToString() + "::::::" + useLegacyAPICalls.ToString());

                                        if (productName == Settings.eProduct.Undefined)
                                        {
                                            string s = "Die übergebene Produktbezeichnung wird nicht unterstützt." + xmlString;
                                            inWP.Debugger?.Information(s);
                                            throw new Exception(s);
                                        }

                                        // Settings are looked up for the product with these four
                                        // keys; GenLicense and CheckLicense later read further
                                        // keys from the same PluginSettings object.
                                        pluginSettings = inWP.PluginManager.Settings(productName.ToString(),
                                            new List<string>
                                            {
                                                "titan_MSGraphAPI_ClientId",
                                                "titan_Use_MSGraph_API_Licensing",
                                                "titan_MSGraph_Bearer",
                                                "titan_MSGraph_Bearer_AADURL"
                                            });

                                        inWP.Debugger?.Information(":::::" + productName.ToString());

                                        inWP.Debugger?.Information("Die titan_MSGraphPluginSettings: " + Environment.NewLine + string.Join(Environment.NewLine, pluginSettings.Settings.Select(p => p.Name)));

                                        inWP.Debugger?.Information("Die titan_MSGraphAPI_ClientId:" + inWP.PluginManager.Context.OrganizationId.ToString() + StringResources.GetString(-1797631974));
                                        inWP.Debugger?.Information(StringResources.GetString(-1797632000) + inWP.PluginManager.Context.UserId.ToString() + StringResources.GetString(-1797631974));

                                        // GraphTenantId is set on the shared connection here, and
                                        // CheckLicense reads it to decide whether to switch on the
                                        // Graph cache.
                                        inWP.Tag.InitParameters.GraphTenantId = pluginSettings["titan_MSGraph_Bearer_AADURL"];

                                        bool roleCheckOnly = false;
                                        bool checkLockedUsers = false;
                                        // A null answer from the per-user check counts as false.
                                        // With per-user licensing, the cache key is extended by
                                        // the initiating user. When that user lacks the access
                                        // flag, roleCheckOnly becomes true, which makes GenLicense
                                        // skip its cache lookup.
                                        if (LicenseHelperDotNet.CheckIfLicenseIsPerUser(pluginSettings["titan_Use_MSGraph_API_Licensing"]).GetValueOrDefault())
                                        {
                                            checkLockedUsers = true;
                                            roleCheckOnly = !LicenseHelperDotNet.CheckUserHasAccessFlagInternalPublic(pluginSettings["titan_MSGraph_Bearer"], inWP.Tag);
                                        }

                                        StringBuilder ecEntitie = null;
                                        string filterTokenString = string.Empty;
                                        bool countUserInfoShort = false;
                                        string countUserInfoShortHelperString = string.Empty;
                                        // filterTokenString receives GenLicense's message and
                                        // becomes the reply's returnText.
                                        ecEntitie = GenLicense(inWP, pluginSettings, checkLockedUsers, roleCheckOnly, out filterTokenString, ref countUserInfoShort, out countUserInfoShortHelperString, productName, useLegacyAPICalls);

                                        inWP.Debugger?.Information("CheckLicensePlugin ecEntitie == null:");
                                        inWP.Debugger?.Information(StringResources.GetString(-1797631776) + (ecEntitie?.ToString() ?? "null"));

                                        inWP.Debugger?.Information("CheckLicensePlugin .Append:");
                                        // The reply is built from resource fragments around the
                                        // element name. The message is passed through
                                        // GetXmlEncodedString twice, first with true and then with
                                        // false. The report is inserted as it is, so its markup
                                        // becomes part of the reply, and a null report is replaced
                                        // by a resource default.
                                        StringBuilder returnedXML = new StringBuilder(StringResources.GetString(-1797631659));
                                        returnedXML.Append(StringResources.GetString(-1797631676) + _ReturnElementName + StringResources.GetString(-1797631685));
                                        returnedXML.Append("<returnText>" + General.GetXmlEncodedString(General.GetXmlEncodedString(filterTokenString, true), false) + "</returnText>");
                                        returnedXML.Append("<returnValue>" + (ecEntitie?.ToString() ?? StringResources.GetString(-1797587313)) + "</returnValue>");
                                        returnedXML.Append(StringResources.GetString(-1797631492));
                                        returnedXML.Append("</returnXml>");

                                        string x = returnedXML.ToString();
                                        inWP.Debugger?.Information("CheckLicensePlugin .Append: " + x);
                                        // Writing the reply into the first record's attribute is
                                        // the only output of this path.
                                        ec.Entities[0].Attributes[StringResources.GetString(-1797633948)] = (object)x;

                                        inWP.Debugger?.Information("CheckLicensePlugin1.Append:");
                                    }
                                    catch (Exception ex)
                                    {
                                        // On any failure in the product path, the reply keeps the
                                        // same opening and carries the exception message as
                                        // JSON-style text. That text sits inside the returnText
                                        // element opened by a resource fragment, and there is no
                                        // returnValue element.
                                        inWP.Debugger?.Error("wert", ex);

                                        try
                                        {
                                            string errorMsg = "{\"error\":\"Fehler im PlugIn: " + ex?.Message;

                                            var returnedXML = new StringBuilder(StringResources.GetString(-1797631659));
                                            returnedXML.Append(StringResources.GetString(-1797631676) + _ReturnElementName + StringResources.GetString(-1797631685));
                                            returnedXML.Append(StringResources.GetString(-1797628364) + General.GetXmlEncodedString(General.GetXmlEncodedString(errorMsg, true), false) + "</returnText>");
                                            returnedXML.Append("</returnXml>");

                                            ec.Entities[0].Attributes[StringResources.GetString(-1797633948)] = (object)returnedXML.ToString();
                                        }
                                        catch (Exception e)
                                        {
                                            // If even the error reply cannot be written, the
                                            // failure is only logged and the attribute keeps its
                                            // previous value.
                                            inWP.Debugger?.Error("wert41", e);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Only logged; the output stays as the platform produced it.
                                inWP.Debugger?.Information("vorLizenzberich13");
                            }
                        }
                        else
                        {
                            inWP.Debugger?.Information("vorLizenzbericht845l");
                        }

                    }
                    catch (FaultException<OrganizationServiceFault> ex)
                    {
                        // Both handlers log the exception and replace it with a bare one. The
                        // catch further out logs that too, so nothing reaches the platform, and
                        // the debug analysis that follows is skipped.
                        inWP.Debugger?.Error(ex);
                        throw new Exception();
                    }
                    catch (Exception ex)
                    {
                        inWP.Debugger?.Error(ex);
                        throw new Exception();
                    }

                    // Runs only when the name condition matched, a debugger is attached and the
                    // block above finished without throwing; the last argument is passed as 200.
                    if (lookFor["name"].found && inWP.Debugger != null)
                    {
                        FetchAnalysis.AnalyseALVORIAName(inWP, DebugEntityParameter, DebugSharedVariable, 200);
                    }

                }
                catch (Exception ex)
                {
                    inWP.Debugger?.Error(ex);
                }
                finally
                {
                    // Debugging for this member is stopped whether or not the request succeeded.
                    inWP.Debugger?.StopMemberDebugging(null);
                }

            }
            catch (Exception ex)
            {
                // This outer handler also covers failures while reading the conditions, before any
                // connection exists.
                inWP.Debugger?.Error(ex);
            }
        }

        /// <summary>
        /// Handles the user-count command. It reads the product from a single returnText element,
        /// optionally switches to drop-down filter mode, then checks the connection, the user and
        /// the user's licensing roles. It builds a user-role map through LicenseSourceInfo. Any
        /// failure in those steps is caught, kept as text and reported inside the reply instead of
        /// being thrown, and the method returns true only when the map was built. Only a failure
        /// while writing the reply into the first record is rethrown, wrapped.
        /// </summary>
        [MethodName("CLPlugin.GenerateCountUserInfoHTML")]
        private bool GenerateCountUserInfoHTML(XmlDocument xmlDocument, DefaultWorker<ManagedConnection> inWP)
        {
            inWP.Debugger?.Information("CountUserInfoHTML");

            string strReturn = "";
            bool reportFailed = true;
            try
            {
                StringBuilder retHTML = new StringBuilder();
                StringBuilder userRolesHTML = null;
                ManagedConnection mc = null;
                try
                {
                    inWP.Debugger?.Information("CountUserInfoHTML1");

                    string productToReturn = null;
                    XmlNodeList xl = xmlDocument.GetElementsByTagName("returnText");
                    if (xl.Count != 1 || string.IsNullOrWhiteSpace(xl[0].InnerText))
                    {
                        throw new Exception("Fehler in LorlaLia-License XML, returnText Element nicht gefunden!");
                    }
                    
                    productToReturn = xl[0].InnerText;

                    xl = xmlDocument.GetElementsByTagName("returnTextIsFilter");
                    // Filter mode needs exactly one returnTextIsFilter element whose text is
                    // exactly "1"; "true" or " 1" leave it off.
                    bool returnTextIsADropDownFilter = xl != null && xl.Count == 1 && xl[0].InnerText == "1" ? true : false;
                    // The default drop-down name only survives when filter mode is off; in filter
                    // mode a missing or blank returnTextOptionalDropDownName gives String.Empty
                    // instead.
                    string returnTextOptionalDropDownName = "titan_TonReliabilityL4";
                    if (returnTextIsADropDownFilter)
                    {
                        xl = xmlDocument.GetElementsByTagName("returnTextOptionalDropDownName");
                        returnTextOptionalDropDownName = xl != null && xl.Count == 1 && !string.IsNullOrWhiteSpace(xl[0].InnerText) ? xl[0].InnerText : String.Empty;
                    }

                    Settings.eProduct productName = Settings.eProduct.Undefined;
                    // Unknown products map to Undefined and are rejected with the offending text
                    // in the message.
                    productName = ProductHelper.GetProductNameOfStringProductName(productToReturn);
                    if (productName == Settings.eProduct.Undefined)
                    {
                        throw new Exception("returnText ist weder titanING, titanRCM, titanMRCM noch titanRFIx: " + productToReturn);
                    }

                    mc = inWP.Tag;

                    if (mc == null)
                    {
                        throw new Exception("inWP.Tag darf nicht null sein!");
                    }

                    // Setting the product on the shared connection also affects anything else in
                    // this execution that reads inWP.Tag afterwards.
                    mc.Product = productName;

                    // UserId read through the null-conditional chain is null only when
                    // PluginManager or Context is absent; an empty Guid is rejected as well.
                    if (inWP.PluginManager?.Context?.UserId == null || inWP.PluginManager.Context.UserId == Guid.Empty)
                    {
                        throw new Exception("CheckLicensePlugin.GenerateCountUserInfoHTML: userId == Guid.Empty");
                    }

                    // On failure the out list names the roles the user still needs, and they are
                    // joined into the message with a resource separator.
                    if (!PrivilegeManagementPlugin.UserHasLicensingRequiredRoles(inWP.PluginManager.Context.UserId, out List<string> retChecklicenseRolesNeeded, mc))
                    {
                        throw new Exception(StringResources.GetString(-1797627988) + string.Join(StringResources.GetString(-1797613665), retChecklicenseRolesNeeded));
                    }

                    try
                    {
                        // Filter mode depends on the connection's exclusive user counting; without
                        // it the request is refused with an explanatory message.
                        if (returnTextIsADropDownFilter && !mc.CrmExclusiveUserCounting)
                        {
                            throw new Exception("Achtung, Sie verwenden die Ueberschneidungsmessung, allerdings haben Sie 'CrmExclusiveUserCounting' nicht aktiviert! Bitte aktivieren sie 'CrmExclusiveUserCounting'.");
                        }

                        // The debugger's Information method is passed as a logging callback so the
                        // map builder can log; without a debugger the callback stays null.
                        Action<string> action = null;
                        if (inWP.Debugger != null)
                            action = new Action<string>(inWP.Debugger.Information);

                        userRolesHTML = LicenseSourceInfo.CreateUserRoleMap(mc, false, returnTextIsADropDownFilter, returnTextOptionalDropDownName, action);
                        // A null or empty map counts as a failure, so the success branch always
                        // has a non-empty map to insert.
                        if (userRolesHTML == null || userRolesHTML.Length == 0)
                        {
                            throw new Exception("UserRolesHTML ist leer!");
                        }
                    }
                    catch (Exception ex)
                    {
                        inWP.Debugger?.Error("CheckLicensePlugin._CommandCountUserInfo userRolesHTML unreachable: " + ex?.Message);
                        // Wrapped so the reported text names this step; the handler just below
                        // catches it.
                        throw new Exception("CheckLicensePlugin._CommandCountUserInfo userRolesHTML unreachable: " + ex?.Message, ex);
                    }
                    // reportFailed is cleared only after every check and the map build succeeded;
                    // the output branch below relies on this to know that mc and userRolesHTML are
                    // set.
                    reportFailed = false;
                }
                catch (Exception ex)
                {
                    inWP.Debugger?.Error("CheckLicensePlugin._CommandCountUserInfo _CommandCountUserInfo: " + ex?.Message);
                    // The failure text is kept for the reply rather than thrown, so the caller
                    // receives a reply even when the count fails.
                    strReturn = "CheckLicensePlugin._CommandCountUserInfo Fehler: " + ex?.Message;
                }

                // create output '<returnXml>'
                retHTML.Append("<returnXml>");
                // Both outcomes share this opening and the command tag.
                retHTML.Append(StringResources.GetString(-1797633167) + _ReturnElementName + StringResources.GetString(-1797633182));
                retHTML.Append(StringResources.GetString(-1797633172) + _CommandCountUserInfo + StringResources.GetString(-1797633192));

                if (reportFailed)
                {
                    // On failure only the encoded error text is placed between a resource element
                    // pair.
                    retHTML.Append(StringResources.GetString(-1797633211) + General.GetXmlEncodedString(strReturn, false) + StringResources.GetString(-1797633225));
                }
                else
                {
                    // On success the role map is inserted unencoded, followed by the
                    // exclusive-counting flag when it is on.
                    retHTML.Append(StringResources.GetString(-1797628604) + userRolesHTML.ToString() + StringResources.GetString(-1797628615));
                    if (mc.CrmExclusiveUserCounting)
                    {
                        retHTML.Append("<crmExclusiveUserCounting>true</crmExclusiveUserCounting>");
                    }
                }

                // A resource fragment closes the reply before it replaces the attribute of the
                // first returned record.
                retHTML.Append(StringResources.GetString(-1797633129));

                ((EntityCollection)inWP.PluginManager.Context.OutputParameters["BusinessEntityCollection"]).Entities[0].Attributes[StringResources.GetString(-1797633948)] = retHTML.ToString();

                inWP.Debugger?.Information("CountUserHTML3:" + retHTML?.Length);
            }
            catch (Exception ex)
            {
                // Reaching here means writing the reply failed; the exception is wrapped, and
                // ExecutePlugin's command handler logs and rethrows it.
                inWP.Debugger?.Error("vor !BuildinTonReliability4Staff" + (ex != null ? ex.Message : null));
                throw new Exception("GetBuildinTonReliability4Staff" + ex?.Message, ex);
            }

            inWP.Debugger?.Information("vor !BuildinTonReliability4Staff2" + (!reportFailed).ToString());
            // True only when the role map was built and written.
            return !reportFailed;
        }


        /// <summary>
        /// Handles the tenant check command. It reads a tenant GUID and a product name from the
        /// document and asks MsGraphAPI.AADDomainPreview for the tenant's domains. It then writes
        /// an OK reply with the joined domains or a NOK reply with a message. A failed query is not
        /// thrown: its message is kept, and JSON error details in it are unpacked into extra reply
        /// elements. Absent or invalid input is thrown and reaches ExecutePlugin's command handler,
        /// which writes the error text.
        /// </summary>
        [MethodName("CLPlugin.CheckTMLBase")]
        private void CheckTMLBase(XmlDocument xmlDocument, DefaultWorker<ManagedConnection> inWP)
        {
            inWP.Debugger?.Information("CLPlugin.CheckTMLBase test");

            // errMessage starts with a resource default and becomes null only when the query
            // returns a result, so a non-null value later selects the NOK reply with a message.
            string errMessage = StringResources.GetString(-1797629367);
            string owner = null;
            Guid aadGUID = Guid.Empty;
            Settings.eProduct productName = Settings.eProduct.Undefined;
            Dictionary<string, string> moreProps = new Dictionary<string, string>();
            try
            {
                XmlNodeList tenantNodes = xmlDocument.GetElementsByTagName("tenantIdentifierOrAADGuid");
                // Only the first tenant element is used, and a blank one counts as absent.
                if (tenantNodes.Count > 0 && !string.IsNullOrWhiteSpace(tenantNodes[0].InnerText))
                {
                    string tmlBaseUrl = tenantNodes[0].InnerText;

                    // The product element's tag comes from a resource; the product is only
                    // validated and logged here.
                    XmlNodeList xl = xmlDocument.GetElementsByTagName(StringResources.GetString(-1797629387));
                    if (xl != null && xl.Count > 0 && !string.IsNullOrWhiteSpace(xl[0].InnerText))
                    {
                        productName = ProductHelper.GetProductNameOfStringProductName(xl[0].InnerText);
                        if (productName == Settings.eProduct.Undefined)
                        {
                            inWP.Debugger?.Error("returnText ist weder titanING, titanRCM, titanMRCM noch titanRFIx", null);
                            throw new Exception("returnText ist weder titanING, titanRCM, titanMRCM noch titanRFIx");
                        }

                        inWP.Debugger?.Information("Check AAD: " + productName.ToString());
                    }
                    else
                    {
                        throw new Exception(StringResources.GetString(-1797629188));
                    }

                    // The TryParse result itself is ignored. A failed parse leaves Guid.Empty,
                    // which the check below rejects, so a domain name given instead of a GUID ends
                    // in the exception branch.
                    Guid.TryParse(tmlBaseUrl, out aadGUID);
                    if (aadGUID != Guid.Empty)
                    {
                        try
                        {
                            // Example: a result of two domains, "a" and "b", gives owner "a, b"
                            // and an OK reply. An empty result still clears errMessage but leaves
                            // owner null, which yields NOK without a message.
                            IEnumerable<string> returnFromQuery = MsGraphAPI.AADDomainPreview(aadGUID, inWP.PluginManager.Service, null, inWP.Debugger);
                            if (returnFromQuery != null)
                            {
                                if (returnFromQuery.Count() > 0)
                                {
                                    owner = string.Join(", ", returnFromQuery);
                                }

                                errMessage = null;
                            }
                            else
                                errMessage = "Keine Antwort vom Server erhalten";
                        }
                        catch (Exception ex)
                        {
                            // The failure message is trimmed and kept; the steps below only try to
                            // enrich it from JSON.
                            if (ex != null && ex.Message != null)
                            {
                                try
                                {
                                    errMessage = ex.Message.Trim();
                                    // An inner message of the form {"error":"invalidated",...}
                                    // marks an invalidation, and that inner text is parsed instead
                                    // of the outer message.
                                    bool hasInvalidate = (ex.InnerException?.Message?.StartsWith("{\"error\":\"invalidated\",")).GetValueOrDefault() && (ex.InnerException?.Message?.EndsWith("\"}")).GetValueOrDefault();

                                    // Otherwise the outer message is parsed only when it ends with
                                    // a resource suffix and either begins with "{" or has the "}
                                    // [Error] " marker before its first "{".
                                    if (hasInvalidate || (errMessage.EndsWith(StringResources.GetString(-1797629260))
                                        && (errMessage.StartsWith("{") || errMessage.IndexOf("} [Error] ") <
                                        errMessage.IndexOf("{"))))
                                    {
                                        string s = errMessage;

                                        string str = String.Empty;

                                        if (hasInvalidate)
                                            s = ex.InnerException?.Message;
                                        else if (!s.StartsWith("{"))
                                        {
                                            // For a message with text before the marker, str keeps
                                            // that text, later stored as "statusCode", and s keeps
                                            // the rest after the closing brace, trimmed. For
                                            // example "E} [Error] X" gives str "E" and s "[Error]
                                            // X".
                                            int idx = s.IndexOf("} [Error] ");
                                            str = s.Substring(0, idx);
                                            s = s.Substring(idx + 1).Trim();
                                        }

                                        Dictionary<string, object> idObj = null;
                                        JavaScriptSerializer jss = new JavaScriptSerializer();
                                        // A single-key object is unwrapped to its value, and idObj
                                        // is null when that value is not itself an object. An
                                        // object with more keys is used directly, and for an array
                                        // the first element is cast to an object.
                                        object jssObj = jss.DeserializeObject(s);
                                        if (jssObj is Dictionary<string, object>)
                                        {
                                            Dictionary<string, object> jsonObject = (Dictionary<string, object>)jssObj;
                                            if (jsonObject.Count == 1)
                                            {
                                                idObj = jsonObject.Values.First() as Dictionary<string, object>;
                                            }
                                            else
                                                idObj = jsonObject;
                                        }
                                        else if (jssObj is object[] jsonArray)
                                        {
                                            idObj = (Dictionary<string, object>)jsonArray[0];
                                        }

                                        if (idObj != null)
                                        {
                                            string entErrorType = null;

                                            // When the object has a "message" key, the extra
                                            // properties stay empty and errMessage keeps the raw
                                            // text; the other keys are read only when "message" is
                                            // absent.
                                            if (idObj.ContainsKey("message"))
                                                entErrorType = idObj["message"].ToString();
                                            else
                                            {
                                                if (idObj.ContainsKey("error"))
                                                    entErrorType = idObj["error"]?.ToString();

                                                // Example:
                                                // {"error":"invalidated","error_description":"d"}
                                                // has two keys, so it is used directly and "error"
                                                // gives "invalidated". moreProps then receives
                                                // statusCode (empty here, since str is set only for
                                                // the marker form), the error type under a resource
                                                // key, and error_description "d".
                                                if (!string.IsNullOrWhiteSpace(entErrorType))
                                                {
                                                    moreProps.Add("statusCode", str);
                                                    moreProps.Add(StringResources.GetString(-1797629299), entErrorType);

                                                    if (idObj.ContainsKey("code"))
                                                        moreProps.Add("code", idObj["code"]?.ToString() ?? String.Empty);

                                                    if (idObj.ContainsKey("error_description"))
                                                        moreProps.Add("error_description", idObj["error_description"]?.ToString() ?? String.Empty);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // Any failure while unpacking falls back to the untrimmed
                                    // exception message.
                                    errMessage = ex.Message;
                                }

                                inWP.Debugger?.Error("CheckLicensePlugin.CheckTMLBase: " + errMessage);
                            }
                            else
                                errMessage = "AAD-Abfrage fehlgeschlagen";

                            // The query failure is not rethrown, so the method goes on to write a
                            // NOK reply.
                            inWP.Debugger?.Error("vor moreProps" + errMessage);
                        }
                    }
                    else
                    {
                        // A tenant value that does not parse as a GUID ends the command with an
                        // exception carrying the same text.
                        inWP.Debugger?.Information(" !Guid.TryParse(tmlBaseUrl, out aadGUID)");
                        errMessage = " !Guid.TryParse(tmlBaseUrl, out aadGUID)";
                        throw new Exception(" !Guid.TryParse(tmlBaseUrl, out aadGUID)");
                    }
                }
                else
                {
                    // An absent or blank tenant element ends the command with an exception.
                    inWP.Debugger?.Information("Error: Kein Tenant gefunden");
                    errMessage = "Error: Kein Tenant gefunden";
                    throw new Exception("Error: Kein Tenant gefunden");
                }
            }
            catch (Exception ex)
            {
                if (string.IsNullOrWhiteSpace(errMessage))
                    errMessage = "Auto-License erfolgreich erkannt, allerdings wird der Quellnachweis nicht nach Behörden RN 7 343 unterstützt";
                // The same exception object is rethrown and the reply below is not written;
                // ExecutePlugin's command handler records its message in the attribute.
                throw ex;
            }

            // The reply is built only after the query step, whether the query succeeded or failed.
            StringBuilder retHTML = new StringBuilder("<returnXml>");
            retHTML.Append(StringResources.GetString(-1797633167) + _ReturnElementName + StringResources.GetString(-1797633182));
            retHTML.Append(StringResources.GetString(-1797629889));

            // OK needs both a non-blank owner and no message; an empty domain list or any stored
            // message yields NOK.
            if (!string.IsNullOrWhiteSpace(owner) && errMessage == null)
            {
                retHTML.Append("<returnText>OK</returnText>");
                retHTML.Append(StringResources.GetString(-1797629712) + General.GetXmlEncodedString(owner, false) + StringResources.GetString(-1797629699));

            }
            else
            {
                retHTML.Append("<returnItem>NOK</returnItem>");
            }

            // The message and the extra properties follow the OK or NOK element. Blank properties
            // are skipped, keys become element names as they stand, and values are encoded.
            if (!string.IsNullOrWhiteSpace(errMessage))
            {
                retHTML.Append("<returnMessage>" + General.GetXmlEncodedString(errMessage, false) + "</returnMessage>");
                if (moreProps.Count() > 0)
                {
                    string moreTag = StringResources.GetString(-1797633211);
                    foreach (KeyValuePair<string, string> entry in moreProps)
                    {
                        if (!string.IsNullOrWhiteSpace(entry.Value))
                            moreTag += "<" + entry.Key + ">" + General.GetXmlEncodedString(entry.Value, false) + "</" + entry.Key + ">";
                    }

                    moreTag += StringResources.GetString(-1797633225);

                    retHTML.Append(moreTag);
                }
            }

            retHTML.Append(StringResources.GetString(-1797633129));


            // The finished reply replaces the attribute of the first record in the query result.
            string ret = retHTML.ToString();
            inWP.Debugger?.Information("CheckLicensePlugin.CheckTMLBase 4.3 test: " + ret);
            ((EntityCollection)inWP.PluginManager.Context.OutputParameters["BusinessEntityCollection"]).Entities[0].Attributes[StringResources.GetString(-1797633948)] = ret;

            inWP.Debugger?.Information("CheckLicensePlugin.CheckTMLBase 4.5");
        }

        /// <summary>
        /// Returns the licence report for a product, reusing a cached result where possible and
        /// otherwise running CheckLicense up to three times. Legacy mode bypasses the cache
        /// completely, lookups are skipped when roleCheck is true, and only valid results are
        /// stored. For per-user licensing the key includes the initiating user. When more users are
        /// cached than licences were granted, entries of the same group are reset so that those
        /// users are checked again.
        /// </summary>
        private StringBuilder GenLicense(DefaultWorker<ManagedConnection> inWP, PluginSettings attributes, bool checkLockedUsers, bool roleCheck, out string errMessage, ref bool countUserInfoShort, out string countUserInfoShortHelperString, Settings.eProduct product, bool useLegacyAPICalls)
        {
            // The key is the business unit id, formatted with a resource format string, followed
            // by the product name; per-user licensing appends the initiating user's id in the same
            // format. cacheGroupKey keeps the part without the user, so all users of one business
            // unit and product can be found together.
            string cacheKey = inWP.PluginManager.Context.BusinessUnitId.ToString(StringResources.GetString(-1797607242)) + product.ToString();
            string cacheGroupKey = cacheKey;
            if (checkLockedUsers)
            {
                cacheKey += inWP.PluginManager.Context.InitiatingUserId.ToString(StringResources.GetString(-1797607242));
            }

            object[] cacheEntry = null;
            if (!useLegacyAPICalls)
            {
                if (!roleCheck)
                {
                    // roleCheck true skips only the read; a valid result is still stored below.
                    _licenseCashe.TryGetValue(cacheKey, out cacheEntry);
                }

                if (cacheEntry != null && cacheEntry.Length >= 7)
                {
                    // An entry without a timestamp, or one older than 24 hours by the local clock,
                    // is discarded. Example: an entry stored at 08:00 and read at 09:00 the next
                    // day is 25 hours old and misses.
                    if (cacheEntry[6] == null || cacheEntry[6] is DateTime && 24d < (DateTime.Now - (DateTime)cacheEntry[6]).TotalHours)
                    {
                        cacheEntry = null;
                    }
                }
            }

            // A hit also needs a report and a valid state, and the stored settings and
            // organization id must match the current ones, so a changed client id or licensing
            // setting forces a new check. Null settings in the entry compare as the resource
            // default, or as an empty string for slot 9.
            if (cacheEntry != null && cacheEntry[4] != null
                && (string)(cacheEntry[5] ?? StringResources.GetString(-1797587313)) == attributes["titan_Use_MSGraph_API_Licensing"] && (bool)cacheEntry[7]
                && (string)(cacheEntry[8] ?? StringResources.GetString(-1797587313)) == attributes["titan_MSGraphAPI_ClientId"]
                && (string)(cacheEntry[9] ?? string.Empty) == (attributes[StringResources.GetString(-1797544921)] ?? string.Empty)
                && (Guid)(cacheEntry[10] ?? (object)Guid.Empty) == inWP.PluginManager.Context.OrganizationId)
            {
                // On a hit the out and ref values come from the entry; the granted-licence count
                // in slot 3 is not handed back.
                errMessage = (string)cacheEntry[0];
                countUserInfoShort = (bool)cacheEntry[1];
                countUserInfoShortHelperString = (string)cacheEntry[2];
                return (StringBuilder)cacheEntry[4];
            }

            errMessage = string.Empty;
            countUserInfoShortHelperString = string.Empty;
            StringBuilder license = null;
            bool licenseValid = false;
            int grantedLicences = 0;
            // The loop ends early on the first non-null report with a valid state; otherwise the
            // values of the third attempt are kept and returned.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                license = CheckLicense(inWP, attributes, out errMessage, ref countUserInfoShort, out countUserInfoShortHelperString, ref grantedLicences, ref licenseValid, product, useLegacyAPICalls);
                // The entry is rebuilt on every attempt, in the slot order the lookup above reads.
                cacheEntry = new object[]
                {
                    errMessage,
                    countUserInfoShort,
                    countUserInfoShortHelperString,
                    grantedLicences,
                    license,
                    attributes[StringResources.GetString(-1797544936)],
                    DateTime.Now,
                    licenseValid,
                    attributes[StringResources.GetString(-1797544718)],
                    attributes[StringResources.GetString(-1797544921)],
                    inWP.PluginManager.Context.OrganizationId
                };

                if (license != null && licenseValid)
                {
                    // Example: with 5 granted licences and 6 entries that
                    // IsCountedLicenseCacheEntry accepts for this group, every entry
                    // IsResettableLicenseCacheEntry accepts is set to null. Its key stays, but the
                    // null value makes the next lookup for that user a miss. ConcurrentDictionary
                    // allows these writes while it is being enumerated.
                    if (!useLegacyAPICalls && checkLockedUsers
                        && _licenseCashe.Where(entry => IsCountedLicenseCacheEntry(entry, cacheGroupKey)).Count() > grantedLicences)
                    {
                        foreach (KeyValuePair<string, object[]> staleEntry in _licenseCashe.Take(_licenseCashe.Count).Where(entry => IsResettableLicenseCacheEntry(entry, cacheGroupKey)))
                        {
                            _licenseCashe[staleEntry.Key] = null;
                        }
                    }

                    break;
                }
            }

            // Invalid results are never stored, so the next request checks again; legacy mode
            // neither reads nor writes the cache.
            if (!useLegacyAPICalls && licenseValid)
            {
                if (_licenseCashe.ContainsKey(cacheKey))
                    _licenseCashe[cacheKey] = cacheEntry;
                else
                    _licenseCashe.TryAdd(cacheKey, cacheEntry);
            }

            // May be null when every attempt failed or the client id setting is empty.
            return license;
        }

        /// <summary>
        /// Runs one licence check and builds the report. It returns null without a report when the
        /// client id setting is empty, and null with a general message on any exception.
        /// licenseValid is true only for valid or trial states without denied user access.
        /// </summary>
        [MethodName("CLPlugin.CheckLicense")]
        private StringBuilder CheckLicense(DefaultWorker<ManagedConnection> inWP, PluginSettings attributes, out string errMessage, ref bool countUserInfoShort, out string countUserInfoShortHelperString, ref int grantedLicences, ref bool licenseValid, Settings.eProduct product, bool useLegacyAPICalls)
        {
            inWP.Debugger?.Information("GenLicense()");
            inWP.Debugger?.Information("Calling GetLicense()");

            LicenseResult result;
            string lastSqlStatement = String.Empty;
            errMessage = string.Empty;
            // All out and ref values are reset at the start, so they hold defined values even when
            // the method leaves through the catch.
            countUserInfoShort = false;
            countUserInfoShortHelperString = string.Empty;
            grantedLicences = 0;
            StringBuilder sb = null;
            try
            {
                // The product and server type are set on the shared connection that the licence
                // helpers receive.
                inWP.Tag.Product = product;
                inWP.Tag.ProductType = Settings.eProductType.server;

                // Without a client id no check runs, sb stays null and only the message is set.
                if (string.IsNullOrEmpty(attributes["titan_MSGraphAPI_ClientId"]))
                {
                    inWP.Debugger?.Information("ReturnXML ist empty");
                    errMessage = "Kein Lizenz-Ergebnis vorhanden";
                }
                else
                {
                    inWP.Debugger?.Information("SecurityHelper.IsAuthorised(string user, parameter...) ... start".ToString());

                    inWP.Debugger?.Information("WIR SIND HIER 1:" + product.ToString());
                    inWP.Debugger?.Information("inWP.Tag.CountUsersWithSecurityRolesOnly..:" + inWP?.Tag?.CountUsersWithSecurityRolesOnly);
                    // GraphTenantId was copied from a setting in ExecutePlugin. Only when it is
                    // present does the method ask whether any tenant entry is stored, and it
                    // switches the connection's Graph cache on or off to match.
                    if(!string.IsNullOrWhiteSpace(inWP.Tag.InitParameters.GraphTenantId))
                    {
                        bool useMsGraphCache = HasTenantstoredEntry(inWP.Tag._organizationService);
                        inWP.Tag.UseMsGraphCache = useMsGraphCache;

                        inWP.Debugger?.Information("inWP.Tag.UseMsGraphCache.." + useMsGraphCache.ToString());
                    }

                    // The user debugger on Debugger is reached through the type, so it is static;
                    // it is created once, when none is set yet.
                    if (Debugger.UserDebugger == null)
                        Debugger.SetUserDebugger(new UserDebugger());

                    // The licence request is built from the product, a description setting, the
                    // shared connection, the bearer setting and an AAD URL setting; the last
                    // argument is null.
                    LicenseRequiredInformation requiredInformation =
                        LicenseHelperDotNet.CreateLicenseRequiredInformationForPlugin(product,
                            attributes["titan_LicenseDescription"], 
                            inWP.Tag, 
                            attributes["titan_MSGraph_Bearer"],
                            attributes["titan_MSGraph_AADURL"], null);

                    inWP.Debugger?.Information("WIR SIND HIER 2:");
                    result = LicenseValidation.CheckLicense(requiredInformation, false, inWP);

                    grantedLicences = result.GrantedLicences;
                    // Valid means a valid or trial licence state together with a user access state
                    // other than accessDenied. Example: a trial licence with accessDenied gives
                    // false.
                    licenseValid = (result.LicenseState == LicenseResult.eLicenseStates.valid || result.LicenseState == LicenseResult.eLicenseStates.trial) && result.UserAccessState != LicenseResult.eUserAccessStatus.accessDenied;

                    errMessage = result.LicenseMessage;

                    inWP.Debugger?.Information("WIR SIND HIER 3:");

                    bool checkRolesOnly = false;
                    // In legacy mode, when role-only counting is on and the user lacks the
                    // licensing roles, the licence becomes invalid and the roles message is added.
                    // Example: with errMessage "X" the result is "X ... " followed by the roles
                    // message. In the other mode role-only counting only changes how the report is
                    // built.
                    if (useLegacyAPICalls)
                    {
                        if (inWP.Tag.CountUsersWithSecurityRolesOnly && !PrivilegeManagementPlugin.UserHasLicensingRequiredRoles(inWP.PluginManager.Context.UserId, out List<string> retChecklicenseRolesNeeded, inWP.Tag))
                        {
                            licenseValid = false;
                            checkRolesOnly = true;
                            string rolesMessage = StringResources.GetString(-1797545465) + string.Join(StringResources.GetString(-1797613665), retChecklicenseRolesNeeded);
                            if (string.IsNullOrWhiteSpace(errMessage))
                                errMessage = rolesMessage;
                            else
                            {
                                errMessage += " ... " + rolesMessage;
                            }
                        }
                    }
                    else if (inWP.Tag.CountUsersWithSecurityRolesOnly)
                    {
                        checkRolesOnly=true;
                    }

                    // BuildReport is told whether only roles count and produces the report that
                    // GenLicense returns and caches.
                    LicenseStatusReportBuilder reportBuilder = new LicenseStatusReportBuilder(inWP, result, product, useLegacyAPICalls);
                    sb = reportBuilder.BuildReport(checkRolesOnly);
                }

                // A null licence message is turned into an empty string for the callers that
                // concatenate it.
                if (errMessage == null)
                    errMessage = string.Empty;


                inWP.Debugger?.Information("vorerrMessage:" + errMessage);

                // lastSqlStatement only feeds the debug message written in finally.
                if (sb != null)
                    lastSqlStatement = "&lt;returnMessage&gt" + sb.ToString();
                else
                    lastSqlStatement = StringResources.GetString(-1797545287);

                return sb;
            }
            catch (Exception xex)
            {
                // The whole chain of inner exceptions is logged and the exception is stored on the
                // worker. A general message and a null result are returned, which makes GenLicense
                // try again, up to three times.
                inWP.Debugger?.Error(xex);
                for (Exception innerException = xex.InnerException; innerException != null; innerException = innerException.InnerException)
                {
                    inWP.Debugger?.InnerError(innerException);
                }

                inWP.LastException = xex;

                lastSqlStatement = "<returnXml>GenLicense ";

                errMessage = "Allgemeiner Fehler im CheckLicense-Code: Optimization (Check ExceptionTable in SQL CRM, Product Dependant) of function 'GenLicense'";

                return null;
            }
            finally
            {
                // Runs after both the normal return and the catch, so debugging is stopped with
                // the last statement text in every case.
                inWP.Debugger?.StopMemberDebugging("CheckLicensePlugin.Execute() one Debug per inXmlDoc: " + lastSqlStatement);
            }
        }

        #region MultiHierarchies3rdPartyLicenseInfo

        /// <summary>
        /// Returns whether a fetch taken from a resource returns at least one record; any failure
        /// of the query counts as no record.
        /// </summary>
        private bool HasTenantstoredEntry(IOrganizationService service)
        {
            bool hasTenantEntries = false;
            try
            {
                hasTenantEntries = service.RetrieveMultiple(new FetchExpression(StringResources.GetString(-1797545163))
                ).Entities.Count > 0;
            }
            catch (Exception)
            {
                hasTenantEntries = false;
            }

            return hasTenantEntries;
        }

        #endregion MultiHierarchies



        /// <summary>
        /// Makes sure at least one licence settings record exists. It fetches the oldest record by
        /// createdon. When none is found it creates one titled with a resource value and returns
        /// the resource marker that ExecutePlugin checks. Otherwise it returns a diagnostic text
        /// built from a fixed notice, the found flag and any error messages, and errors are never
        /// thrown.
        /// </summary>
        public string CreateDefaultSettings(DefaultWorker<ManagedConnection> inWP)
        {
            string ret = "Achtung: Ausgezeichneter Fehler: - XML-Datensatz wurde abgelegt, aber Commandline CrmScripture wurde nicht gefunden!";
            ret += ":";
            try
            {
                ExecuteFetchRequest request;
                request = new ExecuteFetchRequest();
                string fetchString = @"<fetch top=""1"">
                                  <entity name=""titan_crmProduct_license"">
                                    <attribute name=""titan_crmProduct_licenseId"" />
                                    <attribute name=""createdon"" />
                                    <order attribute=""createdon"" />
                                  </entity>
                                </fetch>";
                request.FetchXml = fetchString;
                ExecuteFetchResponse response = (ExecuteFetchResponse)inWP.PluginManager.Service.Execute(request);
                // found starts true, so a result that cannot be parsed counts as found and no
                // record is created.
                bool found = true;
                XmlDocument xmlDocument = new XmlDocument();
                try
                {
                    xmlDocument.LoadXml(response.FetchXmlResult);

                    // The result XML is searched by element name for the id attribute; an empty
                    // fetch result has none.
                    found = xmlDocument.GetElementsByTagName("titan_crmProduct_licenseId").Count > 0;

                }
                catch (Exception ex)
                {
                    ret += "Error Response rep deserializing: " + ex.Message;

                }

                ret += "TicksCreateDefaultSettings:" + found.ToString();
                if (!found)
                {
                    // The new record's title is the same resource value that ExecutePlugin passes
                    // to FetchAnalysis.GetConditions.
                    Entity entity = new Entity("titan_crmproduct_license");
                    entity.Attributes.Add("titan_title", StringResources.GetString(-1797630745));
                    inWP.PluginManager.Service.Create(entity);

                    return StringResources.GetString(-1797631388);
                }
            }
            catch (Exception ex)
            {
                // Query or create failures are appended to the returned text instead of being
                // thrown, so ExecutePlugin goes on with a value other than the marker.
                if (ex != null && ex.Message != null)
                {
                    ret += "Fehler in CheckLisence.CreateDefaultSettings" + ex.Message + StringResources.GetString(-1797607001);
                }
                else
                {
                    ret += "und so.";
                }
            }

            return ret;
        }
    }
}

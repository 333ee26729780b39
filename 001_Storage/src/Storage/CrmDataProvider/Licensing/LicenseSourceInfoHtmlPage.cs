/*
 * Builds an HTML licensing report in a StringBuilder. The constructor first writes a summary panel
 * with organisation details and counts. It then adds one accordion section for each license group
 * that is not marked never-licensed, and one for each role group that is marked never-licensed.
 * License-group tables take their header and cell text from the static column mapping, with each
 * column's calculators run over a group's records. Unless only the content is requested, the
 * finished fragment is spliced into an HTML template read from an embedded resource, and callers
 * read the result through HTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace Storage.CrmDataProvider.Licensing
{
    public class LicenseSourceInfoHtmlPage
    {
        #region -- Class fields --

        /// <summary>
        /// Printed after the last summary resource string, so the report shows which layout
        /// revision produced it.
        /// </summary>
        public static readonly Version ReportVersion = new Version("4.4.0");

        /// <summary>
        /// Attributes CreateUserRoleMap adds to each CRM user: whether Graph lists it as an
        /// assigned team member, and the reason Graph gives.
        /// </summary>
        public const string cAssignedTeamMember = "assignedteammember";
        public const string cAssignmentReason = "assignmentreason";

        /// <summary>
        /// Matched with EndsWith against the assembly's manifest resource names, so any resource
        /// whose full name ends with this text is read, whatever namespace prefix it carries.
        /// </summary>
        private static string _resourceFileName = "Storage.CrmDataProvider.Licensing.LicenseSourceInfo.htm";

        /// <summary>
        /// Column definitions for license-group tables, kept in one order. Header cells and row
        /// cells both walk this dictionary, so adding an entry adds a header and a cell to every
        /// row. Each key is the text a header shows when no secondary calculator replaces it.
        /// </summary>
        private static Dictionary<string, LicenseChecker> _mapping = new Dictionary<string, LicenseChecker>()
        {
            {
                ALVORIA_LicensedUser.Attributes.alvoria_fullname,
                new LicenseChecker((dataContainers => "User Count"), string.Empty, null)
            },
            {
                ALVORIA_LicensedUser.Attributes.alvoria_userprincipalname,
                new LicenseChecker((dataContainers => "User Count"), string.Empty, null)
            },
            {
                ALVORIA_LicensedUser.Attributes.alvoria_roles,
                new LicenseChecker((dataContainers => "Role Count"), string.Empty, dataContainers => string.Join(", ", dataContainers.Select(e => e.Roles).FirstOrDefault()))
            },
            {
                ALVORIA_LicensedUser.Attributes.createdon,
                new LicenseChecker((dataContainers => "Create On (dd/mm/yyyy)"), "class='lictext'", null)
            },
            {
                ALVORIA_LicensedUser.Attributes.alvoria_unlicensedreason,
                new LicenseChecker((dataContainers => "Unlicensed Reason"), "class='lictext'", null)
            },
            {
                ALVORIA_LicensedUser.Attributes.alvoria_licensesource,
                new LicenseChecker((dataContainers => "Licence Name"), "class='lictext'", null)
            },
            {
                ALVORIA_LicensedUser.Attributes.alvoria_licensesourceid,
                new LicenseChecker((dataContainers => "SKU ID(s)"), "class='lictext'", null)
            }
        };

        private static string _newId = "--removeRow--";

        #endregion

        #region -- Class getters --

        /// <summary>
        /// Appends every matching resource's full text followed by a newline, so two matches would
        /// be concatenated. Any failure is swallowed and whatever was read so far is returned,
        /// possibly an empty builder.
        /// </summary>
        public static System.Text.StringBuilder ReadHTMLFromResource()
        {
            var output = new StringBuilder();

            try
            {
                System.Reflection.Assembly currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();

                //Find the Page Template in the embedded resources
                foreach (var manifestResource in currentAssembly.GetManifestResourceNames().Where(r => r.EndsWith(_resourceFileName)))
                {
                    using (var stream = currentAssembly.GetManifestResourceStream(manifestResource))
                    using (var reader = new System.IO.StreamReader(stream))
                        output.AppendLine(reader.ReadToEnd());
                }
            }
            catch { }
            return output;
        }
        #endregion

        #region -- Instance fields --

        /// <summary>
        /// Only read when a grouped section is written, to decide whether its search bar gets the
        /// extra plugin-steps div.
        /// </summary>
        private bool _tmLicensingEnabled;
        /// <summary>
        /// Accumulates the report; the constructor may later swap it for the template-wrapped page
        /// or for an error message.
        /// </summary>
        private StringBuilder _html = new StringBuilder();
        #endregion

        #region -- Construction --

        /// <summary>
        /// With createContentOnly true, the result is just the generated sections without the
        /// template wrapper; _debug, when given, receives a progress line per stage and per group.
        /// </summary>
        public LicenseSourceInfoHtmlPage(bool createContentOnly, bool tmLicensingEnabled, bool perUserLicensingEnabled, JSONLicensingRules.eSource inSource, IEnumerable<LicenseGroup> groups, List<RoleGroup> roleGroups, ManagedConnection inManagedConnection, Action<string> _debug = null)
        {
            try
            {
                this._tmLicensingEnabled = tmLicensingEnabled;
                // Sums Count() of each counted group's Data, with a null Data adding zero; if
                // enumeration throws, the partial total gathered so far is kept.
                int totalCount = 0;
                try
                {
                    foreach (LicenseGroup item in groups.Where(l => l.NeverLicensed == false))
                        totalCount += item.Data?.Count() ?? 0;
                }
                catch { }
                
                if (_debug != null) _debug("LicensingReport - Standard groups");

                //Write Page header Info
                WriteHTMLTemplateToBuilder(tmLicensingEnabled, perUserLicensingEnabled, totalCount, inSource, inManagedConnection);

                //Write RecordsChecked
                foreach (LicenseGroup licensingData in groups.Where(l => l.NeverLicensed == false))
                {
                    if (_debug != null) _debug("LicensingReport - Group: " + licensingData.DivName);

                    // An empty group is skipped unless IncludeCountInHeader is set, in which case
                    // it still gets a section whose table holds only a header row.
                    if (licensingData.IncludeCountInHeader || licensingData.Data.Count() > 0)
                        WriteBodyContentToBuilder(licensingData.DivName, licensingData.GroupName, licensingData.Data);
                }

                //Write Groups
                foreach (RoleGroup roleGroup in roleGroups.Where(l => l.NeverLicensed == true))
                {
                    if (_debug != null) _debug("LicensingReport - Special group: " + roleGroup.DivName);

                    WriteBodyContentToBuilder(roleGroup.DivName, roleGroup.GroupName, roleGroup.Data);
                }

                if
                (!createContentOnly)
                {
                    // The fragment is substituted at the placeholder text; if the template failed
                    // to load or lacks the placeholder, the fragment is dropped and only the
                    // template text, or an empty builder, remains.
                    var html = ReadHTMLFromResource();
                    html.Replace("<-- ADDCONTENT -->", _html.ToString());
                    _html = html;
                }
            }
            catch (Exception ex)
            {
                // Replaces everything written so far, so on failure HTML holds only this message
                // and never a partial report.
                WriteHTMLTemplateToBuilder("Exception while building licensing Html report: " + ex?.Message);
            }
        }

        #endregion

        #region -- Building the Report --
        /// <summary>
        /// {0} is the div name, from which the ids of the search box and checkboxes are derived for
        /// the client functions search and onCBChange. {1} is optional markup appended after the
        /// Include Roles label.
        /// </summary>
        public const string SearchInputControl = @"<input type='text' id='{0}Input' class='clientSearchBox' style='margin-top: 5px; height: 12px;' onkeyup='search(""{0}"")' placeholder='Search for ...' title='Type in your search text' /> <span data-secId='{0}'> <span class='clientSearchCBgroup'><input id='{0}CBIncName' type='checkbox' checked='checked' onchange='onCBChange(this,""{0}"")' /> Include Name</span> <span class='clientSearchCBgroup'><input id='{0}CBIncRoles' type='checkbox' checked='checked' onchange='onCBChange(this,""{0}"")' /> Include Roles{1}</span></span>";

        /// <summary>
        /// a is the time machine flag, b the per-user flag, c the licensed user count and d the
        /// active license source. Organisation names are HTML-encoded, and a missing InitParameters
        /// or CrmVersion prints "Missing".
        /// </summary>
        private void WriteHTMLTemplateToBuilder(bool a, bool b, int c, JSONLicensingRules.eSource d, ManagedConnection mc)
        {
            #region -- Writes the page template to the html string builder --
            _html.AppendLine(@"
            <h2 class=""accordion"" onclick=""toggleAccordion(this)"">Summary<br><span id=""line""></span></h2>
            <div class=""panel"">
                <div>
                    <button class=""tablink"" onclick=""openTab(this, 'users')"">Licensed Users</button>
                    <button class=""tablink"" onclick=""openTab(this, 'roles')"">Assigned Roles</button>
                    <button class=""tablink"" onclick=""openTab(this, 'excluded')"">Excluded Users</button>
                    <button class=""tablink"" onclick=""openTab(this, 'deactivated')"">Deactivated Users</button>
                    <button class=""tablink clientRefreshButton"" onclick=""refreshData()"">Refresh</button>
                </div>
            ");
            _html.AppendLine(StringResources.GetString(-1797588109));
            _html.AppendLine(StringResources.GetString(-1797588159));
            _html.AppendLine(StringResources.GetString(-1797588192));
            _html.AppendLine(StringResources.GetString(-1797588207));
            _html.AppendLine(StringResources.GetString(-1797587973));
            _html.AppendLine(StringResources.GetString(-1797587991));
            _html.AppendLine(StringResources.GetString(-1797588001) + ReportVersion.ToString() + @"</td></tr>");

            _html.AppendLine(@"<div id=""popupMetadata8"" class=""popup"" onclick=""togglePopup('popupMetadata8')"" >Your browser does not support this function! Licencing report is supported in Internet Explorer 11- <span class=""popuptext"" id=""myPopup8"">
                        A licensed country(s)<br />
                        <table class=""licensereport"">
                            <tbody>
                                <tr><td class=""mold"">Additional Licenses:</td><td class=""license"">" + WebUtility.HtmlEncode(mc.InitParameters?.OrganisationName ?? "Missing") + @"</td></tr>
                                <tr><td class=""mold"">CRM Display Name:</td><td class=""license"">" + WebUtility.HtmlEncode(mc.InitParameters?.OrganisationFriendlyName ?? "Missing") + @"</td></tr>");
            _html.AppendLine(@"                                <tr><td class=""mold"">CRM Version:</td><td class=""license"">" + (mc.CrmVersion?.ToString() ?? "Missing") + @"</td></tr>");
            _html.AppendLine(@"                                <tr><td class=""mold"">Mesh Product:</td><td class=""license"">" + mc.Product.ToString() + @"</td></tr>");

            // Each flag row is written only when its flag is true, so the value shown is always
            // True.
            if (a) _html.AppendLine(string.Format(@"    <tr><td class=""mold"">Timemachine Enabled:</td><td class=""license"">{0}</td></tr>", a));
            if (b) _html.AppendLine(string.Format(@"    <tr><td class=""mold"">PerUser Licensing Enabled:</td><td class=""license"">{0}</td></tr>", b));
            // Taken from the connection, independent of the groups counted into c.
            _html.AppendLine(string.Format(@"           <tr><td class=""mold"">Count Of Security Role Users:</td><td class=""license"">{0}</td></tr>", mc.CountUsersWithSecurityRolesOnly));
            _html.AppendLine(string.Format(@"           <tr><td class=""mold"">Licensed Users:</td><td class=""license"">{0}</td></tr>", c));
            _html.AppendLine(@"                         <tr><td class=""mold"">Actively Licensing From:</td><td class=""license"">" + d.ToString() + @"</td></tr>");
            _html.AppendLine(@"                 </table>");
            _html.AppendLine(@"     </div>");
            #endregion
        }

        /// <summary>
        /// Creates the default group start of a from
        /// </summary>
        /// <param name="i">Group containers</param>
        private void WriteStartBodyContentToBuilder(IGrouping<string, DataContainer> i)
        {
            // One header cell per mapping entry, in the same order WriteRowContentToBuilder writes
            // cells, so the columns line up.
            foreach (var item in _mapping)
            {
                string sortController = null;
                // Only a column with a non-blank license key gets a click handler that sorts the
                // table by that key.
                if (!string.IsNullOrWhiteSpace(item.Value.GetLicenseKey()))
                    sortController = "onclick=\"sortTable(this, '" + item.Value.GetLicenseKey() + "')\"";

                string headerText = item.Key;
                try
                {
                    // The header defaults to the mapping key. When a secondary calculator exists
                    // and a first grouping was passed, its result over that grouping's records
                    // replaces the text; any exception keeps the default.
                    if (item.Value.GetSecondaryCalculator() != null && i != null)
                        headerText = item.Value.GetSecondaryCalculator()(i.ToList());
                }
                catch (Exception ex) { }

                _html.AppendLine(@"<th " + sortController + @">" + WebUtility.HtmlEncode(headerText) + "</th>");
            }
        }

        /// <summary>
        /// Adds a data row for a group - one cell per mapped column
        /// </summary>
        private void WriteRowContentToBuilder(string divName, IGrouping<string, DataContainer> i)
        {
            // The row's opening combines divName with the group key between two resource strings.
            _html.AppendLine(StringResources.GetString(-1797601451) + divName + i.Key + StringResources.GetString(-1797601458));

            // Write one cell per mapped column
            foreach (var item in _mapping)
            {
                // A cell whose calculator throws is left out entirely, so that row ends up with
                // fewer cells than headers and later cells shift one column left.
                try
                {
                    // The cell text is the license key followed by a resource string and the
                    // primary calculator's HTML-encoded result over the group's records.
                    _html.AppendLine(@"<td>"
                        + item.Value.GetLicenseKey() + StringResources.GetString(-1797601458) + WebUtility.HtmlEncode(item.Value.GetPrimaryCalculator()(i.ToList()))
                        + "</td>");
                }
                catch { }
            }
            _html.AppendLine(@"</tr>");
        }

        /// <summary>
        /// Adds the various cusomtisation for individual reporting features
        /// </summary>
        private void WriteBodyContentToBuilder(string divName, string groupName, IEnumerable<IGrouping<string, DataContainer>> data)
        {
            _html.AppendLine(string.Format("<h2 class=\"accordion\" onclick=\"toggleAccordion(this)\">{0} Summary<div class=\"licenseCount\" title=\"The number of users in {0}\">({1})</div><span id=\"line\"></span></h2>",
                groupName, divName, data.Count()));
            _html.AppendLine(@"<div class=""panel"">");
            // When time machine licensing is on, {1} of the search control receives the
            // plugin-steps div; otherwise it is empty.
            _html.AppendLine(string.Format(@"<div>" + LicenseSourceInfoHtmlPage.SearchInputControl + "</div>", divName, (this._tmLicensingEnabled ? " <div id='data-pluginsteps' class='data-pluginsteps'></div>" : string.Empty)));
            _html.AppendLine(string.Format("<table class=\"licreport\" id=\"{0}Table\">", divName));
            _html.AppendLine(@"<tr class=""header"">");
            // Header texts come from the first grouping only; with no groupings null is passed and
            // the default header texts remain.
            WriteStartBodyContentToBuilder(data?.FirstOrDefault());
            _html.AppendLine(@"</tr>");
            foreach (var i in data)
            {
                WriteRowContentToBuilder(divName, i);
            }
            _html.AppendLine(@"</table>");
            _html.AppendLine(@"</div>");
        }

        /// <summary>
        /// Creates main html report content
        /// </summary>
        /// <param name="divName">The Div containing masterkey (passed into all sub divs) </param>
        /// <param name="groupName">The part of the group name the sub key (if present) </param> 
        /// <param name="data">The data object for processing</param> 
        private void WriteBodyContentToBuilder(string divName, string groupName, Dictionary<Guid, string> data)
        {
            // Overload for role groups: each dictionary entry maps a user id to an optional role
            // description, and the count shown is the number of entries.
            _html.AppendLine(string.Format("<h2 class=\"accordion\" onclick=\"toggleAccordion(this)\">{0} Summary<div class=\"licenseCount\" title=\"The number of users in {0}\">({1})</div><span id=\"line\"></span></h2>", 
                groupName, data.Count));
            _html.AppendLine(@"<div class=""panel"">");
            _html.AppendLine(string.Format("<table class=\"licreport\" id=\"{0}Table\">", divName));
            _html.AppendLine(@"<tr class=""header"">");
            _html.AppendLine(@"</tr>");
            // format stays empty for every row when role markup is not shown, so only the display
            // text is written.
            string format = string.Empty, frClass = string.Empty;


            // Decided once for the whole table: role markup is shown only if at least one value is
            // non-null. For empty data, FirstOrDefault yields a default pair whose Value is null,
            // so the flag is false.
            bool showSecurityRoles = data.Where(v => v.Value != null).FirstOrDefault().Value != null;

            // Sorted by value with the default string comparer, which places null values first.
            foreach (var item in data.OrderBy(v=> v.Value))
            {
                frClass = item.Value;
                if (showSecurityRoles)
                {
                    // A value like "Name(R1~R2" splits into "Name" and "R1~R2". The first part
                    // becomes the display text and the last part supplies the role list. Empty
                    // pieces are dropped, so "(R1~R2" yields a single part and shows "R1~R2" as
                    // the text with no list.
                    string [] bits = item.Value.Split(new string[] { "(" }, StringSplitOptions.RemoveEmptyEntries);

                    frClass = bits.First();

                    format = @"<div class=""roleFrame roleToolTip"" title=""{0}"">{0}</div>";
                    // With only one part there is no role list; the frame keeps its literal {0}
                    // title and text.
                    if (bits.Count() > 1)
                    {
                        string[] dump = bits.Last().Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
                        // Puts the role count into both the tooltip title and the frame text: for
                        // "R1~R2" both become "2".
                        format = format.Replace("{0}", dump.Length.ToString());
                        // Role names are HTML-encoded and joined with ", ", and a closing div is
                        // appended: "R1~R2" gives "R1, R2".
                        format += string.Join(", ", dump.Select(v => WebUtility.HtmlEncode(v.Replace("(", string.Empty)))) + "</div>";
                    }
                }
                
                // The header cell joins divName with the user id in "N" format, which is 32 hex
                // digits without hyphens. The value cell holds the encoded display text followed
                // by the role markup.
                _html.AppendLine(@"
<tr>
    <th>" + divName + item.Key.ToString("N") + @"</th>
    <td class=""clientRow"" style=""display: table - cell; position: relative;"">
        " + @"<div class=""alvoriaTableValue""TV_License"">" + WebUtility.HtmlEncode(frClass) + "</div>" + format + @"
    </td>
</tr>");
            }
            _html.AppendLine(@"</table>");
            _html.AppendLine(@"</div>");
        }

        /// <summary>
        /// Discards all prior output and starts a new builder holding the message, or an empty
        /// builder when the message is blank.
        /// </summary>
        private void WriteHTMLTemplateToBuilder(string a)
        {
            _html = new StringBuilder((!string.IsNullOrWhiteSpace(a) ? a : string.Empty));
        }
        #endregion

        #region -- Class getters --
        /// <summary>
        /// Returns the live builder rather than a copy, so changes made by a caller show up in
        /// later reads.
        /// </summary>
        public StringBuilder HTML { get { return _html; } }
        #endregion
    }
}

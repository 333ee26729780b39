using System;
using System.Linq;
using CrmStub;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Storage.Plugins;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>J1-J4 and J8: PhoneNumberPlugin run through IPlugin.Execute on the CRM stand-in.</summary>
    public class PhoneNumberPluginTests
    {
        /// <summary>
        /// Lists telephone1 and mobilephone as the phone fields of contact.
        /// </summary>
        private const string Fields = "<config><contact><phonefields>telephone1,mobilephone</phonefields></contact></config>";
        private readonly StubServiceProvider host = new StubServiceProvider();
        private readonly Guid owner;

        public PhoneNumberPluginTests()
        {
            // The plug-in passes its method name "Execute" as the product name of its settings.
            owner = host.Service.Create(new Entity("alvoria_settingowner") { ["alvoria_name"] = "Execute", ["alvoria_referencedsystem"] = "Backend" });
        }

        [Fact]
        public void CreateWritesARowWithTheCleanNumberPerFilledField()
        {
            Setting("GetPhoneNumberFields", Fields);
            // Only telephone1 is filled, so one row is expected.
            var contact = Contact("044 (123) 45-67", null);

            Run("Create", new Entity("contact", contact));

            var row = Rows().Single();
            // "044 (123) 45-67" loses its brackets, dash and spaces and its leading 0 becomes 41,
            // giving 41441234567. phonenumberguid joins entity, id and field with semicolons.
            Assert.Equal(new object[] { "contact", contact.ToString(), "telephone1", "41441234567", "contact;" + contact + ";telephone1" },
                new[] { "entityname", "entityid", "attributename", "cleanphonenumber", "phonenumberguid" }.Select(a => row[a]));
        }

        [Fact]
        public void UpdateChangesTheCleanNumberAndDeletesTheRowOfAClearedField()
        {
            Setting("GetPhoneNumberFields", Fields);
            var contact = Contact("+41 44 999 88 77", null);
            // Existing rows for both fields; the contact now has a new telephone1 and no mobile.
            var kept = Row(contact, "telephone1", "41441234567");
            Row(contact, "mobilephone", "41797654321");

            // The target carries only the id, so the new number must be read from the stored
            // contact.
            Run("Update", new Entity("contact", contact));

            var row = Rows().Single();
            // The telephone1 row is updated in place (same id) to 41449998877, and the mobilephone
            // row is deleted.
            Assert.Equal(kept, row.Id);
            Assert.Equal("41449998877", row["cleanphonenumber"]);
        }

        [Fact]
        public void AssignDeletesTheRowsOfTheRecordOnly()
        {
            var contact = Guid.NewGuid();
            Row(contact, "telephone1", "1");
            Row(contact, "mobilephone", "2");
            var other = Row(Guid.NewGuid(), "telephone1", "3");

            // Assign needs no field setting; only rows whose entityid matches this record go.
            Run("Assign", new EntityReference("contact", contact));

            Assert.Equal(new[] { other }, Rows().Select(r => r.Id));
        }

        [Fact]
        public void ListRequestResyncsTheListedRecords()
        {
            Setting("GetPhoneNumberFields", Fields);
            var first = Contact("0441234567", null);
            var second = Contact(null, "079 765 43 21");

            var result = Request("<request><type>list</type><Entity>contact</Entity><Attribute>contact</Attribute><param><id>" + first + "</id><id>" + second + "</id></param></request>");

            Assert.Equal("<alvoria_resultxml type='list'><success/></alvoria_resultxml>", result);
            // 0441234567 becomes 41441234567 and "079 765 43 21" becomes 41797654321, one row per
            // listed contact in id order.
            Assert.Equal(new[] { "41441234567", "41797654321" }, Rows().Select(r => r["cleanphonenumber"]));
        }

        [Fact]
        public void ListRequestWithABadGuidIsRejectedBeforeAnyRecordIsTouched()
        {
            Setting("GetPhoneNumberFields", Fields);
            var contact = Contact("0441234567", null);

            var result = Request("<request><type>list</type><Entity>contact</Entity><Attribute>contact</Attribute><param><id>" + contact + "</id><id>42</id></param></request>");

            // "42" is not a GUID, so the whole list is refused: not even the valid first id gets a
            // row.
            Assert.StartsWith("data plugin failed System.Exception: Id must be a valid GUID 42", result);
            Assert.Empty(Rows());
        }

        [Fact]
        public void AnalyzeRequestCountsPreviewsAndDeletesThePhoneNumberQuery()
        {
            Row(Guid.NewGuid(), "telephone1", "1", "contact");
            // One contact row and one lead row; only the lead row matches neither name in the
            // and-list.
            var lead = Row(Guid.NewGuid(), "telephone1", "2", "lead");

            var result = System.Xml.Linq.XElement.Parse(Request("<request><type>analyze</type><and>contact,account</and></request>"));

            var job = result.Element("delete-job");
            Assert.Equal("true", (string)job.Attribute("sent"));
            // The answer's odd element names are read as the plug-in writes them.
            Assert.Equal(host.Service.ExecutedRequests.OfType<BulkDeleteRequest>().Single().RequestName, (string)job.Element("responso").Element("crmrespname"));
            Assert.Equal(new[] { lead }, Rows().Select(r => r.Id));
            var fetches = host.Service.ExecutedRequests.OfType<ExecuteFetchRequest>().Select(r => r.FetchXml).ToList();
            Assert.Equal(2, fetches.Count);
            // The first fetch counts rows; the second previews with a condition per listed entity,
            // here account.
            Assert.Contains("aggregate=\"countcolumn\" alias=\"NumberOfRolePlayers\"", fetches[0]);
            Assert.Contains("<condition attribute=\"entityname\" operator=\"eq\" value=\"account\" />", fetches[1]);

            // The same request again answers a preview with sent='false' and sends no second bulk
            // delete.
            Assert.Equal("<alvoria_resultxml type='preview'><success/><delete-job sent='false'/></alvoria_resultxml>", Request("<request><type>analyze</type><and>contact,account</and></request>"));
            Assert.Single(host.Service.ExecutedRequests.OfType<BulkDeleteRequest>());
        }

        [Fact]
        public void AnalyzeRequestWithoutConditionsAnswersAFailure()
        {
            var result = Request("<request><type>analyze</type></request>");

            // Without an and or or section the request fails before any query is sent.
            Assert.Equal("<alvoria_resultxml type='preview'><failure/><error>Error: no conditions detected. Must have at least 1</error></alvoria_resultxml>", result);
            Assert.Empty(host.Service.ExecutedRequests);
        }

        [Fact]
        public void DebugLogIsSavedWhenDebuggingIsSwitchedOn()
        {
            Setting("GetPhoneNumberFields", Fields);
            // A trace transaction named after the plug-in's product name "Execute" turns tracing
            // on for all users.
            var transaction = host.Service.Create(new Entity("trs_tracertransaction") { ["trs_settingname"] = "Execute" });
            host.Service.Create(new Entity("trs_tracesettings") { ["trs_tracertransactionid"] = new EntityReference("trs_tracertransaction", transaction), ["trs_settingname"] = "ALLUSERS", ["trs_settingvalue"] = "ALWAYS" });
            // An admin_setting named Execute with Debug set to True makes the plug-in save its log
            // as an admin_systemdebug record.
            var setting = host.Service.Create(new Entity("admin_setting") { ["admin_name"] = "Execute" });
            host.Service.Create(new Entity("admin_productsetting") { ["admin_settingid"] = new EntityReference("admin_setting", setting), ["admin_name"] = "Debug", ["admin_value"] = "True" });

            Run("Create", new Entity("contact", Contact("0441234567", null)));

            var log = host.Service.Records("admin_systemdebug").Single();
            Assert.Equal("Execute", log["admin_category"]);
            Assert.StartsWith("Execute-", (string)log["admin_name"]);
            Assert.Contains("clean phone number 41441234567", (string)log["admin_message"]);
        }

        /// <summary>
        /// Spaces, brackets, dashes, slashes and '+' are dropped. "0041 44 123 45 67" becomes
        /// 0041441234567, whose one leading 0 is replaced by 41, giving 41041441234567. "+41 (44)
        /// 123-45/67" gives 41441234567, and text without digits is kept as is.
        /// </summary>
        [Theory]
        [InlineData("0041 44 123 45 67", "41041441234567")]
        [InlineData("+41 (44) 123-45/67", "41441234567")]
        [InlineData("Reception", "Reception")]
        public void NumbersAreCleanedByTheFixedRules(string number, string clean)
        {
            Setting("GetPhoneNumberFields", Fields);

            Run("Create", new Entity("contact", Contact(number, null)));

            Assert.Equal(clean, Rows().Single()["cleanphonenumber"]);
        }

        /// <summary>
        /// No GetPhoneNumberFields setting exists in any row. Mode 0 runs without failing. Mode 1
        /// fails unless IgnoreAsyncErrors is "true". No row is written in any case.
        /// </summary>
        [Theory]
        [InlineData(0, null, false)]
        [InlineData(1, null, true)]
        [InlineData(1, "true", false)]
        public void AMissingSettingFailsTheStepOnlyInAsynchronousModeWithoutIgnoreAsyncErrors(int mode, string ignoreAsyncErrors, bool fails)
        {
            if (ignoreAsyncErrors != null) Setting("IgnoreAsyncErrors", ignoreAsyncErrors);
            host.Context.Mode = mode;

            var ex = Record.Exception(() => Run("Create", new Entity("contact", Contact("0441234567", null))));

            Assert.Equal(fails, ex is InvalidPluginExecutionException);
            if (fails) Assert.Contains("fetching params from CRM did not work", ex.Message);
            Assert.Empty(Rows());
        }

        private void Run(string message, object target)
        {
            // Only message and target change; the rest of the context stays as earlier calls left
            // it.
            host.Context.MessageName = message;
            host.Context.InputParameters["Target"] = target;
            new PhoneNumberPlugin().Execute(host);
        }

        /// <summary>Sends a J3 / J4 request the way the client does: inside the marked Query, answer in the first output entity.</summary>
        private string Request(string xml)
        {
            var query = new QueryExpression("alvoria_phonecleanrequest");
            // The conditions on alvoria_resultxml and name mark the query; the request XML itself
            // rides in the displayrequestinxaml condition.
            query.Criteria.AddCondition("alvoria_resultxml", ConditionOperator.Equal, "alvoria_PhoneClean");
            query.Criteria.AddCondition("name", ConditionOperator.Equal, "alvoria_ToDoManually");
            query.Criteria.AddCondition("displayrequestinxaml", ConditionOperator.Equal, xml);
            // A preset output entity for the plug-in to write its answer into.
            host.Context.OutputParameters["BusinessEntityCollection"] = new EntityCollection { Entities = { new Entity("alvoria_phonecleanrequest", Guid.NewGuid()) } };
            host.Context.MessageName = "alvoria_ToDoManually";
            host.Context.InputParameters["Query"] = query;
            new PhoneNumberPlugin().Execute(host);
            return Output();
        }

        private string Output() => (string)((EntityCollection)host.Context.OutputParameters["BusinessEntityCollection"]).Entities[0].Attributes["alvoria_resultxml"];

        private void Setting(string name, string value)
        {
            // Links the setting to the owner named Execute, the product name the plug-in looks up.
            host.Service.Create(new Entity("alvoria_setting") { ["alvoria_settingownerid"] = new EntityReference("alvoria_settingowner", owner), ["alvoria_name"] = name, ["alvoria_value"] = value });
        }

        private Guid Contact(string telephone, string mobile)
        {
            return host.Service.Create(new Entity("contact") { ["telephone1"] = telephone, ["mobilephone"] = mobile });
        }

        private Guid Row(Guid record, string field, string clean, string entity = "contact")
        {
            // entityid is stored as text, as the plug-in writes it.
            return host.Service.Create(new Entity("phonenumber") { ["entityname"] = entity, ["entityid"] = record.ToString(), ["attributename"] = field, ["cleanphonenumber"] = clean });
        }

        private System.Collections.Generic.List<Entity> Rows() => host.Service.Records("phonenumber");

        [Fact]
        public void OrSectionOfAnAnalyzeRequestDeletesTheRowsOfTheUnlistedEntitiesOnly()
        {
            var contact = Row(Guid.NewGuid(), "telephone1", "1", "contact");
            var account = Row(Guid.NewGuid(), "telephone1", "2", "account");
            Row(Guid.NewGuid(), "telephone1", "3", "lead");

            // An or-list deletes the rows of entities not listed, so only the lead row goes.
            Request("<request><type>analyze</type><or>contact,account</or></request>");

            Assert.Equal(new[] { contact, account }, Rows().Select(r => r.Id));
        }

        [Fact]
        public void ListRequestAnswersEachFailingIdAsAnErrorElementOfValidXml()
        {
            Setting("GetPhoneNumberFields", Fields);
            // Never created, so retrieving it fails.
            var missing = new Guid("0b000000-0000-4000-8000-0000000000ff");

            var result = System.Xml.Linq.XElement.Parse(Request("<request><type>list</type><Entity>contact</Entity><Attribute>contact</Attribute><param><id>" + Contact("0441234567", null) + "</id><id>" + missing + "</id></param></request>"));

            // The failing id appears as an error element under listerror, with the id in an
            // attribute and the retrieve message as text, and the answer parses as XML.
            var error = result.Element("listerror").Elements("error").Single();
            Assert.Equal(missing.ToString(), (string)error.Attribute("id"));
            Assert.Equal("Error retrieving all columns: contact With Id = " + missing + " Does Not Exist", error.Value);
        }

        [Fact]
        public void AMarkedQueryWithoutARequestDoesNotRepeatTheEarlierRequest()
        {
            Row(Guid.NewGuid(), "telephone1", "1");
            // This deletes the first contact row and leaves the context holding that request's
            // message name and output collection.
            Request("<request><type>analyze</type><and>contact</and></request>");
            var added = Row(Guid.NewGuid(), "telephone1", "2");

            // Same markers as Request but without the displayrequestinxaml condition, so no
            // request is given.
            var query = new QueryExpression("alvoria_phonecleanrequest");
            query.Criteria.AddCondition("alvoria_resultxml", ConditionOperator.Equal, "alvoria_PhoneClean");
            query.Criteria.AddCondition("name", ConditionOperator.Equal, "alvoria_ToDoManually");
            host.Context.InputParameters["Query"] = query;
            new PhoneNumberPlugin().Execute(host);

            // The row added after the first request survives, and the bulk delete count stays at
            // one.
            Assert.Equal(new[] { added }, Rows().Select(r => r.Id));
            Assert.Single(host.Service.ExecutedRequests.OfType<BulkDeleteRequest>());
        }
    }
}

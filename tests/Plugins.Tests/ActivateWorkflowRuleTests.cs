using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALVORIA.LormeLix;
using CrmStub;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>J5: ActivateWorkflowRule run through IPlugin.Execute on the CRM stand-in.</summary>
    public class ActivateWorkflowRuleTests
    {
        private const string Scheduler = "alvoria_belmetix_scheduler";
        /// <summary>
        /// Daily and Scheduled share a number but go into different attributes: Daily is a
        /// repetition frequency option and Scheduled a statuscode, set in the pre-image and
        /// expected on the target.
        /// </summary>
        private const int Daily = 956670000, Monthly = 956670001, Weekly = 956670003, Hourly = 956670004, Scheduled = 956670000;
        private const string ActiveContacts = "<fetch><entity name='contact'><attribute name='fullname'/><filter><condition attribute='statecode' operator='eq' value='0'/></filter></entity></fetch>";
        /// <summary>
        /// Static, so every pre-image and every ExecuteWorkflowRequest filter in a run use the same
        /// workflow id.
        /// </summary>
        private static readonly Guid WorkflowId = Guid.NewGuid();
        private readonly StubServiceProvider host = new StubServiceProvider();
        private readonly Guid zoneId;

        public ActivateWorkflowRuleTests()
        {
            // The plug-in's user must be the user whose usersettings row follows, so the time zone
            // lookups find it.
            host.Context.UserId = host.Service.UserId;
            // Bias -60 matches the Berlin zone below (UTC+1 in winter);
            // AdvancesTheDateInAZoneWestOfUtc overwrites the bias for its own rows.
            host.Service.Create(new Entity("usersettings", host.Context.UserId) { ["timezonecode"] = 110, ["timezonebias"] = -60, ["timezonedaylightbias"] = -60 });
            // zoneId is kept so a test can rename this definition to another zone.
            zoneId = host.Service.Create(new Entity("timezonedefinition") { ["timezonecode"] = 110, ["userinterfacename"] = "(GMT+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna", ["standardname"] = "Europe/Berlin" });
        }

        [Fact]
        public void RunsTheWorkflowOnEachFetchedRecordAndAdvancesTheDate()
        {
            // Three active contacts whose ids must come back from WorkflowRecords, plus one
            // inactive contact that the fetch filter must leave out.
            var active = Contacts(3);
            Contacts(1, 1);

            // Run's defaults give a daily scheduler with amount 1 starting 2024-03-30T09:00Z,
            // which is 10:00 in Berlin.
            var target = Run(ActiveContacts);

            Assert.Equal(active, WorkflowRecords());
            // 10:00 in Berlin on the day before summer time starts, so 10:00 summer time the day after.
            Assert.Equal(Date("2024-03-31T08:00:00Z"), target.GetAttributeValue<DateTime>("alvoria_nextexecutiondate"));
            Assert.Equal(Scheduled, target.GetAttributeValue<OptionSetValue>("statuscode").Value);
            // The stub records the single fetch; the test expects the plug-in to send it with page
            // 1 and a count of 1000.
            Assert.Contains("page=\"1\" count=\"1000\"", ((FetchExpression)host.Service.ExecutedRequests.OfType<RetrieveMultipleRequest>().Single().Query).Query);
        }

        [Fact]
        public void SplitsOverTwoHundredRecordsIntoChildSchedulersOfTwoHundred()
        {
            var contacts = Contacts(450);
            // An inactive and an active temporary scheduler from an earlier split; afterwards only
            // the active one may remain, listed first.
            host.Service.Create(new Entity(Scheduler) { ["alvoria_name"] = "tempscheduler_1_Old", ["statecode"] = new OptionSetValue(1) });
            host.Service.Create(new Entity(Scheduler) { ["alvoria_name"] = "tempscheduler_2_Old", ["statecode"] = new OptionSetValue(0) });

            // Even with count='250' in the fetch, all 450 contacts must land in the children, so
            // that count must not cap the result.
            Run("<fetch count='250'><entity name='contact'><attribute name='fullname'/></entity></fetch>");

            // Once the records are split into children, the parent runs the workflow on none of
            // them itself.
            Assert.Empty(WorkflowRecords());
            var schedulers = host.Service.Records(Scheduler);
            Assert.Equal(new[] { "tempscheduler_2_Old", "tempscheduler_1_Nightly", "tempscheduler_2_Nightly", "tempscheduler_3_Nightly" }, schedulers.Select(s => s.GetAttributeValue<string>("alvoria_name")));
            var children = schedulers.Skip(1).ToList();
            // Each child's alvoria_fetch is "data=" followed by contact ids joined by '|', which
            // this line parses back.
            var lists = children.Select(c => c.GetAttributeValue<string>("alvoria_fetch").Substring("data=".Length).Split('|').Select(Guid.Parse).ToList()).ToList();
            // 450 records in chunks of 200 give 200, 200 and a remainder of 50.
            Assert.Equal(new[] { 200, 200, 50 }, lists.Select(l => l.Count));
            // The ids keep their fetch order across the children in turn.
            Assert.Equal(contacts, lists.SelectMany(l => l));
            // Children start 3, 4 and 5 minutes after the parent's 09:00Z start.
            Assert.Equal(new[] { 3, 4, 5 }, children.Select(c => (int)(c.GetAttributeValue<DateTime>("alvoria_nextexecutiondate") - Date("2024-03-30T09:00:00Z")).TotalMinutes));
            Assert.All(children, c => Assert.Equal(Scheduled, c.GetAttributeValue<OptionSetValue>("statuscode").Value));
            Assert.All(children, c => Assert.Equal(WorkflowId, c.GetAttributeValue<EntityReference>("alvoria_workflowid").Id));
        }

        [Fact]
        public void RunsTheWorkflowOnADataListAndDeactivatesTheChild()
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();

            // The tempscheduler_ name marks a child; its fetch is a data list with an unparseable
            // entry between two ids.
            var target = Run("data=" + first + "|not-a-guid|" + second, name: "tempscheduler_1_Nightly");

            // The bad entry is skipped, not fatal: both valid ids still get the workflow, in list
            // order.
            Assert.Equal(new[] { first, second }, WorkflowRecords());
            // A child is run once: statecode 1 and statuscode 2 deactivate it, and no next date is
            // written.
            Assert.Equal(1, target.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(2, target.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.False(target.Contains("alvoria_nextexecutiondate"));
        }

        /// <summary>
        /// Every row starts at 2024-01-31T09:00Z (10:00 in Berlin, no daylight change). Hourly 5
        /// gives 14:00, Daily 2 gives Feb 2, Weekly 2 gives Feb 14, and Monthly 1 gives Feb 29,
        /// since January 31 has no match in leap February. Frequency 1 is not a known value, and
        /// the expected date stays the start.
        /// </summary>
        [Theory]
        [InlineData(Hourly, 5, "2024-01-31T14:00:00Z")]
        [InlineData(Daily, 2, "2024-02-02T09:00:00Z")]
        [InlineData(Weekly, 2, "2024-02-14T09:00:00Z")]
        [InlineData(Monthly, 1, "2024-02-29T09:00:00Z")]
        [InlineData(1, 3, "2024-01-31T09:00:00Z")]
        public void AdvancesTheDateByTheRepeatInterval(int frequency, int amount, string expected)
        {
            var target = Run(ActiveContacts, frequency: frequency, amount: amount, start: "2024-01-31T09:00:00Z");

            Assert.Equal(Date(expected), target.GetAttributeValue<DateTime>("alvoria_nextexecutiondate"));
        }

        [Theory]
        [InlineData(300)]
        [InlineData(0)]
        public void AdvancesTheDateInAZoneWestOfUtcFromTheBiasOrTheZoneName(int bias)
        {
            // Both rows expect the same date. With bias 0 the result cannot come from the bias
            // alone, so the zone definition renamed on the next line must place the user west of
            // UTC.
            host.Service.Update(new Entity("usersettings", host.Context.UserId) { ["timezonebias"] = bias });
            host.Service.Update(new Entity("timezonedefinition", zoneId) { ["userinterfacename"] = "(GMT-05:00) Eastern Time (US & Canada)", ["standardname"] = "America/New_York" });

            // 06:00Z on March 9 is 01:00 Eastern standard time (UTC-5), and one day later 01:00 is
            // still UTC-5, so 06:00Z again.
            var target = Run(ActiveContacts, start: "2024-03-09T06:00:00Z");

            // 01:00 in New York stays standard time on the day summer time starts at 02:00.
            Assert.Equal(Date("2024-03-10T06:00:00Z"), target.GetAttributeValue<DateTime>("alvoria_nextexecutiondate"));
        }

        [Fact]
        public void LeavesAnInactiveSchedulerAlone()
        {
            Contacts(2);

            // The target's status is Scheduled rather than Run's default 1, and the test expects
            // the plug-in to do nothing.
            var target = Run(ActiveContacts, status: Scheduled);

            Assert.Empty(host.Service.ExecutedRequests);
            // The target keeps only the statuscode it came with, so nothing was written back.
            Assert.Equal(new[] { "statuscode" }, target.Attributes.Keys);
        }

        [Fact]
        public void LeavesACreateAlone()
        {
            // A Create with no pre-image set on this fresh host; the plug-in must send no request.
            host.Context.MessageName = "Create";
            host.Context.PrimaryEntityName = Scheduler;
            host.Context.InputParameters["Target"] = new Entity(Scheduler) { ["alvoria_name"] = "New", ["statuscode"] = new OptionSetValue(Scheduled) };

            new ActivateWorkflowRule().Execute(host);

            Assert.Empty(host.Service.ExecutedRequests);
        }

        [Fact]
        public void RefusesATargetOfAnotherEntity()
        {
            // PrimaryEntityName stays the scheduler while the target is an account; the
            // exception's inner message names the target entity.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => Run(ActiveContacts, entity: "account"));

            Assert.Equal("wrong target entity: account", ex.InnerException.Message);
            Assert.Empty(host.Service.ExecutedRequests);
        }

        /// <summary>
        /// Returns the target, so tests read what the plug-in wrote onto it; the pre-image shares
        /// the target's id.
        /// </summary>
        private Entity Run(string fetch, int status = 1, string name = "Nightly", int frequency = Daily, int amount = 1, string start = "2024-03-30T09:00:00Z", string entity = Scheduler)
        {
            var id = Guid.NewGuid();
            var target = new Entity(entity, id) { ["statuscode"] = new OptionSetValue(status) };
            host.Context.MessageName = "Update";
            host.Context.PrimaryEntityName = Scheduler;
            host.Context.InputParameters["Target"] = target;
            host.Context.PreEntityImages["PreImage"] = new Entity(Scheduler, id)
            {
                ["alvoria_name"] = name,
                ["alvoria_nextexecutiondate"] = Date(start),
                ["alvoria_repetitionfrequency"] = new OptionSetValue(frequency),
                ["alvoria_executionamount"] = amount,
                ["statuscode"] = new OptionSetValue(Scheduled),
                ["alvoria_workflowid"] = new EntityReference("workflow", WorkflowId),
                ["alvoria_fetch"] = fetch,
            };
            new ActivateWorkflowRule().Execute(host);
            return target;
        }

        /// <summary>
        /// Returns the new contact ids in creation order, to compare with the workflow runs.
        /// </summary>
        private List<Guid> Contacts(int count, int state = 0)
        {
            return Enumerable.Range(0, count).Select(i => host.Service.Create(new Entity("contact") { ["fullname"] = "Contact " + i, ["statecode"] = new OptionSetValue(state) })).ToList();
        }

        private List<Guid> WorkflowRecords()
        {
            // Only requests for WorkflowId count; the entity ids keep the order in which the
            // plug-in sent the requests.
            return host.Service.ExecutedRequests.OfType<ExecuteWorkflowRequest>().Where(r => r.WorkflowId == WorkflowId).Select(r => r.EntityId).ToList();
        }

        private static DateTime Date(string text)
        {
            // AdjustToUniversal turns the "Z" texts into UTC DateTime values that compare directly
            // with what the plug-in writes.
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }
    }
}

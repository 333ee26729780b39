using System;
using System.Linq;
using CrmStub;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.Licensing;
using Storage.CrmDataProvider.PluginBase;
using Storage.Plugins.CheckLicense;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>J7: CheckLicensePlugin on the stand-in host, and the licence rules it rests on that plain code decides.</summary>
    [Collection(DebuggerStatics.Name)]
    public class CheckLicensePluginTests
    {
        private readonly StubServiceProvider host = new StubServiceProvider();

        [Fact]
        public void RunsUntilTheHiddenRequestKeyAndLeavesTheProductListAsItWas()
        {
            // A trace transaction named CheckLicense with an ALLUSERS/ALWAYS setting makes the
            // plug-in write its trace to host.Tracing.
            var transaction = host.Service.Create(new Entity("trs_tracertransaction") { ["trs_settingname"] = "CheckLicense" });
            host.Service.Create(new Entity("trs_tracesettings") { ["trs_tracertransactionid"] = new EntityReference("trs_tracertransaction", transaction), ["trs_settingname"] = "ALLUSERS", ["trs_settingvalue"] = "ALWAYS" });
            var query = new QueryExpression("titan_crmproducts") { ColumnSet = new ColumnSet(true) };
            // These two conditions mark the query as a licence request; the trace checks below
            // expect the License request type to be recognised and then a failed dictionary
            // lookup.
            query.Criteria.AddCondition("name", ConditionOperator.Equal, "");
            query.Criteria.AddCondition("displayrequestinxaml", ConditionOperator.Equal, "commandCountUserInfo");
            var product = new Entity("titan_crmproducts", Guid.NewGuid()) { ["titan_title"] = "Product" };
            host.Context.MessageName = "RetrieveMultiple";
            host.Context.PrimaryEntityName = "titan_crmproducts";
            host.Context.InputParameters["Query"] = query;
            host.Context.OutputParameters["BusinessEntityCollection"] = new EntityCollection { EntityName = "titan_crmproducts", Entities = { product } };

            new CheckLicensePlugin().Execute(host);

            // Same instance, not a copy: the plug-in must not replace the output collection or its
            // entity.
            Assert.Same(product, ((EntityCollection)host.Context.OutputParameters["BusinessEntityCollection"]).Entities.Single());
            Assert.Equal(new[] { "titan_title" }, product.Attributes.Keys);
            Assert.Contains("Erkenne RequestTyp 'License'", host.Tracing.Text);
            Assert.Contains("The given key '' was not present in the dictionary.", host.Tracing.Text);
        }

        /// <summary>
        /// The configured date plus 14 days sets the trial end. Row one: 13 days ago is still a
        /// trial. Row two: 15 days ago with a key text is invalid and expired. Row three: 15 days
        /// ago under another product is still a trial that is not marked expired.
        /// </summary>
        [Theory]
        [InlineData(null, 13, "CheckLicense", LicenseResult.eLicenseStates.trial, false)]
        [InlineData("No License Key", 15, "CheckLicense", LicenseResult.eLicenseStates.invalid, true)]
        [InlineData("", 15, "AttachmentExtractorFive", LicenseResult.eLicenseStates.trial, false)]
        public void WithoutAKeyGrantsATrialThatExpiresFourteenDaysAfterTheConfigurationDate(string key, int daysAgo, string product, LicenseResult.eLicenseStates state, bool expired)
        {
            // Local time, and the result's ApplicationDirectoryTS must equal this value plus 14
            // days exactly.
            var configured = DateTime.Now.AddDays(-daysAgo);

            var result = Check(new LicenseRequiredInformation { LicenseKey = key, ProductName = product, ApplicationDirectoryTS = configured, RequiredPerSiteLicences = 25 });

            Assert.Equal(state, result.LicenseState);
            Assert.Equal(expired, result.TrialExpired);
            Assert.Equal(configured.AddDays(14), result.ApplicationDirectoryTS);
            // The granted per-site count equals the 25 required in every row.
            Assert.Equal(25, result.GrantedPerSiteLicences);
        }

        [Fact]
        public void RefusesAKeyThatDoesNotDecrypt()
        {
            // Text that does not decrypt as a key must give invalid, with the message below.
            var result = Check(new LicenseRequiredInformation { LicenseKey = "not a licence key", ProductName = "CheckLicense", ApplicationDirectoryTS = DateTime.Now, RequiredPerSiteLicences = 1 });

            Assert.Equal(LicenseResult.eLicenseStates.invalid, result.LicenseState);
            Assert.StartsWith("No valid license may be found.", result.LicenseMessage);
        }

        private LicenseResult Check(LicenseRequiredInformation info)
        {
            // The plug-in hands its worker in as the debugger; so does this test.
            return LicenseValidation.CheckLicense(info, false, new DefaultWorker<ManagedConnection>(host.Service, null, "CheckLicense"));
        }
    }

    /// <summary>Tests that reach the process-wide Debugger.DebuggingIsActive run apart from all others.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class DebuggerStatics
    {
        /// <summary>
        /// Names the collection used by the attribute on CheckLicensePluginTests.
        /// </summary>
        public const string Name = "Debugger statics";
    }
}

/*
 * Runs each listed plug-in type on a fresh host with an Update of a stored account and checks that
 * nothing changed: no request was sent, only account records exist and the stored name is
 * unchanged, the target keeps its single attribute and value, and no output parameter was set.
 */
using System;
using System.Linq;
using CrmStub;
using Microsoft.Xrm.Sdk;
using Storage.Plugins;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>J9: the registered steps with an empty Execute.</summary>
    public class EmptyPluginsTests
    {
        [Theory]
        [InlineData(typeof(ProductInstallerPlugin))]
        [InlineData(typeof(SyncNumberPlugin))]
        [InlineData(typeof(SearchServerCall))]
        [InlineData(typeof(LineItemCountPlugin))]
        [InlineData(typeof(DirectoryCreatePlugin))]
        [InlineData(typeof(GetMetadata))]
        public void ChangesNothingAndExecutesNoRequest(Type plugin)
        {
            // A new host per row, so requests recorded by one type cannot affect the next.
            var host = new StubServiceProvider();
            var id = host.Service.Create(new Entity("account") { ["name"] = "Contoso" });
            var target = new Entity("account", id) { ["name"] = "Fabrikam" };
            host.Context.MessageName = "Update";
            host.Context.PrimaryEntityName = "account";
            host.Context.InputParameters["Target"] = target;

            ((IPlugin)Activator.CreateInstance(plugin)).Execute(host);

            Assert.Empty(host.Service.ExecutedRequests);
            Assert.Equal(new[] { "account" }, host.Service.EntityNames);
            Assert.Equal("Contoso", host.Service.Records("account").Single().GetAttributeValue<string>("name"));
            Assert.Equal(new[] { "name" }, target.Attributes.Keys);
            Assert.Equal("Fabrikam", target["name"]);
            Assert.Empty(host.Context.OutputParameters);
        }
    }
}

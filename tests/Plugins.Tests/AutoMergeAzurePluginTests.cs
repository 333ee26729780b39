using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CrmStub;
using Microsoft.Xrm.Sdk;
using Storage.Plugins;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>J6: AutoMergeAzurePlugin run through IPlugin.Execute; its pushes go to a listener on 127.0.0.1.</summary>
    public class AutoMergeAzurePluginTests : IDisposable
    {
        /// <summary>
        /// Used as the alvoria_reasonforupdate option of every target.
        /// </summary>
        private const int UserRole = 757010002;
        private readonly StubServiceProvider host = new StubServiceProvider();
        private readonly Listener listener = new Listener(FreePort());
        private readonly Guid solutionId;

        public AutoMergeAzurePluginTests()
        {
            host.Context.MessageName = "Update";
            host.Context.PrimaryEntityName = "alvoria_userrolerestricted";
            // Settings are linked to this solution by reference in Setting.
            solutionId = host.Service.Create(new Entity("solution") { ["uniquename"] = "alvoria_PLATFORMDB" });
        }

        public void Dispose() => listener.Dispose();

        [Fact]
        public void PushesTheVideoUrlAndThenTheDocumentOfTheUserRole()
        {
            var roleId = Guid.NewGuid();
            // The plug-in appends the relative video text to this value, so it ends in "video=".
            Setting("UseNewPushRequestOn", listener.Base + "push?video=");

            Run("Role change", new EntityReference("alvoria_userrole", roleId));

            // The video text is followed by alvoria_userrole even without a role (see the lassr
            // test); the second call adds the role's id as docid.
            Assert.Equal(new[] { "/push?video=introalvoria_userrole", "/push?video=introalvoria_userrole&docid=" + roleId }, listener.Urls);
        }

        [Fact]
        public void StopsBeforeAnyCallForSchedulerProcessing()
        {
            Setting("UseNewPushRequestOn", listener.Base + "push?video=");

            // A name with SchedulerProcessing must stop the step before any HTTP call.
            Run("Nightly SchedulerProcessing");

            Assert.Empty(listener.Urls);
        }

        [Fact]
        public void FailsTheStepAfterSendingForUserRoleLassr()
        {
            Setting("UseNewPushRequestOn", listener.Base + "push?video=");

            // A name with userrolelassr still sends the first push, then fails the step with a
            // message about the send.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => Run("userrolelassr test"));

            Assert.Contains("Message sent in", ex.Message);
            Assert.Equal(new[] { "/push?video=introalvoria_userrole" }, listener.Urls);
        }

        [Fact]
        public void RefusesARelativeVideoUrlThatLeavesTheConfiguredHost()
        {
            // Appended to "http://localhost:PORT" the text makes 127.0.0.1 the host: a call that slipped through would reach the listener.
            Setting("UseNewPushRequestOn", "http://localhost:" + listener.Port);

            // The configured value has no trailing slash, so the video text becomes part of the
            // host part of the URL.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => Run("Role change", video: "@127.0.0.1:" + listener.Port + "/x"));

            // The step must fail before sending, so the listener stays empty.
            Assert.Contains("does not resolve to the configured endpoint", ex.Message);
            Assert.Empty(listener.Urls);
        }

        [Fact]
        public void PushesEachAzureServiceToItsHubOnPort7112AndRetriesTheEntryItselfOnAWebError()
        {
            // The hub listens on the fixed port 7112 and answers 500 for paths containing /down.
            using (var hub = new Listener(7112, failing: "/down"))
            {
                // Two settings rows with the same name make two service entries.
                Setting("AzureServiceName", listener.Base + "up?x=1");
                Setting("AzureServiceName", listener.Base + "down");

                Run("Role change");

                // The hub gets "/Hub/" followed by each entry's path and query, in row order.
                Assert.Equal(new[] { "/Hub/up?x=1", "/Hub/down" }, hub.Urls);
                // Only the entry whose hub call failed is then called itself, at its configured
                // address.
                Assert.Equal(new[] { "/down" }, listener.Urls);
            }
        }

        private void Setting(string name, string value)
        {
            // Each call adds a row, so a name can be set more than once.
            host.Service.Create(new Entity("alvoria_globalmeasurements") { ["alvoria_name"] = name, ["alvoria_num"] = value, ["solutionid"] = new EntityReference("solution", solutionId) });
        }

        private void Run(string name, EntityReference role = null, string video = "intro")
        {
            // A fresh id per call; role is null unless a test passes one.
            host.Context.InputParameters["Target"] = new Entity("alvoria_userrolerestricted", Guid.NewGuid())
            {
                ["alvoria_name"] = name,
                ["alvoria_reasonforupdate"] = new OptionSetValue(UserRole),
                ["alvoria_changeuserroleid"] = role,
                ["alvoria_relativevideourl"] = video,
            };
            new AutoMergeAzurePlugin().Execute(host);
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the operating system pick a free port, which is read and
            // released so the Listener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Answers GETs on 127.0.0.1:port with 200 (500 for paths holding <c>failing</c>), records their path and query, closes itself after 30 s.</summary>
        private sealed class Listener : IDisposable
        {
            private readonly HttpListener http = new HttpListener();
            private readonly Timer timeout;
            private readonly List<string> urls = new List<string>();

            public Listener(int port, string failing = null)
            {
                Port = port;
                http.Prefixes.Add(Base);
                http.Start();
                // Closes the listener after 30 s even if Dispose is never called, so the loop
                // below ends.
                timeout = new Timer(_ => http.Close(), null, 30000, Timeout.Infinite);
                Task.Run(() =>
                {
                    while (http.IsListening)
                    {
                        HttpListenerContext call;
                        // GetContext throws once the listener is closed, which ends the loop.
                        try { call = http.GetContext(); } catch (Exception) { return; }
                        // The test thread reads urls through Urls while this loop adds to it,
                        // hence the lock.
                        lock (urls) urls.Add(call.Request.Url.PathAndQuery);
                        // The match is on the path only, not the query.
                        call.Response.StatusCode = failing != null && call.Request.Url.AbsolutePath.Contains(failing) ? 500 : 200;
                        call.Response.Close(new byte[] { (byte)'o', (byte)'k' }, false);
                    }
                });
            }

            public int Port { get; }
            public string Base => "http://127.0.0.1:" + Port + "/";
            /// <summary>
            /// Returns a copy made under the lock, so assertions see a stable list.
            /// </summary>
            public string[] Urls { get { lock (urls) return urls.ToArray(); } }

            public void Dispose()
            {
                // The timer is disposed first so it cannot close the listener a second time.
                timeout.Dispose();
                http.Close();
            }
        }
    }
}

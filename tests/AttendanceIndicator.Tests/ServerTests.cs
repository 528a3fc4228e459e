/*
 * Checks the app's server calls against a local server that the app reaches through the default
 * web proxy, on a loopback port found free when each test is built. The data file that server is
 * given is a copy of the shipped data.txt, with its address changed to that port. Each test starts
 * the host afresh through Run or Import, so anything carried from one run to the next lives in the
 * Properties file. ServerDown stops the server partway through a test to show that failed calls
 * raise alerts. Dispose stops the server, restores the proxy and deletes both files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace AttendanceIndicator.Tests
{
    /// <summary>
    /// The jobs that call the servers, with the stand-in server on a free loopback port as the
    /// proxy that points the app at this machine, and the shipped data pointed at that port.
    /// </summary>
    public class ServerTests : HostTest
    {
        /// <summary>
        /// Kept so Dispose can put back the process-wide default proxy. Tests run one at a time, so
        /// no other test sees the swap.
        /// </summary>
        readonly IWebProxy m_Proxy = WebRequest.DefaultWebProxy;
        readonly string m_szData = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        readonly WebApplication m_Server;

        /// <summary>
        /// Steps to reach the settings page, joined by '|' so tests can append further steps and
        /// split them into separate commands.
        /// </summary>
        const string Settings = "tab About|tap Settings|type tbPIN 0000|tap OK";

        public ServerTests()
        {
            // Binding to port 0 lets the system choose a free loopback port. The listener is
            // stopped at once so the server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int nPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            File.WriteAllText(m_szData, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.txt"))
                .Replace("127.0.0.1:5080", "127.0.0.1:" + nPort));
            m_Server = Server.Program.Create(nPort, m_szData);
            m_Server.Start();
            // Requests that use the default proxy now go to this server, whatever host they name.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + nPort);
        }

        void ServerDown()
        {
            // Waits until the server has stopped. Tests call it to cut the service, and Dispose
            // calls it again.
            m_Server.StopAsync().Wait();
        }

        public override void Dispose()
        {
            // The server stops before the proxy is restored and its data file is deleted.
            ServerDown();
            WebRequest.DefaultWebProxy = m_Proxy;
            File.Delete(m_szData);
            base.Dispose();
        }

        /// <summary>
        /// Imports a customer through the About tab and returns all the output. The imported
        /// settings stay in the Properties file for later runs.
        /// </summary>
        string Import(string szCustomer)
        {
            return Run("tab About", "tap Import Settings", "type tbID " + szCustomer, "tap Save");
        }

        [Fact]
        public void ImportBrandsTheAppAndClearsSelections()
        {
            // Seeds an area and a work group so the test can check that importing clears them.
            File.WriteAllText(m_szProperties, "{\"Areas\":\"Lobby;;;\",\"WorkGroups\":\"Early;;;\"}");
            string szOutput = Run("type tbID 1001", "tap Save");
            Assert.Contains("ALERT Customer ID: Customer settings imported successfully\n"
                + "==== tabs (#FF336699): *Home* | About\npage home\nlabel: PRINELIN\n", szOutput);
            string szSaved = File.ReadAllText(m_szProperties);
            Assert.Contains("\"Project\":\"7\",\"TimeOut\":\"300\",\"Method\":\"2\",\"Name\":\"PRINELIN\",\"Colour\":\"#336699\"", szSaved);
            Assert.Contains("\"Areas\":\"\",\"WorkGroups\":\"\"", szSaved);
            Assert.Contains("image: logo of 72 bytes\nlabel: Attendance Indicator 1.10\n"
                + "label: App for checking staff at a location PRINELIN.\n", Run("tab About"));

            // Pressing enter in tbID imports just as tapping Save does.
            szOutput = Run("tab About", "tap Import Settings", "type tbID 2002", "enter tbID");
            Assert.Contains("==== tabs (#FF993333): Home | *About*\npage AboutPage\nimage: SytaVan_transp160x80.png\n", Last(szOutput));
            // The later import replaces the method that the settings picker shows.
            Assert.Contains("picker cbMethod: Geolocation / *QR Code* / Both\n", Last(Run(Settings.Split('|'))));
        }

        [Fact]
        public void ImportAlertsUnknownCustomersAndMissingService()
        {
            Assert.Contains("ALERT Customer ID: This customer ID is not recognised\n==== tabs (#FFCCCCCC): *Home* | About\npage home\n",
                Run("type tbID 4444", "tap Save"));
            Assert.Contains("page home\n", Last(Run("tap Cancel")));
            // With the server stopped, an ID that imported before now raises a communications
            // alert, and the app stays on the import page.
            ServerDown();
            Assert.Contains("ALERT Communications Problem: Customer server not found\n==== tabs (#FFCCCCCC): *Home* | About\npage import\n",
                Run("type tbID 1001", "tap Save"));
        }

        [Fact]
        public void AreasAreListedAndTheirSelectionSaved()
        {
            Import("1001");
            // Toggling row 2 switches it on in the list before anything is saved.
            string szOutput = Run((Settings + "|tap Areas|toggle 2").Split('|'));
            Assert.Contains("list cbAreas:\n  row 1: label: Reception | switch: off\n  row 2: label: Warehouse | switch: on\n[Save]\n", Last(szOutput));
            // A saved area stays selected when the list shows it, and switching it off clears it.
            szOutput = Run((Settings + "|tap Areas|tap Save|tap Areas").Split('|'));
            Assert.Contains("page areas\n", Last(szOutput));
            Assert.Contains("  row 2: label: Warehouse | switch: on\n", Last(szOutput));
            Assert.Contains("\"Areas\":\"Warehouse;;;\"", File.ReadAllText(m_szProperties));
            // Switching the saved row off and saving returns to settings and empties Areas in the
            // file.
            Assert.Contains("page settings\n", Last(Run((Settings + "|tap Areas|toggle 2|tap Save").Split('|'))));
            Assert.Contains("\"Areas\":\"\"", File.ReadAllText(m_szProperties));
        }

        [Fact]
        public void WorkGroupsAreListedAndTheirSelectionSaved()
        {
            Import("2002");
            // swWG is toggled before the Work Groups list is opened and row 2 is selected.
            Run((Settings + "|toggle swWG|tap Work Groups|toggle 2|tap Save").Split('|'));
            Assert.Contains("list cbWorkGroups:\n  row 1: label: Early | switch: off\n  row 2: label: Late | switch: on\n[Save]\n",
                Last(Run((Settings + "|tap Work Groups").Split('|'))));
            Assert.Contains("\"WorkGroups\":\"Late;;;\"", File.ReadAllText(m_szProperties));
        }

        [Fact]
        public void RefreshListsWhoIsPresentAndConfirmOutClocksThemOut()
        {
            Import("1001");
            // With no area or work group chosen, Refresh lists every person the server returns.
            Assert.Contains("list cbPresent:\n  row 1: label: Jane Smith | label: Logistics | label: Fire warden | [Confirm Out]\n"
                + "  row 2: label: Tom Brown | label: Logistics | label: Forklift | [Confirm Out]\n"
                + "  row 3: label: Ann Lee | label: Office | label: First aider | [Confirm Out]\n", Run("tap Refresh"));
            Run((Settings + "|tap Areas|toggle 1|tap Save|tap OK").Split('|'));
            // The list is redrawn after the first row is confirmed out, so only the remaining rows
            // are shown.
            Assert.EndsWith("list cbPresent:\n  row 1: label: Ann Lee | label: Office | label: First aider | [Confirm Out]\n",
                Run("tap Refresh", "tap 1 Confirm Out"));
            Run((Settings + "|toggle swWG|tap Work Groups|toggle 2|tap Save").Split('|'));
            Assert.EndsWith("list cbPresent:\n  row 1: label: Tom Brown | label: Logistics | label: Forklift | [Confirm Out]\n"
                + "  row 2: label: Ann Lee | label: Office | label: First aider | [Confirm Out]\n", Run("tap Refresh"));

            // Two people with the same name: only the one tapped is confirmed out.
            Import("2002");
            Assert.EndsWith("list cbPresent:\n  row 1: label: Eve Hart | label: Agency | [Confirm Out]\n"
                + "  row 2: label: Bob Stone | label: Relief | [Confirm Out]\n", Run("tap Refresh", "tap 1 Confirm Out"));
        }

        [Fact]
        public void ServerDownAlertsAndTheAppGoesOn()
        {
            Import("1001");
            ServerDown();
            // Saving areas and refreshing Home each make a server call while the server is down.
            string szOutput = Run((Settings + "|tap Areas|tap Save|tab Home|tap Refresh").Split('|'));
            // The alert follows the Cancel button, and the areas page is shown again afterwards.
            Assert.Matches("\\[Cancel\\]\nALERT Communications Problem: [^\n]*\n==== [^\n]*\npage areas\n", szOutput);
            Assert.Matches("\\[Refresh\\]\nlist cbPresent:\nALERT Communications Problem: [^\n]*\n==== [^\n]*\npage home\n", szOutput);
        }

        [Fact]
        public void SavedCallsAreResentAndRemovedOnceAnswered()
        {
            Import("1001");
            // Host.Program is used directly rather than Run, so App state can be reached between
            // starting and quitting.
            StringWriter output = new StringWriter();
            Host.Program.Start(m_szProperties, output);
            foreach (string szID in new[] { "101", "103" })
            {
                // Queues two failed AttendanceInformation calls, each parameter encrypted as the
                // app would send it.
                App.fds.Add(new FailData { function = "AttendanceInformation?ID=" + App.Encrypt(szID) + "&fullName=" + App.Encrypt("")
                    + "&mode=" + App.Encrypt("0") + "&criteria=" + App.Encrypt("") });
            }
            // The queue is written to the Properties file, and quitting ends the run, so the next
            // start must read it back from disk.
            App.mp.SaveFailData();
            Host.Program.Quit();

            Host.Program.Start(m_szProperties, output);
            App.mp.LoadFailData();
            Assert.Equal(2, App.fds.Count);
            // Resends the queued calls and drops each one that is answered, leaving FailData empty
            // in the saved file.
            App.mp.SendFailData();
            Host.Program.Command("show");
            Host.Program.Command("tap Refresh");
            Host.Program.Quit();
            Assert.Empty(App.fds);
            Assert.Contains("\"FailData\":\"\"", File.ReadAllText(m_szProperties));
            // The refresh after the resend shows the list the server returns once the resent calls
            // are answered.
            Assert.EndsWith("list cbPresent:\n  row 1: label: Tom Brown | label: Logistics | label: Forklift | [Confirm Out]\n", output.ToString());
        }
    }
}

/*
 * Checks start-up, the About page and the settings page by feeding typed commands to the console
 * host and matching the text screens it prints. Tests that need stored settings first write Saved
 * into m_szProperties, the file the host keeps Application.Properties in (see the Start call
 * below). The assertions match exact fragments, so element order, hex colours and newlines all
 * matter.
 */
using System.IO;
using AttendanceIndicator.Views;
using Xunit;

namespace AttendanceIndicator.Tests
{
    public class AppTests : HostTest
    {
        /// <summary>
        /// A JSON map of strings, as the host's properties file holds it; the About test expects
        /// its Image to show as a logo of 8 bytes.
        /// </summary>
        const string Saved = "{\"IPAddress\":\"127.0.0.1:9\",\"Name\":\"Acme\",\"Colour\":\"#336699\",\"Method\":\"1\","
            + "\"PIN\":\"1234\",\"Mode\":\"True\",\"Image\":\"iVBORw0KGgo=\"}";

        [Fact]
        public void StartOpensImportWithoutSettingsAndRestoresSavedOnes()
        {
            // With no saved settings, the bar is #FFCCCCCC and Home opens on the import page.
            Assert.StartsWith("==== tabs (#FFCCCCCC): *Home* | About\npage import\n", Run());

            File.WriteAllText(m_szProperties, Saved);
            // With Saved present, its PIN 1234 opens settings, and its Colour #336699 shows on the
            // bar as #FF336699.
            string szOutput = Run("tab About", "tap Settings", "type tbPIN 1234", "tap OK");
            Assert.StartsWith("==== tabs (#FF336699): *Home* | About\npage home\nlabel: Acme\n", szOutput);
            Assert.Contains("entry tbIP: 127.0.0.1:9\n", Last(szOutput));
            Assert.Contains("picker cbMethod: Geolocation / *QR Code* / Both\n", Last(szOutput));
            Assert.Contains("switch swWG: on\n[Areas] (disabled)\n[Work Groups]\n", Last(szOutput));
        }

        [Fact]
        public void AboutShowsVersionCompanyLogoAndLinks()
        {
            string szOutput = Run("tab About", "tap Web Site", "tap Terms and Conditions");
            Assert.Contains("page AboutPage\nimage: SytaVan_transp160x80.png\nlabel: Attendance Indicator 1.10\n"
                + "label: App for checking staff at a location sytaVan Ltd.\n[Settings]\n[Import Settings]\n", szOutput);
            Assert.Contains("OPEN http://sytavan.example\n", szOutput);
            Assert.Contains("OPEN https://www.sytavan.example/termsandconditions.html\n", szOutput);

            File.WriteAllText(m_szProperties, Saved);
            Assert.Contains("image: logo of 8 bytes\nlabel: Attendance Indicator 1.10\n"
                + "label: App for checking staff at a location Acme.\n", Run("tab About"));
        }

        [Fact]
        public void PinOpensSettingsOnlyWhenRight()
        {
            // Here 0000 opens settings, and Back from the PIN step returns to About.
            Assert.Contains("page settings\n", Last(Run("tab About", "tap Settings", "type tbPIN 0000", "tap OK")));
            Assert.Contains("page AboutPage\n", Last(Run("tab About", "tap Settings", "tap Back")));

            string szWrong = Run("tab About", "tap Settings", "type tbPIN 1111", "tap OK");
            // A wrong PIN raises the alert and leaves the About tab showing instead of settings;
            // an empty PIN does the same.
            Assert.Contains("[Back]\nALERT PIN Authority: PIN incorrect\n==== tabs (#FFCCCCCC): Home | *About*\npage AboutPage\n", szWrong);
            Assert.Contains("ALERT PIN Authority: PIN incorrect\n", Run("tab About", "tap Settings", "tap OK"));
        }

        [Fact]
        public void SettingsOkSavesAndCancelDoesNot()
        {
            // The first run changes every field and saves them with OK, including a new PIN of
            // 4321.
            Run("tab About", "tap Settings", "type tbPIN 0000", "tap OK",
                "type tbIP 10.0.0.5:8080", "type tbProduct 7", "type tbTimeOut 60", "pick cbMethod 0", "type tbPIN 4321", "tap OK");
            // Reopening settings shows the values saved above; the new IP is typed but never
            // confirmed with OK.
            string szOutput = Run("tab About", "tap Settings", "type tbPIN 4321", "tap OK", "type tbIP 10.9.9.9", "toggle swWG");
            Assert.Contains("entry tbIP: 10.0.0.5:8080\nlabel: Product ID\nentry tbProduct: 7\nlabel: Time-out (seconds)\n"
                + "entry tbTimeOut: 60\nlabel: Clocking Method\npicker cbMethod: *Geolocation* / QR Code / Both\n"
                + "label: Supervisor PIN\nentry tbPIN: 4321\nlabel: Use Work Group\nswitch swWG: off\n[Areas]\n[Work Groups] (disabled)\n", szOutput);
            // The switch saves the fields as it enables Work Groups and not Areas.
            Assert.Contains("entry tbIP: 10.9.9.9\n", Last(szOutput));
            Assert.Contains("switch swWG: on\n[Areas] (disabled)\n[Work Groups]\n", Last(szOutput));

            szOutput = Run("tab About", "tap Settings", "type tbPIN 4321", "tap OK", "type tbIP 10.1.1.1", "tap Cancel",
                "tap Settings", "type tbPIN 4321", "tap OK");
            Assert.Contains("page AboutPage\n", szOutput);
            Assert.Contains("entry tbIP: 10.9.9.9\n", Last(szOutput));
            Assert.Contains("switch swWG: on\n", Last(szOutput));
        }

        [Fact]
        public void ForceSettingsFillsTheFieldsWithoutSaving()
        {
            StringWriter output = new StringWriter();
            Host.Program.Start(m_szProperties, output);
            Host.Program.Command("tab About");
            Host.Program.Command("tap Settings");
            Host.Program.Command("type tbPIN 0000");
            Host.Program.Command("tap OK");
            // Called straight on the open settings page between commands; "show" only reprints the
            // screen.
            settings.m_this.ForceSettings("10.2.2.2:81", "12", "90", "Geolocation");
            Host.Program.Command("show");
            Host.Program.Quit();
            Assert.Contains("entry tbIP: 10.2.2.2:81\nlabel: Product ID\nentry tbProduct: 12\nlabel: Time-out (seconds)\n"
                + "entry tbTimeOut: 90\nlabel: Clocking Method\npicker cbMethod: *Geolocation* / QR Code / Both\n", Last(output.ToString()));
            // Quit sends the app to sleep, which writes Properties to the file, so the forced
            // values were shown but never stored.
            Assert.DoesNotContain("10.2.2.2", File.ReadAllText(m_szProperties));
        }
    }
}

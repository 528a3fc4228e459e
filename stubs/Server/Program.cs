// Stand-in for the two servers the app calls, which can't be had here: the customer's attendance
// web service (/GPSService/Service1.asmx, at the address in the app's settings) and the
// registration service (/RegistrationService/Customer.asmx, at a host name fixed in the app). It
// works on the data file beside it (its format is in the README), keeps who has been clocked out
// while it runs, and speaks the app's protocol: POST form values, replies between ";;;" marks,
// attendance values and replies AES-256-ECB encrypted as App.Encrypt does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Server
{
    public static class Program
    {
        static readonly byte[] s_Key = Encoding.UTF8.GetBytes("YOUR_32_CHARACTER_AES_KEY_HERE!!");

        // Arguments: the port (default 5080) and the data file (default data.txt beside the server).
        static void Main(string[] args)
        {
            WebApplication app = Create(args.Length > 0 ? int.Parse(args[0]) : 5080,
                args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.txt"));
            app.Start();
            Console.WriteLine("Listening on " + string.Join(", ", app.Urls));
            app.WaitForShutdown();
        }

        /// <summary>
        /// Builds the server on 127.0.0.1 only. Requests come plain or in proxy form (an absolute
        /// URL in the request line), as the app sends them through http_proxy.
        /// </summary>
        public static WebApplication Create(int nPort, string szDataPath)
        {
            List<string[]> records = File.ReadAllLines(szDataPath)
                .Where(line => line.Trim() != "" && !line.StartsWith("#")).Select(line => line.Split('|')).ToList();
            HashSet<string> clockedOut = new HashSet<string>();

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, nPort));
            WebApplication app = builder.Build();

            app.MapPost("/RegistrationService/Customer.asmx/GetTabletSetupEx", async (HttpRequest request) =>
            {
                string szID = (await request.ReadFormAsync())["ID"];
                string[] customer = records.FirstOrDefault(r => r[0] == "customer" && r[1] == szID);
                return Reply(customer == null ? "" : string.Join(":::", customer.Skip(2)));
            });

            app.MapPost("/GPSService/Service1.asmx/{function}IncludeProject", async (string function, HttpRequest request) =>
            {
                IFormCollection form = await request.ReadFormAsync();
                string szProject = form["nProject"];
                IEnumerable<string[]> rows;
                switch (function)
                {
                    case "GetAreas":
                    case "GetWorkGroups":
                        string szKind = function == "GetAreas" ? "area" : "workgroup";
                        rows = records.Where(r => r[0] == szKind && r[1] == szProject).Select(r => new[] { r[2] });
                        break;
                    case "AttendanceInformation":
                    case "AttendanceInformationByDepartment":
                        string szID = Decrypt(form["ID"]);
                        if (szID != "0")
                        {
                            clockedOut.Add(szProject + "|" + szID);
                        }
                        // Criteria is a list like 'A','B' of areas (mode 0) or work groups (mode 1);
                        // empty means everyone.
                        string szCriteria = Decrypt(form["criteria"]);
                        string[] criteria = szCriteria.Split(',').Select(c => c.Trim().Trim('\'')).ToArray();
                        int nColumn = Decrypt(form["mode"]) == "1" ? 7 : 6;
                        rows = records.Where(r => r[0] == "staff" && r[1] == szProject && !clockedOut.Contains(szProject + "|" + r[2])
                                && (szCriteria == "" || criteria.Contains(r[nColumn])))
                            .Select(r => function == "AttendanceInformation" ? new[] { r[2], r[3], r[4] } : new[] { r[2], r[3], r[4], r[5] });
                        break;
                    default:
                        return Results.NotFound();
                }
                return Reply(Encrypt(string.Concat(rows.Select(r => string.Join(":::", r) + ";;;"))));
            });
            return app;
        }

        // An ASMX-style reply: the app takes the text between the first two ";;;".
        static IResult Reply(string szText)
        {
            return Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<string xmlns=\"http://tempuri.org/\">;;;"
                + szText + ";;;</string>", "text/xml");
        }

        static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.Key = s_Key;
            return aes;
        }

        // As App.Encrypt: zero-padded to a multiple of 32 bytes, upper-case hex.
        static string Encrypt(string szText)
        {
            byte[] text = Encoding.UTF8.GetBytes(szText);
            Array.Resize(ref text, text.Length / 32 * 32 + 32);
            using (Aes aes = CreateAes())
            {
                return Convert.ToHexString(aes.EncryptEcb(text, PaddingMode.None));
            }
        }

        static string Decrypt(string szHex)
        {
            using (Aes aes = CreateAes())
            {
                return Encoding.Latin1.GetString(aes.DecryptEcb(Convert.FromHexString(szHex), PaddingMode.None)).TrimEnd('\0');
            }
        }
    }
}

/*
 * Restores the app's saved settings from Application.Current.Properties, builds a tabbed main page
 * and calls a web service by HTTP POST. The constructor reads each optional key into a field, then
 * calls SetMainPage, which reads the colour through the static mp. CallServerFunctionRetry sends a
 * request, takes the payload between the first two ";;;" markers, and can hex-decode and AES-ECB
 * decrypt it before handing it to a callback. Queued calls in fds are saved as "+++"-terminated
 * text and replayed one at a time: SendFailData sends the first, and HandleClock removes it and
 * sends the next.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;

namespace AttendanceIndicator
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Home page created by SetMainPage and replaced on each call to it;
        /// CallServerFunctionRetry shows its error alerts on this page, so it must be set before a
        /// call can fail.
        /// </summary>
        public static AttendanceIndicator.Views.home ip = null;
        public static string m_szServiceVer = "";
        public static string m_szUnique = "";
        public static List<string> szAreaRows;
        /// <summary>
        /// Queue of service calls to replay, with index 0 sent next; SaveFailData and LoadFailData
        /// keep it in the "FailData" property.
        /// </summary>
        public static List<FailData> fds;

        //Login settings
        public bool m_bMode;
        public string m_szName = "sytaVan Ltd";
        public string m_szColour = "#CCCCCC";
        public string m_szImage = "";
        public string m_szServer = "";
        public string m_szLastUser = "";
        public string m_szVersion = "1.10";
        public int m_nProject = 1;
        //Clock settings
        public string m_szUnit = "";
        public int m_nMethod = 2;
        public int m_nTimeOut = 300;
        //Settings
        public string m_szPIN = "0000";
        public string szLogID = "0";
        public string m_szPanic = "False";

        /// <summary>
        /// Filled from the "Areas" property, in which each item is followed by ";;;".
        /// </summary>
        public List<string> selectedAreas = new List<string>();
        public List<string> selectedWorkGroups = new List<string>();

        /// <summary>
        /// The running instance, so static code such as SetMainPage can reach instance settings.
        /// </summary>
        public static App mp = null;

        public App()
        {
            InitializeComponent();

            // Starts empty; only LoadFailData refills it from the saved properties.
            fds = new List<FailData>();

            // Must come before SetMainPage at the end of the constructor, because SetMainPage
            // reads the bar colour through mp.
            mp = this;

            // Every key is optional; a missing key leaves the field at its initial value.
            if (Current.Properties.ContainsKey("Ver"))
            {
                m_szServiceVer = Current.Properties["Ver"] as string;
            }

            if (Current.Properties.ContainsKey("Areas"))
            {
                string szAreas = Current.Properties["Areas"] as string;
                int nPos = 0;
                int nPosNext = 0;
                // Each item must end in ";;;": empty items are skipped and text after the last
                // separator is dropped, so "A;;;;;;B;;;C" gives "A" and "B".
                while ((nPosNext = szAreas.IndexOf(";;;", nPos)) != -1)
                {
                    if (szAreas.Substring(nPos, nPosNext - nPos) != null &&
                        szAreas.Substring(nPos, nPosNext - nPos) != "")
                    {
                        selectedAreas.Add(szAreas.Substring(nPos, nPosNext - nPos));
                    }
                    // Skips past the three-character separator.
                    nPos = nPosNext + 3;
                }
            }

            if (Current.Properties.ContainsKey("WorkGroups"))
            {
                string szWorkGroups = Current.Properties["WorkGroups"] as string;
                int nPos = 0;
                int nPosNext = 0;
                // Same ";;;" parsing as for the areas list.
                while ((nPosNext = szWorkGroups.IndexOf(";;;", nPos)) != -1)
                {
                    if (szWorkGroups.Substring(nPos, nPosNext - nPos) != null &&
                        szWorkGroups.Substring(nPos, nPosNext - nPos) != "")
                    {
                        selectedWorkGroups.Add(szWorkGroups.Substring(nPos, nPosNext - nPos));
                    }
                    nPos = nPosNext + 3;
                }
            }

            if (Current.Properties.ContainsKey("IPAddress"))
            {
                m_szServer = Current.Properties["IPAddress"] as string;
            }
            if (Current.Properties.ContainsKey("User"))
            {
                m_szLastUser = Current.Properties["User"] as string;
            }
            if (Current.Properties.ContainsKey("Project"))    
            {
                // Numbers are stored as strings; Int32Parse turns unreadable text into 0.
                m_nProject = Int32Parse(Current.Properties["Project"] as string);
            }
            if (Current.Properties.ContainsKey("Unit"))
            {
                m_szUnit = Current.Properties["Unit"] as string;
            }
            if (Current.Properties.ContainsKey("TimeOut"))
            {
                m_nTimeOut = Int32Parse(Current.Properties["TimeOut"] as string);
            }
            if (Current.Properties.ContainsKey("Method"))
            {
                m_nMethod = Int32Parse(Current.Properties["Method"] as string);
            }
            if (Current.Properties.ContainsKey("PIN"))
            {
                m_szPIN = Current.Properties["PIN"] as string;
            }
            if (Current.Properties.ContainsKey("Name"))
            {
                m_szName = Current.Properties["Name"] as string;
            }
            if (Current.Properties.ContainsKey("Colour"))
            {
                m_szColour = Current.Properties["Colour"] as string;
            }
            if (Current.Properties.ContainsKey("Image"))
            {
                m_szImage = Current.Properties["Image"] as string;
            }
            if (Current.Properties.ContainsKey("Unique"))
            {
                m_szUnique = Current.Properties["Unique"] as string;
            }
            if (Current.Properties.ContainsKey("Panic"))
            {
                m_szPanic = Current.Properties["Panic"] as string;
            }
            if (Current.Properties.ContainsKey("Mode"))
            {
                // Only the exact text "False" gives false and any other stored value gives true;
                // with no key the field stays false.
                if (Current.Properties["Mode"] as string == "False")
                {
                    m_bMode = false;
                }
                else
                {
                    m_bMode = true;
                }
            }
            // Builds the UI only after every setting is loaded, so the bar colour uses the
            // restored value.
            SetMainPage();
        }

        /// <summary>
        /// Returns 0 whenever Int32.Parse throws, as it does on null, non-numeric or out-of-range
        /// text, so "abc" and "99999999999" both give 0.
        /// </summary>
        public int Int32Parse(string szIn)
        {
            try
            {
                return Int32.Parse(szIn);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Success callback for a replay: removes the entry just sent, saves the shorter queue,
        /// then sends the new head with itself as callback again. Entries therefore go out one at a
        /// time, in order. The server output in szIn is not used.
        /// </summary>
        public bool HandleClock(string szIn)
        {
            fds.RemoveAt(0);
            SaveFailData();
            if (fds.Count > 0)
            {
                FailData fd = fds[0];
                CallServerFunctionRetry(fd.function, false, HandleClock, HandleClockFail, true);
            }
            return true;
        }

        /// <summary>
        /// Leaves the queue as it is, so the failed entry stays first and the chain stops until
        /// SendFailData runs again.
        /// </summary>
        public bool HandleClockFail(FailData fd)
        {
            return true;
        }

        /// <summary>
        /// Starts replaying the queue from its first entry; HandleClock carries on with the rest
        /// after each success.
        /// </summary>
        public bool SendFailData()
        {
            if (fds.Count > 0)
            {
                FailData fd = fds[0];
                CallServerFunctionRetry(fd.function, false, HandleClock, HandleClockFail, true);
            }
            return true;
        }

        /// <summary>
        /// Writes each function followed by "+++", so entries "a" and "b" give "a+++b+++"; the
        /// error text is not saved.
        /// </summary>
        public void SaveFailData()
        {
            string szFds = "";
            foreach (FailData fd in fds)
            {
                szFds += fd.function + "+++";
            }
            Current.Properties["FailData"] = szFds;
        }

        /// <summary>
        /// Uses the local clock's tick count as the identifier and stores it under "Unique".
        /// </summary>
        public void CreateUniqueIdentifier()
        {
            m_szUnique = DateTime.Now.Ticks.ToString();
            Current.Properties["Unique"] = m_szUnique;
        }

        /// <summary>
        /// Reverses SaveFailData: "a+++b+++" gives two entries with empty error text. The queue is
        /// cleared first, text after the last "+++" is dropped, and empty segments become entries
        /// too.
        /// </summary>
        public void LoadFailData()
        {
            if (Current.Properties.ContainsKey("FailData"))
            {
                string szFds = Current.Properties["FailData"] as string;
                int nPos = 0;
                int nPosNext = 0;
                fds.Clear();
                while ((nPosNext = szFds.IndexOf("+++", nPos)) != -1)
                {
                    string szFunc = szFds.Substring(nPos, nPosNext - nPos);
                    FailData fd = new FailData();
                    fd.function = szFunc;
                    fds.Add(fd);
                    nPos = nPosNext + 3;
                }
            }
        }

        /// <summary>
        /// Wraps the home and about pages in navigation pages inside a tab bar and sets them as the
        /// app's main page. Device.OnPlatform gives an icon only on iOS.
        /// </summary>
        public static void SetMainPage()
        {
            var app = Application.Current;
            ip = new AttendanceIndicator.Views.home();
            var homePage = new NavigationPage(ip)
            {
                Title = "Home",
                Icon = Device.OnPlatform("tab_feed.png", null, null),
            };
            var aboutPage = new NavigationPage(new AttendanceIndicator.Views.AboutPage())
            {
                Title = "About",
                Icon = Device.OnPlatform("tab_about.png", null, null),
            };

            var tabs = new TabbedPage
            {
                Children = {
                    homePage,
                    aboutPage
                }
            };

            // Needs mp set and m_szColour to hold hex colour text such as "#CCCCCC".
            tabs.BarBackgroundColor = Color.FromHex(mp.m_szColour);
            app.MainPage = tabs;
        }

        /// <summary>
        /// Decrypts one buffer with the given algorithm and key; any exception is swallowed and
        /// null is returned, which Decrypt passes on as a null result.
        /// </summary>
        private static byte[] decryptDataBuffer(byte[] derivedKeyBuffer, byte[] bufferToDecrypt,
                                      PCLCrypto.SymmetricAlgorithm algorithm, int keysize, byte[] ivBuffer)
        {
            byte[] dataDecrypted = null;
            try
            {
                var bufferToBeDecrypted = PCLCrypto.WinRTCrypto.CryptographicBuffer.
                                        CreateFromByteArray(bufferToDecrypt);
                var symAlg = PCLCrypto.WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(algorithm);
                var cryptoKey = symAlg.CreateSymmetricKey(derivedKeyBuffer);
                dataDecrypted = PCLCrypto.WinRTCrypto.CryptographicEngine.Decrypt(cryptoKey, bufferToBeDecrypted);
            }
            catch (Exception)
            {
            }
            return dataDecrypted;
        }

        /// <summary>
        /// Expects upper-case hex, two characters per byte: "4A" gives 4*16+10 = 74. An odd last
        /// character is ignored because of the integer division. The bytes are decrypted with
        /// AES-ECB and read as UTF-8 text.
        /// </summary>
        public string Decrypt(string szInput)
        {
            PCLCrypto.SymmetricAlgorithm algorithm = PCLCrypto.SymmetricAlgorithm.AesEcb;
            var bufferInput = new byte[szInput.Length / 2];
            for (int j = 0; j < szInput.Length / 2; j++)
            {
                uint car1 = szInput[j * 2];
                uint car2 = szInput[j * 2 + 1];
                uint num = 0;
                if (car1 >= 'A' && car1 <= 'F')
                {
                    // High nibble from 'A' to 'F': 'B' gives (1+10)*16 = 176.
                    num = ((car1 - 'A') + 10) * 16;
                }
                else if (car1 >= '0' && car1 <= '9')
                {
                    num = (car1 - '0') * 16;
                }
                else
                {
                    // A high character that is not upper-case hex counts as zero.
                    num = 0;
                }
                if (car2 >= 'A' && car2 <= 'F')
                {
                    num += ((car2 - 'A') + 10);
                }
                else if (car2 >= '0' && car2 <= '9')
                {
                    num += (car2 - '0');
                }
                else
                {
                    num = 0;
                }
                bufferInput[j] = (byte)num;
            }
            string szKey = "YOUR_32_CHARACTER_AES_KEY_HERE!!";

            // Key bytes come from the UTF-8 form of szKey; Encrypt builds its key the same way, so
            // both must use the same text for results to round-trip.
            var sKeyBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(
                                 szKey, Encoding.UTF8);
            var sIVBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(
                                 "", Encoding.UTF8);

            // Decryption fails as a whole rather than partly: a null buffer here means any step
            // threw.
            var decryptedBuffer = decryptDataBuffer(sKeyBuffer, bufferInput, algorithm, sKeyBuffer.Length, sIVBuffer);

            if (decryptedBuffer == null)
            {
                return null;
            }

            // Zero bytes added by Encrypt's padding stay in the text as '\0' characters.
            return PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertBinaryToString(Encoding.UTF8, decryptedBuffer);
        }

        /// <summary>
        /// Encrypts one buffer with the given algorithm and key, returning null if any step throws.
        /// </summary>
        private static byte[] encryptDataBuffer(byte[] derivedKeyBuffer, byte[] bufferToEncrypt, 
                                       PCLCrypto.SymmetricAlgorithm algorithm, int keysize, byte[] ivBuffer)
        {
            byte[] dataEncrypted = null;
            try
            {
                var symAlg = PCLCrypto.WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(algorithm);
                var cryptoKey = symAlg.CreateSymmetricKey(derivedKeyBuffer);
                var encrBufferToBeEncrypted = PCLCrypto.WinRTCrypto.CryptographicBuffer.CreateFromByteArray(
                                                    bufferToEncrypt);
                var encryptedbuffer = PCLCrypto.WinRTCrypto.CryptographicEngine.Encrypt(cryptoKey, 
                                                    encrBufferToBeEncrypted);
                PCLCrypto.WinRTCrypto.CryptographicBuffer.CopyToByteArray(encryptedbuffer, out dataEncrypted);
            }
            catch (Exception)
            {
            }
            return dataEncrypted;
        }

        /// <summary>
        /// Turns text into upper-case hex ciphertext that Decrypt can read back. Each character is
        /// cast to a byte, so only its low 8 bits are kept. The result is "" when anything throws,
        /// for example on null input or when encryptDataBuffer returns null.
        /// </summary>
        public static string Encrypt(string Data)
        {
            string szReturn = "";
            try
            {
                // Rounds up to the next multiple of 32 and always adds at least one more block: 5
                // characters give 32 bytes, and 32 characters give 64.
                int nLength = Data.Length / 32 * 32 + 32;
                int j;
                var bufferOnClear = new byte[nLength];
                for (j = 0; j < Data.Length; j++)
                {
                    bufferOnClear[j] = (byte)Data[j];
                }
                // The new array is zeroed already; this loop sets the padding explicitly.
                for (j = Data.Length; j < nLength; j++)
                {
                    bufferOnClear[j] = 0;
                }

                PCLCrypto.SymmetricAlgorithm algorithm = PCLCrypto.SymmetricAlgorithm.AesEcb;
                string szKey = "YOUR_32_CHARACTER_AES_KEY_HERE!!";

                var sKeyBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(
                                     szKey, Encoding.UTF8);
                var sIVBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(
                                     "", Encoding.UTF8);

                var encryptedbuffer = encryptDataBuffer(sKeyBuffer, bufferOnClear, algorithm, sKeyBuffer.Length, sIVBuffer);

                // Each byte becomes two upper-case hex digits, the form Decrypt parses.
                foreach (int n in encryptedbuffer)
                {
                    szReturn += n.ToString("X2");
                }
            }
            catch (Exception)
            {
            }
            return szReturn;
        }

        /// <summary>
        /// One byte per character, with the same length as the input; characters above 0x7F become
        /// '?'.
        /// </summary>
        public byte[] StringToAscii(string s)
        {
            byte[] retval = new byte[s.Length];
            for (int ix = 0; ix < s.Length; ++ix)
            {
                char ch = s[ix];
                if (ch <= 0x7f) retval[ix] = (byte)ch;
                else retval[ix] = (byte)'?';
            }
            return retval;
        }

        /// <summary>
        /// Splits a reply into rows ending in ";;;" and columns split by ":::". A first pass counts
        /// rows and takes the column count from the first row's separators plus one. A second pass
        /// fills the arrays, so "a:::b;;;c:::d;;;" gives [["a","b"],["c","d"]]. Text after the last
        /// ";;;" is ignored, an empty reply gives an empty array, and short rows keep null in
        /// unfilled columns.
        /// </summary>
        public string[][] getReturnedRows(string szResponse)
        {
            int nPos = 0;
            int nPosNext = 0;
            int nRows = 0;
            int nColumns = 1;
            while ((nPosNext = szResponse.IndexOf(";;;", nPos)) != -1)
            {
                string szRow = szResponse.Substring(nPos, nPosNext - nPos);
                // Only the first row sets the column count for every row.
                if (nRows == 0)
                {
                    int nColumnPos = 0;
                    int nColumnPosNext = 0;
                    while ((nColumnPosNext = szRow.IndexOf(":::", nColumnPos)) != -1)
                    {
                        nColumnPos = nColumnPosNext + 3;
                        nColumns++;
                    }
                }
                nPos = nPosNext + 3;
                nRows++;
            }
            string[][] szRows = new string[nRows][];

            nPos = 0;
            nPosNext = 0;
            nRows = 0;
            while ((nPosNext = szResponse.IndexOf(";;;", nPos)) != -1)
            {
                string szReturnedRow = szResponse.Substring(nPos, nPosNext - nPos);
                int nArrayPos = 0;
                int nArrayPosNext = 0;
                int nColumn = 0;
                string[] szRow = new string[nColumns];
                while ((nArrayPosNext = szReturnedRow.IndexOf(":::", nArrayPos)) != -1)
                {
                    string szColumn = szReturnedRow.Substring(nArrayPos, nArrayPosNext - nArrayPos);
                    szRow[nColumn] = szColumn;
                    nArrayPos = nArrayPosNext + 3;
                    nColumn++;
                }
                // The text after a row's last ":::" is its final column.
                string szFinalColumn = szReturnedRow.Substring(nArrayPos,
                    szReturnedRow.Length - nArrayPos);
                // Keeps the final column only when a slot is left for it.
                if (nColumn < szRow.Length)
                {
                    szRow[nColumn] = szFinalColumn;
                }
                if (nRows < szRows.Length)
                {
                    szRows[nRows] = szRow;
                }
                nPos = nPosNext + 3;
                nRows++;
            }

            return szRows;
        }

        /// <summary>
        /// Posts a call to the service at m_szServer and reports only through the callbacks.
        /// HandleOutput gets the payload, and HandleFail gets a FailData on write errors, a missing
        /// payload or any other exception. Because it is async void, callers cannot await it, and
        /// their code runs on before the reply.
        /// </summary>
        public async void CallServerFunctionRetry(string szFunction, bool bSend,
                Func<string, bool> HandleOutput, Func<FailData, bool> HandleFail, bool bDecrypt)
        {
            WebResponse response = null;
            Stream dataStream = null;
            StreamReader reader = null;
            try
            {
                string szFunctionCall = "http://" + m_szServer + "/GPSService/Service1.asmx/" + szFunction;

                // A query after '?' moves into the POST body and "IncludeProject" is added to the
                // method name: "GetX?a=1" posts "a=1&nProject=1" to ".../GetXIncludeProject" when
                // m_nProject is 1.
                int nQuestionMark = szFunctionCall.IndexOf('?');
                string szStart = szFunctionCall;
                string szPost = "";
                if (nQuestionMark != -1)
                {
                    szStart = szFunctionCall.Substring(0, nQuestionMark) + "IncludeProject";
                    szPost = szFunctionCall.Substring(nQuestionMark + 1,
                        szFunctionCall.Length - (nQuestionMark + 1)) + "&nProject=" + m_nProject.ToString();
                }
                else
                {
                    szStart = szFunctionCall + "IncludeProject";
                    szPost = "nProject=" + m_nProject.ToString();
                }

                WebRequest request = WebRequest.Create(szStart);
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";

                // The body is sent as ASCII, so any non-ASCII character goes out as '?'.
                byte[] bytes = StringToAscii(szPost);
                Stream os = null;
                try
                {
                    os = await request.GetRequestStreamAsync();
                    if (bytes.Length != 0)
                    {
                        os.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (WebException ex)
                {
                    FailData fd = new FailData();
                    fd.function = szFunction;
                    fd.error = ex.Message;
                    HandleFail(fd);
                    return;
                }
                finally
                {
                    // The finally closes the request stream on both success and WebException.
                    if (os != null)
                    {
                        os.Dispose();
                    }
                }

                response = await request.GetResponseAsync();
                dataStream = response.GetResponseStream();
                reader = new StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();

                string szExtracted = "";
                // The payload is the text between the first two ";;;" markers: "<s>;;;ABC;;;</s>"
                // gives "ABC".
                int nPosStart = responseFromServer.IndexOf(";;;");
                if (nPosStart != -1)
                {
                    int nPosEnd = responseFromServer.IndexOf(";;;", nPosStart + 3);
                    if (nPosEnd != -1)
                    {
                        szExtracted = responseFromServer.Substring(nPosStart + 3, nPosEnd - nPosStart - 3);
                    }
                    else
                    {
                        if (dataStream != null)
                        {
                            dataStream.Dispose();
                        }
                        if (reader != null)
                        {
                            reader.Dispose();
                        }
                        if (response != null)
                        {
                            response.Dispose();
                        }
                        // Only one marker was found, so the reply is treated as having no data.
                        FailData fd = new FailData();
                        fd.function = szFunction;
                        fd.error = "No return data";
                        HandleFail(fd);
                        return;
                    }
                }
                else
                {
                    if (dataStream != null)
                    {
                        dataStream.Dispose();
                    }
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                    if (response != null)
                    {
                        response.Dispose();
                    }
                    // No marker was found at all; this is reported the same way as a single
                    // marker.
                    FailData fd = new FailData();
                    fd.function = szFunction;
                    fd.error = "No return data";
                    HandleFail(fd);
                    return;
                }

                string szReturned = szExtracted;
                if (bDecrypt)
                {
                    // The extracted text must be hex ciphertext; if decryption fails, HandleOutput
                    // receives null.
                    szReturned = Decrypt(szExtracted);
                }
                // Runs before the streams are disposed; if it throws, the catch below shows an
                // alert and then also calls HandleFail.
                HandleOutput(szReturned);

                // Clean up the streams.
                if (dataStream != null)
                {
                    dataStream.Dispose();
                }
                if (reader != null)
                {
                    reader.Dispose();
                }
                if (response != null)
                {
                    response.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any other error, such as a failed response, shows an alert on the home page
                // before the failure is reported.
                await ip.DisplayAlert("Communications Problem", ex.Message, "Close");
                if (dataStream != null)
                {
                    dataStream.Dispose();
                }
                if (reader != null)
                {
                    reader.Dispose();
                }
                if (response != null)
                {
                    response.Dispose();
                }
                FailData fd = new FailData();
                fd.function = szFunction;
                fd.error = ex.Message;
                HandleFail(fd);
            }
        }
    }
}

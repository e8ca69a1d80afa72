/*
 * Reads settings and checks that the report file exists beside the executable and that the
 * endpoint is an absolute http or https URI. It then builds one HttpClient for every request. With
 * no arguments it adds a header whose name and value come from Key Vault, posts the file text as
 * JSON and exits with the HTTP status code. The argument "server" switches to a second endpoint,
 * and "test" checks internet access and the endpoint instead of posting. Each failure ends through
 * HandleError with its own exit code.
 */
using GARMEREL.CC.Reporter.Properties;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace GARMEREL.CC.Reporter
{
    internal class Program
    {

        static void Main(string[] args)
        {
            Utilities Utilities = new Utilities();
            // Construction already writes one empty entry to the log.
            LogWriter LogWriter = new LogWriter("");
            // This is read before the try block, so a missing pingTest setting throws outside the
            // handler below.
            string sPingTest = Settings.Default["pingTest"].ToString();

            try
            {
                LogWriter.LogWrite("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
                LogWriter.LogWrite("Getting report path");
                // The report is found relative to the assembly's folder, not the working
                // directory.
                string sBasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string sReportPath = Path.Combine(sBasePath, Settings.Default["jsonfilename"].ToString() );
                LogWriter.LogWrite("Report path: " + sReportPath);

                // If no report file, bug out on failure.
                if (!File.Exists(sReportPath))
                {
                    // Exits with code 101; the pause setting has not been read yet, so this
                    // failure never waits for a key.
                    Utilities.HandleError("Could not find expected file at: " + sReportPath, 101);
                }

                // Pause on Error
                Boolean bPauseOnError = false;
                // The comparison ignores case, so "True" or "TRUE" enable the pause and any other
                // text leaves it off.
                if ( Settings.Default["PauseOnError"].ToString().ToLower()== "true") bPauseOnError = true;

                LogWriter.LogWrite("Getting connectionURI");
                string sConnectionURI = Settings.Default["ConnectionURI"].ToString();
                if (sConnectionURI == null) Utilities.HandleError("ConnectionURI is null or empty", 104, true, bPauseOnError);
                if (!Utilities.IsValidURI(sConnectionURI)) Utilities.HandleError("Invalid URI specified: " + sConnectionURI, 103, true, bPauseOnError);

                LogWriter.LogWrite("Building httpclient");
                HttpClient httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri(sConnectionURI);

                // Check Args
                LogWriter.LogWrite("Checking args to see if we're running in connectivity test mode");
                // When arguments are given the report is never posted; arguments are checked in
                // order, so "server test" switches the endpoint before the test uses it.
                if (args.Length != 0)
                {
                    foreach (string str in args)
                    {
                        if (str.ToLower() == "server")
                        {
                            LogWriter.LogWrite("Posting Server Reprot");
                            // BaseAddress keeps the first endpoint, but PostAsync below is passed
                            // this absolute URI, which takes precedence over it.
                            sConnectionURI = Settings.Default["serverConnectionURI"].ToString();
                            if (sConnectionURI == null) Utilities.HandleError("serverConnectionURI is null or empty", 104, true, bPauseOnError);
                            if (!Utilities.IsValidURI(sConnectionURI)) Utilities.HandleError("Invalid Server Connection URI specified: " + sConnectionURI, 103, true, bPauseOnError);
                        }

                        if (str.ToLower() == "test")
                        {
                            LogWriter.LogWrite("> Running in test mode.");

                            // Can we contact the target website?
                            LogWriter.LogWrite("> Can we connect to " + sPingTest);
                            string sysProxy = Utilities.GetSystemProxy();
                            string ieProxy = Utilities.GetIEProxy();
                            LogWriter.LogWrite("> System Proxy: " + sysProxy);
                            LogWriter.LogWrite("> IE Proxy: " + ieProxy);
                            if (Utilities.CheckForInternetConnection())
                                LogWriter.LogWrite("> Connected to " + sPingTest);
                            else
                            {
                                // Fatal defaults to true here, so the process exits with code 3.
                                Utilities.HandleError("Failed to connect to " + sPingTest + ", cannot proceed", 3, true);
                                LogWriter.LogWrite("Failed to connect. Going to proceed with remaining tasks, but these might also fail...");
                            }

                            LogWriter.LogWrite("Contact vault for details");
                            // Any Key Vault or credential error throws and ends in the catch below
                            // with exit code 99.
                            Header hAkv = Utilities.GetAKVSecret();
                            httpClient.DefaultRequestHeaders.Add(hAkv.Name, hAkv.Value);


                            // Can we speak to the server?
                            LogWriter.LogWrite("> Sending dummy packet to check connectivity");
                            HttpContent contentDummy = new StringContent("dummy", Encoding.UTF8, "application/json");
                            // The setting must hold a boxed int; e.g. 10 seconds gives 10000 ms.
                            // The timeout has to be set before the client sends its first request.
                            int iTimeOut = (int)Settings.Default["pingTimeoutInSeconds"] * 1000;
                            httpClient.Timeout = TimeSpan.FromMilliseconds(iTimeOut);
                            // .Result blocks until the reply arrives; a timeout surfaces as an
                            // exception and exits with 99.
                            HttpResponseMessage result = httpClient.PostAsync(sConnectionURI, contentDummy).Result;
                            // Only a 400 Bad Request, the reply to the non-report body "dummy",
                            // counts as a pass; any other status, including 200, exits with code
                            // 1.
                            if (result.StatusCode != HttpStatusCode.BadRequest)
                            {
                                Utilities.HandleError("Failed to connect. Response: " + result.StatusCode.ToString(), 1);
                            }
                            else
                            {
                                LogWriter.LogWrite("> Connectivity test ok");
                                Environment.Exit(0);
                            }
                        }
                    }
                }
                else
                {
                    LogWriter.LogWrite("Contact vault for details");
                    Header hAkv = Utilities.GetAKVSecret();
                    httpClient.DefaultRequestHeaders.Add(hAkv.Name, hAkv.Value);

                    // Create a new report object
                    LogWriter.LogWrite("Creating new report object");
                    c_Report cReport = new c_Report();

                    LogWriter.LogWrite("Reading content from: " + sReportPath);
                    // The file text is sent unchanged; it is not parsed or checked as JSON here.
                    string sContent = File.ReadAllText(sReportPath);
                    if (sContent == null) Utilities.HandleError("ccreport.json is empty or null", 102, true, bPauseOnError);
                    LogWriter.LogWrite("Formatting report content");
                    HttpContent content = new StringContent(sContent, Encoding.UTF8, "application/json");

                    LogWriter.LogWrite("Posting report");
                    HttpResponseMessage result = httpClient.PostAsync(sConnectionURI, content).Result;

                    if (result.IsSuccessStatusCode)
                    {
                        LogWriter.LogWrite("Received success code to post");
                        // The response body is logged as the report's id without being parsed.
                        string sId = result.Content.ReadAsStringAsync().Result;
                        LogWriter.LogWrite("ID: " + sId);
                    }
                    else
                    {
                        // The HTTP status becomes the exit code, e.g. a 404 reply exits with 404;
                        // Fatal is true, so the exit below is reached only on success.
                        Utilities.HandleError("Error: Failed to receive success code from post. Response: \r\n" + result.StatusCode.ToString() + "\r\n" + result.ReasonPhrase, (int)result.StatusCode, true, bPauseOnError);
                    }

                    // On success the exit code is the success status itself, e.g. 200 or 201, not
                    // 0.
                    Environment.Exit((int)result.StatusCode);
                }

                // Reached only when arguments were given and no test ran, e.g. a lone "server"
                // argument, and then exits with 0.
                LogWriter.LogWrite("Y Diwedd");
                Environment.Exit(0);
            }
            catch( Exception ex)
            {
                // Catches exceptions from file reads, HTTP calls, Key Vault and settings lookups,
                // logs the message and exits with 99.
                Utilities.HandleError("Error: An unexpected error occured. Error message: \r\n" + ex.Message, 99);
            }

            

        }


        private class PostResponse
        {
            public int Id { get; set; }
        }
    }
}

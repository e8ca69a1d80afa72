/*
 * Helpers used by Program: error reporting that logs and exits, URI validation, fetching a header
 * name and value from Azure Key Vault, and checks of internet access and proxy settings. Settings
 * are read on each call, not cached. The diagnostic methods catch their own exceptions, log them
 * and return false or an empty string, while GetAKVSecret lets exceptions reach its caller.
 */
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Microsoft.Win32;
using GARMEREL.CC.Reporter.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;

namespace GARMEREL.CC.Reporter
{
    internal class Utilities
    {
        /// <summary>
        /// Logs the message and, if asked, waits for a key so a console window stays open. It then
        /// ends the process with ExitCode unless Fatal is false, so when it exits the caller's
        /// following lines never run.
        /// </summary>
        public void HandleError(string Message, int ExitCode, bool Fatal = true, bool PauseOnError = false)
        {

            // Pause Handling
            LogWriter LogWriter = new LogWriter("");
            Console.WriteLine(Message);
            LogWriter.LogWrite(Message);
            if (PauseOnError)
            {
                Console.WriteLine("Press any key to close");
                Console.ReadKey();
            }

            // Bug out if needed
            if (Fatal) Environment.Exit(ExitCode);
        }

        public bool IsValidURI(string uri)
        {
            // Both checks must pass: IsWellFormedUriString rejects relative or badly escaped
            // strings, and TryCreate gives the parsed Uri whose scheme must be http or https.
            return Uri.IsWellFormedUriString(uri, UriKind.Absolute)
                &&
                Uri.TryCreate(uri, UriKind.Absolute, out Uri ValidatedUri)
                &&
                (ValidatedUri.Scheme == Uri.UriSchemeHttp || ValidatedUri.Scheme == Uri.UriSchemeHttps);

        }

        /// <summary>
        /// Reads the whole file and deserializes it with default System.Text.Json options, so
        /// property names must match exactly, including case.
        /// </summary>
        public static T Read<T>(string filePath)
        {
            string text = System.IO.File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<T>(text);
        }

        public Header GetAKVSecret()
        {
            Header hRet = new Header();

            // The vault and its credentials come from the settings; the secret names are hard-coded
            string tenantid = Settings.Default["tenantid"].ToString();
            string clientsecret = Settings.Default["clientsecret"].ToString();
            string endpoint = Settings.Default["endpoint"].ToString();
            string clientid = Settings.Default["clientid"].ToString();
            // These two strings are the names of the vault secrets; the header's name and value
            // are the contents of those secrets.
            string headername = "headername";
            string headervalue = "headervalue";


            // Get The Credentials for th app running this code
            ClientSecretCredential credentials = new ClientSecretCredential(tenantid, clientid, clientsecret);

            // Get the KeyVault URI location
            SecretClient akvClient = new SecretClient(new Uri(endpoint), credentials);

            // Get the Name and Vault KeyVault Secrets
            Azure.Response<KeyVaultSecret> name = akvClient.GetSecret(headername);
            // Each call is a separate synchronous vault request, and either one failing throws to
            // the caller.
            Azure.Response<KeyVaultSecret> value = akvClient.GetSecret(headervalue);

            // Create the Header
            hRet.Name = name.Value.Value;
            hRet.Value = value.Value.Value;

            return hRet;
        }

        public bool CheckForInternetConnection()
        {
            try
            {
                string sPingTest = Settings.Default["pingTest"].ToString();
                if (!sPingTest.ToLower().StartsWith("http://") && !sPingTest.ToLower().StartsWith("https://")) sPingTest = "https://" + sPingTest;
                using (var client = new WebClient())
                using (var stream = client.OpenRead(sPingTest))
                {
                    // Opening the response stream is the whole test; nothing is read, and
                    // disposing the stream closes the connection.
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogWriter LogWriter = new LogWriter("");
                LogWriter.LogWrite("Exception whilst testing internet connectivity: " + ex.ToString());
                // Any failure, including DNS, TLS or an HTTP error status, is logged and reported
                // as no connection.
                return false;
            }
        }


        public string GetIEProxy()
        {
            string ProxyDtls = "";
            try
            {
                // Reads the current user's internet settings; if the key is missing, OpenSubKey
                // returns null and the resulting exception is caught below, leaving the result
                // empty.
                RegistryKey ProxySettings = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                string proxyEnable = "0";
                string proxyServer = "";
                string proxyPort = "";

                if (ProxySettings.GetValue("ProxyEnable") != null)
                    proxyEnable = ProxySettings.GetValue("ProxyEnable").ToString();

                if (ProxySettings.GetValue("ProxyServer") != null)
                    proxyServer = ProxySettings.GetValue("ProxyServer").ToString();

                if (ProxySettings.GetValue("ProxyPort") != null)
                    proxyPort = ProxySettings.GetValue("ProxyPort").ToString();

                ProxySettings.Close();

                // The result is filled only when the proxy is enabled, e.g. ProxyEnable 1 with
                // ProxyServer "proxy:8080" gives "Proxy Server: proxy:8080"; if a ProxyPort value
                // exists, ", Proxy Port: 3128" is appended.
                if (proxyEnable != "0")
                { if (proxyServer != "") ProxyDtls = "Proxy Server: " + proxyServer; if (proxyPort != "")ProxyDtls = ProxyDtls + ", Proxy Port: " + proxyPort; }
            }
            catch (Exception ex)
            {
                LogWriter LogWriter = new LogWriter("");
                LogWriter.LogWrite("Exception whilst reading IE Proxy details from registry. Exception : " + ex.Message);
            }
            return ProxyDtls;
        }


        public string GetSystemProxy()
        {
            string ProxyDtls = "";

            try
            {


                Process process = new Process();
                process.StartInfo.FileName = @"c:\windows\system32\netsh.exe";
                process.StartInfo.Arguments = "winhttp show proxy";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                // All output is read before WaitForExit, so the child process cannot block on a
                // full output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();

                // netsh reports "Direct access" when no WinHTTP proxy is set, and then the result
                // is empty.
                if (output.Contains("Direct access"))
                    return ProxyDtls;


                using (StringReader reader = new StringReader(output))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("Proxy Server"))
                        {
                            // Takes the second and third colon-separated parts, e.g. "Proxy
                            // Server(s) :  proxy:8080" gives "proxy:8080". A line with fewer than
                            // two colons throws, and the catch returns whatever was gathered so
                            // far. Several matching lines are joined with no separator.
                            ProxyDtls = ProxyDtls +
                                line.Split(':')[1].Trim() + ":" + line.Split(':')[2].Trim();  
                        }

                    }
                }


            }
            catch (Exception ex)
            {
                LogWriter LogWriter = new LogWriter("");
                LogWriter.LogWrite("Exception whilst reading System Proxy details from registry. Exception : " + ex.Message);
                return ProxyDtls;
            }
            return ProxyDtls;
        }
    }
}

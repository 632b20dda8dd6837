/*
 * Dispatches a parsed HTTP GET request, given as key/value pairs, by its requested file name and
 * returns the text of the response. Every request is first logged. "order_detail.to" is handed to
 * the service body; "agent_getworkingfile.to" runs psrconf.exe with values taken from the request,
 * waits for it and returns the contents of the temporary file it left in tmp, deleting that file.
 * Any other name gives an empty string, and MimeTypeOfResponse is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace PPCService
{
    /// <summary>
    /// Static functions to prevent thread crash on socket error
    /// </summary>
    public static class Worker
    {
        /// <summary>
        /// Initial 'man control' over incoming transmissions to the socket
        /// </summary>
        public static string ChewRequest
            (Dictionary<string, string> request, ref string MimeTypeOfResponse)
        {
            string log_info = "";
            
            string return_msg = "";
            foreach (string s in request.Keys) 
            {
                // Commas are removed from values so log fields stay separable; a value "1,2" for
                // key a logs "a=12,".
                log_info = log_info + s + "=" + request[s].Replace(",", "") + ",";
            }
            try
            {
                // A logging failure is swallowed so the request is still handled.
                PpcSrvNET.LogTheInput(log_info);
            }
            catch { }
            if (request.ContainsKey("httpget_requested_file") &&
                request["httpget_requested_file"] == "order_detail.to")
                return_msg = PpcSrvNET.ServiceBody.OrderDetailCame(request);

            if (request.ContainsKey("httpget_requested_file") &&
                request["httpget_requested_file"] == "agent_getworkingfile.to")
            {
                try
                {   
                    string aid;
                    string orgid;
                    aid = "";
                    orgid = "";
                    // A missing hisid or orgid becomes an empty argument.
                    if (request.ContainsKey("hisid"))
                        aid = CleanArgument(request["hisid"]);
                    if (request.ContainsKey("orgid"))
                        orgid = CleanArgument(request["orgid"]);
                    string folder = PpcSrvNET.MyLocation() + "tmp/";
                    Guid g = Guid.NewGuid();
                    // A fresh GUID without hyphens gives each request its own temp file name, so
                    // requests handled at the same time do not share a file.
                    string file_name = g.ToString().Replace("-", "");
                    Process p = new Process();
                    p.StartInfo.FileName = PpcSrvNET.MyLocation() + "psrconf.exe";
                    p.StartInfo.Arguments = " command=getfile agent=" + aid + 
                                " orgid=" + orgid + " tempfile=" + file_name + " ";
                    PpcSrvNET.LogTheEvent("Question is: \"" +
                                        p.StartInfo.FileName + "\" " + p.StartInfo.Arguments);
                    try
                    {
                        p.Start();
                    }
                    catch (Exception pex)
                    { 
                        // Rethrown with context so the outer catch logs it and returns an empty
                        // response.
                        throw new Exception("program-start-error : [" + pex.Message + "]");
                    }
                    // Blocks the calling thread until psrconf.exe exits.
                    p.WaitForExit();
                    p.Dispose();

                    // If the program left no file, the response stays empty.
                    if (File.Exists(folder + file_name))
                    {
                        return_msg = File.ReadAllText(folder + file_name);
                        File.Delete(folder + file_name);
                    }
                }
                catch (Exception ex)
                {
                    return_msg = "";
                    PpcSrvNET.LogTheEvent("ERROR (DDLL.GiveAgentAFile) : " + ex.Message);
                }
            }
            return return_msg;
        }

        /// <summary>
        /// Keeps a request value to a single command-line argument
        /// </summary>
        private static string CleanArgument(string value)
        {
            if (value == null)
                return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                // Dropping whitespace and double quotes keeps the value to one command-line
                // argument, e.g. "12 orgid=9" becomes "12orgid=9".
                if (!char.IsWhiteSpace(c) && c != '"')
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

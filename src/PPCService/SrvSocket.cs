using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace PPCService
{
    /// <summary>
    /// watches requests to a socket, and reads the returned information
    /// websocket (http)
    /// </summary>
    class SrvSocket
    {
        private Thread th;
        TcpListener MainListener;
        private int port = 1599;
        public bool DoBeep;
        private bool pMustStop;

        /// <summary>
        /// Try to start listening on a socket
        /// </summary>
        public SrvSocket()
        {
            try
            {
                try
                {
                    // port.txt must hold only a number; any read or parse failure falls back to
                    // 1599 and is logged.
                    string port_text = File.ReadAllText(PpcSrvNET.MyLocation() + "settings\\port.txt");
                    port = Convert.ToInt32(port_text.Trim());
                }
                catch 
                {
                    port = 1599;
                    PpcSrvNET.LogTheEvent("ERROR : Some error by port-reading, will be 1599");
                }
                if (File.Exists(PpcSrvNET.MyLocation() + "settings\\dobeep.txt"))
                { 
                    try
                    { 
                        string st = File.ReadAllText(PpcSrvNET.MyLocation() + "settings\\dobeep.txt");
                        // Beep is on only when dobeep.txt, trimmed, is exactly "1".
                        if (st.Trim() == "1")
                            DoBeep = true;
                    }
                    catch { }
                }
                MainListener = new TcpListener(port);
                MainListener.Start();
                th = new Thread(StartListen);
                th.Start();
            }
            catch (Exception e)
            {
                // Failures are logged, not thrown; th may then stay null, which DoStop checks.
                PpcSrvNET.LogTheEvent("ERROR.cnstr : " + e.Message);
            }
        }

        /// <summary>
        /// Stops the listener thread without killing the main thread
        /// </summary>
        public void DoStop() 
        {
            // StartListen checks this flag only before each AcceptSocket, so a thread blocked
            // there is ended by Abort and the listener Stop, not by the flag alone.
            pMustStop = true;
            try
            {
                if (th != null)
                    th.Abort();
                if (MainListener != null)
                    MainListener.Stop();
            }
            catch (Exception er)
            {
                PpcSrvNET.LogTheEvent("ERROR.Stop : " + er.Message);
            }
            pMustStop = true;
        }



        /// <summary>
        /// Build and send a successful return-value on a request passed in through a socket
        /// REF http://www.w3schools.com/tags/ref_httpmessages.asp
        /// </summary>
        /// <param name="sHttpVersion">The http version that works</param>
        /// <param name="sMIMEHeader">So that the recipient may "see" the file type without reading it</param>
        /// <param name="iTotBytes">Content length, needed before content</param>
        /// <param name="sStatusCode">The status line text, like ' 200 OK' or ' 404 Not Found'</param>
        /// <param name="mySocket">...how the send happens</param>
        public void SendHeader(string sHttpVersion, string sMIMEHeader,
            int iTotBytes, String sStatusCode, ref Socket mySocket)
        {

            String sBuffer = "";

            if (sMIMEHeader.Length == 0)
            {
                sMIMEHeader = "text/html";  // Default Mime Type is text/html
            }

            // sStatusCode carries its leading space: "HTTP/1.1" plus " 200 OK".
            sBuffer = sBuffer + sHttpVersion + sStatusCode + "\r\n";
            sBuffer = sBuffer + "Server: cx1193719-b\r\n";

            sBuffer = sBuffer + "Content-Type: " + sMIMEHeader + "\r\n";
            sBuffer = sBuffer + "Accept-Ranges: bytes\r\n";

            // The blank line ends the headers; iTotBytes must be the body length in bytes, not
            // characters.
            sBuffer = sBuffer + "Content-Length: " + iTotBytes + "\r\n\r\n";

            byte[] bSendData = System.Text.Encoding.ASCII.GetBytes(sBuffer);

            SendToBrowser(bSendData, ref mySocket);
        }

        /// <summary>
        /// Send literal string to a browser socket
        /// </summary>
        public void SendToBrowser(String sData, ref Socket mySocket)
        {
            SendToBrowser(System.Text.Encoding.ASCII.GetBytes(sData), ref mySocket);
        }

        /// <summary>
        /// Send a byte-array to a browser socket
        /// </summary>
        public void SendToBrowser(Byte[] bSendData, ref Socket mySocket)
        {
            try
            {

                // Nothing is sent on a closed socket; send errors are logged, not rethrown.
                if (mySocket.Connected)
                    mySocket.Send(bSendData, bSendData.Length, 0);
                    
            }
            catch (Exception er)
            {
                PpcSrvNET.LogTheEvent("ERROR.Stbrw : " + er.Message);
            }
        }

        /// <summary>
        /// Thread for listening for incoming messages through the port
        /// The thread that generates this is high-priority, but the extra 
        /// sub-threads are lower priority
        /// </summary>
        public void StartListen()
        {
            while (true)
            {
                if (pMustStop) { return; }

                // this method sends its own responses, so it is not a public function
                Socket mySocket = MainListener.AcceptSocket();

                // Each connection gets its own BelowNormal thread, so the loop goes straight back
                // to AcceptSocket.
                ParameterizedThreadStart p = new ParameterizedThreadStart(ChewSocket);
                Thread subThread = new Thread(p);
                subThread.Priority = ThreadPriority.BelowNormal;
                subThread.Start(mySocket);

            }
        }

        /// <summary>
        /// Let me direct a page here, using a fancy name....</summary>
        private void ChewSocket(Object oSocket)
        {
            Socket mySocket = (Socket)oSocket;
            try
            {
                if (mySocket.Connected)
                {
                    Dictionary<string, string> request_dict;
                    request_dict = new Dictionary<string, string>();
                    request_dict.Clear();
                    Int32 iStartPos = 0;
                    string full_request_header = "";
                    string sBuffer = "";
                    string sHttpVersion = "";

                    request_dict.Add("tcp_remote_end_point", mySocket.RemoteEndPoint.ToString());
                    request_dict.Add("tcp_the_protocoltype", mySocket.ProtocolType.ToString());
                    request_dict.Add("tcp_the_sockettype", mySocket.SocketType.ToString());

                    Byte[] bReceive = new Byte[1024];
                    // A single Receive of at most 1024 bytes, so the request line must arrive in
                    // that first chunk.
                    mySocket.Receive(bReceive, bReceive.Length, 0);

                    // The whole buffer is converted, so unused bytes become '\0' characters; only
                    // the text before "HTTP" is used.
                    string sBuffer_begin = System.Text.Encoding.ASCII.GetString(bReceive);
                    if (sBuffer_begin.Substring(0, 3) != "GET")
                    {
                       
                        // Any method other than GET is closed with no response.
                        mySocket.Close();
                        return;
                    }

                    // Any failure from here, such as no "HTTP" found (IndexOf gives -1), lands in
                    // the catch: logged, socket closed, nothing sent.
                    iStartPos = sBuffer_begin.IndexOf("HTTP", 1);

                    //extract and store the HTTP version
                    sHttpVersion = sBuffer_begin.Substring(iStartPos, 8);
                    // Drops the space before "HTTP": "GET /a/order_detail.to?x=1 HTTP/1.1" gives
                    // "GET /a/order_detail.to?x=1".
                    string full_request = sBuffer_begin.Substring(0, iStartPos - 1);
                    full_request = full_request.Replace("\\", "/");
                    // Without a dot a "/" is appended, so the file name comes out empty and gets a
                    // 404: "GET /status" gives "".
                    if (full_request.IndexOf(".") < 1 &&
                        !full_request.EndsWith("/"))
                        full_request = full_request + "/";

                    //extract the requested file name
                    iStartPos = full_request.LastIndexOf("/") + 1;
                    // Only the text after the last "/" is kept, query included:
                    // "order_detail.to?x=1".
                    string sRequestedFile = full_request.Substring(iStartPos);
                    string sLocalDir = PpcSrvNET.MyLocation();
                   
                    if (sRequestedFile == "")
                    {
                        sBuffer = "error";
                        SendHeader(sHttpVersion, "", sBuffer.Length,
                            " 404 Not Found", ref mySocket);
                        SendToBrowser(sBuffer, ref mySocket);
                        mySocket.Close();
                        return;
                    }

                    string question;

                    //connect the dictionaries
                    if (sRequestedFile.Contains("?"))
                    {
                        // full request is "get /<script>?<question=answer>&<q=a>&...
                        string[] file_and_query = sRequestedFile.Split(new string[] { "?" }, StringSplitOptions.None);
                        try
                        {
                            request_dict.Add("httpget_requested_file", file_and_query[0]);
                        }
                        catch { }
                        if (file_and_query.Length > 1)
                        {
                            question = file_and_query[1];
                            string[] q_a_pairs = question.Split(new string[] { "&" }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string qa in q_a_pairs)
                            {
                                if (qa.Contains("="))
                                {
                                    int ix = qa.IndexOf('=');
                                    string qq = System.Web.HttpUtility.UrlDecode(qa.Substring(0, ix)).ToLower();
                                    string aa = System.Web.HttpUtility.UrlDecode(qa.Substring(ix + 1));
                                    // Keys are URL-decoded and lowercased; the first occurrence
                                    // wins, so the tcp_ and httpget_requested_file entries added
                                    // earlier cannot be replaced from the query.
                                    if (!request_dict.ContainsKey(qq))
                                        request_dict.Add(qq, aa);
                                }
                                else
                                {
                                    // A key without "=" is stored with an empty value.
                                    string qq = System.Web.HttpUtility.UrlDecode(qa).ToLower();
                                    if (!request_dict.ContainsKey(qq))
                                        request_dict.Add(qq, "");
                                }
                            }
                        }
                    }
                    else
                        request_dict.Add("httpget_requested_file", sRequestedFile);

                    ////  all variables that are provided, are available

                    string MimeTypeOfResponse = "text/plain";
                    // Worker may change the MIME type through the ref argument; otherwise it stays
                    // text/plain.
                    string response_string = Worker.ChewRequest(request_dict, ref MimeTypeOfResponse);

                    MemoryStream ms = new MemoryStream();
                    // The body is UTF-8, so its byte count can exceed response_string.Length.
                    byte[] response_bytes = System.Text.Encoding.UTF8.GetBytes(response_string);
                    ms.Write(response_bytes, 0, response_bytes.Length);


                    int iTotBytes = 0;	// file-size

                    ms.Seek(0, SeekOrigin.Begin);

                    // returns stream-reader seems a strange concept to use the "Reader" in the send methods....YES...
                    BinaryReader reader = new BinaryReader(ms);
                    // create a buffer that represents the size of the actual packet
                    byte[] myDataBuffer = new byte[ms.Length];
                    int iBytes;             // from the compare
                    // The first Read fills the whole buffer and the next returns 0, so iTotBytes
                    // equals response_bytes.Length; an empty response gives 0.
                    while ((iBytes = reader.Read(myDataBuffer, 0, myDataBuffer.Length)) != 0)	// if bytes newly read in <> none
                    {
                        iTotBytes += iBytes;
                    }
                    reader.Close();

                    SendHeader(sHttpVersion, MimeTypeOfResponse, iTotBytes,
                        " 200 OK", ref mySocket);
                    SendToBrowser(myDataBuffer, ref mySocket);


                    mySocket.Close();

                }
            }
            catch (Exception er)
            {
                PpcSrvNET.LogTheEvent("Socket error (chew) : " + er.Message);
                mySocket.Close();
            }
        }

    }
}

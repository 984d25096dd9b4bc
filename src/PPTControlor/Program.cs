/*
 * Runs a single-instance UDP command loop on the loopback interface that turns JSON requests into
 * PPTControl calls. Each datagram is parsed, dispatched on its cmd field and, for open, get-image,
 * get-slide-index and close, answered with a rep- message. The answer goes to the request's
 * sender. Errors in one request are logged and the loop keeps serving.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Security.Principal;
using System.Text;

namespace PPTControlor
{
    class Program
    {
        /// <summary>
        /// The static field keeps the mutex referenced for the whole process, so the
        /// single-instance claim stays held.
        /// </summary>
        static Mutex m;

        /// <summary>
        /// Serializes the JSON as UTF-8 text and sends it as exactly one datagram.
        /// </summary>
        public static void SendTo(Socket socket_, JObject jo, EndPoint ep)
        {
            byte[] buf = Encoding.UTF8.GetBytes(jo.ToString());
            socket_.SendTo(buf, ep);
        }

        static void Main(string[] args)
        {
            bool createdNew;
            // createdNew is false when another process already owns this name, so this instance
            // exits at once.
            m = new Mutex(true, "E6728F6F-2CC5-473C-8BD5-316873D8485B", out createdNew);
            if (!createdNew)
            {
                return;
            }

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Accepts requests only on loopback port 16161.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 16161));

            // ReceiveFrom overwrites this with each sender's address, so replies go to whoever
            // sent the latest request.
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);

            // Each request must fit in 4096 bytes of UTF-8 JSON.
            byte[] buffer = new byte[4096];
            PPTControl ppt = new PPTControl(socket);
            
            while (true)
            {
                try
                {
                    int len = socket.ReceiveFrom(buffer, buffer.Length, SocketFlags.None, ref ep);
                    string s = Encoding.UTF8.GetString(buffer, 0, len);
                    
                    JObject jo = JObject.Parse(s);
                    string cmd = (string)jo["cmd"];
                    // f5 and fullscreen share one action; these first three commands send no
                    // reply, and unknown commands are silently ignored.
                    if (cmd == "f5" || cmd == "fullscreen")
                    {
                        ppt.SetFullScreen();
                    }
                    else if (cmd == "goto")
                    {
                        // Clients count slides from zero, and adding 1 gives PowerPoint's 1-based
                        // index, e.g. slide 0 becomes 1.
                        int index = jo["slide"].ToObject<int>() + 1;
                        ppt.GotoPage(index);
                    }
                    else if (cmd == "set-pen")
                    {
                        ppt.SetPen(jo["pen"].ToObject<bool>());
                    }
                    else if (cmd == "open")
                    {
                        string file = jo["file"].ToObject<string>();
                        JObject jor = new JObject();
                        jor["cmd"] = "rep-open";
                        jor["ret"] = ppt.Open(file);
                        SendTo(socket, jor, ep);
                    }
                    else if (cmd == "get-image")
                    {
                        string dir = jo["dir"].ToObject<string>();
                        string md5 = jo["md5"].ToObject<string>();
                        int pages = 0;
                        // The reply echoes md5 so the requester can match it to its request.
                        int numImg = ppt.GetThumbnail(dir, md5, ref pages);
                        JObject jor = new JObject();
                        jor["cmd"] = "rep-get-image";
                        jor["ret"] = numImg;
                        jor["pages"] = pages;
                        jor["md5"] = md5;
                        SendTo(socket, jor, ep);
                    }
                    else if (cmd == "get-slide-index")
                    {
                        int cur = 0;
                        int totals = 0;
                        // No reply is sent when the slide position cannot be read.
                        if (ppt.GetCurSlide(ref cur, ref totals))
                        {
                            JObject jor = new JObject();
                            jor["cmd"] = "rep-get-slide-index";
                            jor["curSlide"] = cur;
                            jor["totalPages"] = totals;
                            SendTo(socket, jor, ep);
                        }
                    }
                    else if (cmd == "close")
                    {
                        ppt.Close();

                        JObject jor = new JObject();
                        jor["cmd"] = "rep-close";
                        SendTo(socket, jor, ep);
                    }
                }
                catch (Exception e)
                {
                    // A bad JSON document, a missing field or a COM error in one request lands
                    // here, and the loop goes on with the next datagram.
                    Console.WriteLine("Main Loop Exception");
                    Console.WriteLine(e);
                }
            }
        }
    }

}

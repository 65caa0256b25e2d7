// Stand-in for the i-Vue CMS (the content-management server the client is activated with, polls
// and reports to), which cannot be had here. It keeps its state in a data folder and answers on
// 127.0.0.1 only:
//   keys             lines "<activation key> valid|expired|invalid" (an unknown key is invalid)
//   files/           what it serves for download
//   queue/<key>      the operator's pending actions, one a line:
//                      FILE_DOWNLOAD <file> [<location>] [utf8_to_ansi]
//                      MEDIA_DOWNLOAD <file> [<encryption key>]
//                      UPDATE_DOWNLOAD <file> <HH:MM>
//                      FILE_DELETE <file> <location>
//                      SET_CONFIGURATION <setting> <value>
//   done/<key>       confirmed actions, written by the stand-in
//   reports/<key>.xml, uninstalled   startup reports and uninstall notices, written by the stand-in
// Usage: mono CmsServer.exe <port> <data folder> [<schema file>] (default: updateXML.xsd beside it)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CmsServer
{
    public class CmsServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private readonly string schemaFile;
        private readonly string baseUrl;
        private readonly object stateLock = new object();

        public CmsServer(int port, string dataFolder, string schemaFile)
        {
            this.dataFolder = dataFolder;
            this.schemaFile = schemaFile;
            baseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(baseUrl);
        }

        public static void Main(string[] args)
        {
            string schema = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updateXML.xsd");
            var server = new CmsServer(int.Parse(args[0]), args[1], schema);
            server.Start();
            Console.WriteLine("CMS stand-in on " + server.baseUrl + " with data in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(Path.Combine(dataFolder, "files"));
            Directory.CreateDirectory(Path.Combine(dataFolder, "queue"));
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            byte[] body = new byte[0];
            string type = "text/xml";
            try
            {
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                lock (stateLock)
                {
                    if (path.Length == 3 && path[0] == "installations" && (path[1] == "installed" || path[1] == "play"))
                        body = Encoding.UTF8.GetBytes(ActionList(path[2], path[1] == "play"));
                    else if (path.Length == 3 && path[0] == "installations" && path[1] == "update")
                        status = Report(context.Request, path[2]);
                    else if (path.Length == 3 && path[0] == "installations" && path[1] == "uninstalled")
                        File.AppendAllText(Path.Combine(dataFolder, "uninstalled"), path[2] + Environment.NewLine);
                    else if (path.Length == 3 && path[0] == "confirm")
                        status = Confirm(path[1], path[2]);
                    else if (path.Length == 2 && path[0] == "files" && File.Exists(Path.Combine(dataFolder, "files", path[1])))
                    {
                        body = File.ReadAllBytes(Path.Combine(dataFolder, "files", path[1]));
                        type = "application/octet-stream";
                    }
                    else if (path.Length == 1 && path[0] == Path.GetFileName(schemaFile))
                        body = File.ReadAllBytes(schemaFile);
                    else if (path.Length == 1 && path[0].Length > 0 && KeyState(path[0]) == "valid")
                    {
                        body = Encoding.UTF8.GetBytes(DisplayPage(path[0]));
                        type = "text/html";
                    }
                    else
                        status = 404;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                status = 500;
            }
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + status);
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // the client hung up; this request ends and the stand-in serves on
                Console.WriteLine("Error answering: " + ex.Message);
            }
        }

        private string KeyState(string key)
        {
            string keysFile = Path.Combine(dataFolder, "keys");
            if (!File.Exists(keysFile))
                return "invalid";
            string[] line = File.ReadAllLines(keysFile).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(l => l.Length == 2 && l[0] == key);
            return line == null ? "invalid" : line[1];
        }

        private string[] Queue(string key)
        {
            string queueFile = Path.Combine(dataFolder, "queue", key);
            return File.Exists(queueFile) ? File.ReadAllLines(queueFile).Where(l => l.Trim().Length > 0).ToArray() : new string[0];
        }

        private static string LineId(string line)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(line))).Replace("-", string.Empty);
        }

        /// <summary>
        /// The ACTION_LIST for a key: EXPIRED_LOGIN or INVALID_LOGIN for such keys; for a valid
        /// key on a poll, one element per queued action, on registration none.
        /// </summary>
        private string ActionList(string key, bool poll)
        {
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><ACTION_LIST>");
            string state = KeyState(key);
            if (state == "expired")
                xml.Append("<EXPIRED_LOGIN />");
            else if (state != "valid")
                xml.Append("<INVALID_LOGIN />");
            else if (poll)
            {
                foreach (string line in Queue(key))
                    xml.Append(Action(key, line));
            }
            return xml.Append("</ACTION_LIST>").ToString();
        }

        private string Action(string key, string line)
        {
            string[] item = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string kind = item[0];
            var xml = new StringBuilder("<" + kind + ">");
            xml.Append(Element("RESPONSE_URL", baseUrl + "confirm/" + Uri.EscapeDataString(key) + "/" + LineId(line)));
            switch (kind)
            {
                case "SET_CONFIGURATION":
                    xml.Append(Element("KEY", "Settings")).Append(Element("VALUE", item[1])).Append(Element("DATA", item.Length > 2 ? item[2] : string.Empty));
                    break;
                case "FILE_DELETE":
                    xml.Append(Element("FILE", item[1])).Append(Element("LOCATION", item[2]));
                    break;
                default:
                    byte[] data = File.ReadAllBytes(Path.Combine(dataFolder, "files", item[1]));
                    string md5;
                    using (MD5 hash = MD5.Create())
                        md5 = BitConverter.ToString(hash.ComputeHash(data)).Replace("-", string.Empty);
                    xml.Append(Element("ACCESS_URL", baseUrl + "files/" + Uri.EscapeDataString(item[1])))
                       .Append(Element("FILE", item[1])).Append(Element("SIZE", data.Length.ToString())).Append(Element("MD5", md5));
                    for (int i = 2; i < item.Length; i++)
                    {
                        if (kind == "MEDIA_DOWNLOAD")
                            xml.Append(Element("ENCRYPTION_DATA", item[i]));
                        else if (kind == "UPDATE_DOWNLOAD")
                            xml.Append(Element("ACTION_TIME", item[i]));
                        else if (item[i] == "utf8_to_ansi")
                            xml.Append(Element("DATA_CONVERSION", item[i]));
                        else
                            xml.Append(Element("LOCATION", item[i]));
                    }
                    break;
            }
            return xml.Append("</" + kind + ">").ToString();
        }

        private static string Element(string name, string value)
        {
            return "<" + name + ">" + SecurityElement.Escape(value) + "</" + name + ">";
        }

        /// <summary>
        /// The action named by the confirm address leaves the queue and is recorded as done.
        /// </summary>
        private int Confirm(string key, string id)
        {
            List<string> queue = Queue(key).ToList();
            string line = queue.FirstOrDefault(l => LineId(l) == id);
            if (line == null)
                return 404;
            queue.Remove(line);
            File.WriteAllLines(Path.Combine(dataFolder, "queue", key), queue);
            Directory.CreateDirectory(Path.Combine(dataFolder, "done"));
            File.AppendAllText(Path.Combine(dataFolder, "done", key), line + Environment.NewLine);
            return 200;
        }

        /// <summary>
        /// The startup report, accepted only with Basic authorization whose password is the key.
        /// </summary>
        private int Report(HttpListenerRequest request, string key)
        {
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            if (!authorization.StartsWith("Basic ")
                || Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))) != ":" + key)
                return 401;
            Directory.CreateDirectory(Path.Combine(dataFolder, "reports"));
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                File.WriteAllText(Path.Combine(dataFolder, "reports", key + ".xml"), reader.ReadToEnd());
            return 200;
        }

        /// <summary>
        /// The page the client's browser shows: the media this installation has received.
        /// </summary>
        private string DisplayPage(string key)
        {
            string doneFile = Path.Combine(dataFolder, "done", key);
            var media = File.Exists(doneFile) ? File.ReadAllLines(doneFile).Where(l => l.StartsWith("MEDIA_DOWNLOAD ")).Select(l => l.Split(' ')[1]) : new string[0];
            return "<html><head><title>i-Vue " + SecurityElement.Escape(key) + "</title></head><body><ul>"
                + string.Concat(media.Select(m => "<li>" + SecurityElement.Escape(m) + "</li>")) + "</ul></body></html>";
        }
    }
}

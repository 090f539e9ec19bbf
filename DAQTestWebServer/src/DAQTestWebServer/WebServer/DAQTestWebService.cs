/*
 * Implements the web service operations. Files serves a static web front end from a folder chosen
 * by the request port, a few test calls return fixed data, and the dashboard calls pass HttpApi
 * results back as JSON or as a downloadable CSV. Each operation sets its content type and headers
 * through WebOperationContext.Current, so it only works inside a WCF web request. JSON replies are
 * built as text with TextResponse.Create, so the serialized string is sent as produced. In the two
 * download methods, any failure becomes a 205 status with no body.
 */
using DAQTestWebServer.Api.Dashborad;
using Newtonsoft.Json;
using MelviRix.Packet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using MelviRix.Log;

namespace DAQTestWebServer.WebServer
{
    internal class DAQTestWebService : IWebService
    {
        /// <summary>
        /// Default root for static files. Files replaces it when the request port has its own
        /// folder, and the new value stays on this instance for later calls.
        /// </summary>
        string WebPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web\\");

        public Stream Files()
        {
            var dict = WSServer.GetWebServicePortNoConfig();
            var port = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.Port;

            // The port-to-folder map comes from WSServer's config; for example, port 6003 mapped
            // to "dash" serves files from the base directory's dash folder.
            if (dict.ContainsKey(port))
            {
                WebPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dict[port] + "\\");
            }

            string filePath = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.AbsolutePath;
            // The URL path becomes a relative Windows path, e.g. "/js/app.js" turns into
            // "js\app.js".
            filePath = filePath.Replace('/', '\\');
            filePath = filePath.Trim('\\');

            if (filePath == "")
            {
                filePath = "index.html";
            }

            //VueJs 內容碼網址
            if (filePath.IndexOf(".") < 0)
            {
                // Any path without a dot, such as "/reports/2", is treated as a client-side route,
                // so the single-page app's index.html is returned.
                filePath = "index.html";
            }

            // The trailing separator stops the prefix check below from accepting a sibling folder,
            // such as web2 when the root is web.
            string rootPath = Path.GetFullPath(WebPath);
            if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                rootPath += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(Path.Combine(rootPath, filePath));
            // Paths that resolve outside the root once GetFullPath collapses "..", e.g.
            // "..\app.config", get a 404 and no stream.
            if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                return null;
            }

            // A missing file makes this constructor throw. FileShare.ReadWrite lets the file open
            // while another process has it open for writing. The stream is returned as the
            // response body.
            FileStream fileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Content type follows the requested file's extension, so rewritten routes get
            // text/html; unknown extensions get an empty type.
            switch (Path.GetExtension(filePath).ToLower())
            {
                case ".html":
                case ".htm":
                    WebOperationContext.Current.OutgoingResponse.ContentType = "text/html"; break;
                case ".css":
                    WebOperationContext.Current.OutgoingResponse.ContentType = "text/css"; break;
                case ".woff":           // application/font-woff support
                    WebOperationContext.Current.OutgoingResponse.ContentType = "application/font-woff"; break;
                case ".ttf":              // application/font-ttf support
                    WebOperationContext.Current.OutgoingResponse.ContentType = "application/font-ttf"; break;
                case ".js":
                    WebOperationContext.Current.OutgoingResponse.ContentType = "application/javascript"; break;
                case ".png":
                    WebOperationContext.Current.OutgoingResponse.ContentType = "image/png"; break;
                case ".jpg":
                case ".jpeg":
                case ".jpe":
                    WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg"; break;
                case ".gif":
                    WebOperationContext.Current.OutgoingResponse.ContentType = "image/gif"; break;
                case ".ico":
                    WebOperationContext.Current.OutgoingResponse.ContentType = "application/x-ico"; break;
                case ".xap":
                    WebOperationContext.Current.OutgoingResponse.ContentType = "application/x-silverlight-2-b2"; break;
                case ".txt":
                    WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain"; break;
                default:
                    WebOperationContext.Current.OutgoingResponse.ContentType = ""; break;
            }

            return fileStream;
        }

        public List<string> GetData(int value)
        {
            // Echoes the value, e.g. 5 gives a one-item list "You entered: 5".
            return new List<string>() { string.Format("You entered: {0}", value) };
        }

        public CompositeType GetDataUsingDataContract()
        {
            // TimeStr is set from an "O" string and round-trips through CompositeType's private
            // DateTime.
            var item = new CompositeType
            {
                BoolValue = false,
                StringValue = "This is test.",
                TimeStr = DateTime.Now.ToString("O")
            };

            return item;
        }

        public Stream DownloadFile()
        {
            MemoryStream stream = null;

            try
            {
                var fileName = "test.dat";

                // The whole file is read into memory, so the file handle is released before the
                // reply is streamed.
                stream = new MemoryStream(File.ReadAllBytes(fileName), false);
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/octet-stream";
                WebOperationContext.Current.OutgoingResponse.Headers.Set("Content-Disposition", string.Format("attachment; filename = {0}", fileName));
            }
            catch (Exception)
            {
                // Any read failure, such as a missing test.dat, becomes 205 Reset Content with a
                // null body.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.ResetContent;
                stream = null;
            }

            return stream;
        }

        public Message GetCustomJson()
        {
            var simple = "{\"data\":[1,2,3,4,5,6]}";
            // A fixed JSON text sent as-is, useful for checking the raw-message path.
            Message response = TextResponse.Create(simple);
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";
            return response;
        }

        /// <summary>
        /// 儀錶板的資料
        /// </summary>
        /// <returns></returns>
        public Message GetDashboradData()
        {
            var obj = HttpApi.GetData();

            //格式化 Json 資料
            var simple = JsonConvert.SerializeObject(obj);

            Message response = TextResponse.Create(simple);
            // Allows pages from any origin, such as the front end on another port, to read this
            // reply.
            WebOperationContext.Current.OutgoingResponse.Headers.Set("Access-Control-Allow-Origin", "*");
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";

            return response;
        }

        /// <summary>
        /// 報表資料
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public Message GetDashboradReport(DateTime start, DateTime end)
        {
            // start and end go straight to HttpApi.GetReport; the result is serialized like the
            // dashboard data.
            var obj = HttpApi.GetReport(start, end);

            //格式化 Json 資料
            var simple = JsonConvert.SerializeObject(obj);

            Message response = TextResponse.Create(simple);
            WebOperationContext.Current.OutgoingResponse.Headers.Set("Access-Control-Allow-Origin", "*");
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";

            return response;
        }


        /// <summary>
        /// 取得 CSV 檔
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public Stream GetDashboradCsv(DateTime start, DateTime end)
        {
            MemoryStream stream = null;

            try
            {
                // GetReportCsv returns a file path; the file is read fully into memory, and its
                // name becomes the download name in Content-Disposition.
                var csvPath = HttpApi.GetReportCsv(start, end);
                var fileName = Path.GetFileName(csvPath);

                stream = new MemoryStream(File.ReadAllBytes(csvPath), false);
                WebOperationContext.Current.OutgoingResponse.Headers.Set("Access-Control-Allow-Origin", "*");
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/octet-stream";
                WebOperationContext.Current.OutgoingResponse.Headers.Set("Content-Disposition", string.Format("attachment; filename = {0}", fileName));
            }
            catch (Exception)
            {
                // Same 205 fallback as DownloadFile, including any failure inside GetReportCsv.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.ResetContent;
                stream = null;
            }

            return stream;
        }
    }
}

/*
 * Sends a report as one multipart POST to the given URL. Send starts Upload on the thread pool and
 * returns at once. Upload builds the whole body in memory from two parts written by WritePart,
 * posts it, and reports success plus a status code or error message through onComplete on that
 * pool thread.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Localization;

namespace App.Reporting
{
    /// <summary>
    /// Posts a JSON payload plus one file attachment as multipart form data on a background task.
    /// </summary>
    internal static class WebhookClient
    {
        public static void Send(string url, string content, string fileName, byte[] fileBytes, Action<bool, string> onComplete)
        {
            // The task is not returned, so callers learn the outcome only through onComplete.
            Task.Run(() => Upload(url, content, fileName, fileBytes, onComplete));
        }

        /// <summary>
        /// Writes a header assembled from StringTable pieces with the boundary, part name, optional
        /// file name and content type. The raw data and a closing StringTable.BXM() piece follow.
        /// </summary>
        private static void WritePart(Stream stream, string boundary, string name, string contentType, byte[] data, string fileName = null)
        {
            var header = new StringBuilder();
            header.Append(StringTable.BXl()).Append(boundary).Append(StringTable.BXM());
            header.Append(StringTable.BXm()).Append(name).Append(StringTable.agw());
            if (!string.IsNullOrEmpty(fileName))
            {
                header.Append(StringTable.BXN()).Append(fileName).Append(StringTable.agw());
            }
            header.Append(StringTable.BXM());
            header.Append(StringTable.BXn()).Append(contentType).Append(StringTable.BXO());
            byte[] headerBytes = Encoding.UTF8.GetBytes(header.ToString());
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(data, 0, data.Length);
            byte[] tail = Encoding.ASCII.GetBytes(StringTable.BXM());
            stream.Write(tail, 0, tail.Length);
        }

        private static void Upload(string url, string content, string fileName, byte[] fileBytes, Action<bool, string> onComplete)
        {
            try
            {
                // A fresh GUID per request makes the boundary unlikely to occur inside the
                // payload.
                string boundary = StringTable.CXg() + Guid.NewGuid().ToString(StringTable.BrM());
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = StringTable.alw();
                request.ContentType = StringTable.CXH() + boundary;
                request.Timeout = 15000;

                // Building the body first lets ContentLength be set exactly before the request
                // stream opens.
                var body = new MemoryStream();
                WritePart(body, boundary, StringTable.CXh(), StringTable.alX(), Encoding.UTF8.GetBytes(content ?? string.Empty), null);
                WritePart(body, boundary, StringTable.CXI(), StringTable.CXi(), fileBytes, fileName);
                byte[] closing = Encoding.ASCII.GetBytes(StringTable.BXl() + boundary + StringTable.CXJ());
                body.Write(closing, 0, closing.Length);
                byte[] bytes = body.ToArray();
                request.ContentLength = bytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    int code = (int)response.StatusCode;
                    // Any 2xx status counts as success, and the status code is passed as text.
                    onComplete(code >= 200 && code < 300, code.ToString());
                }
            }
            catch (WebException ex)
            {
                // HTTP error responses arrive as WebException with a response carrying their
                // status code. Failures without a response pass the exception message instead.
                var response = ex.Response as HttpWebResponse;
                int code = response != null ? (int)response.StatusCode : 0;
                onComplete(false, code != 0 ? code.ToString() : ex.Message);
            }
            catch (Exception ex)
            {
                // Other exceptions are also reported through onComplete, so no failure escapes the
                // background task.
                onComplete(false, ex.Message);
            }
        }
    }
}

using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace LandaRiaServer.Controllers
{
    [Route("test/")]
    public class TestController : Controller
    {
        /// <summary>
        /// Splits on '&amp;' and '='; a pair with no '=' or more than one '=' is skipped, and a
        /// repeated key keeps its last value. Only values are URL-decoded, not keys.
        /// </summary>
        private Dictionary<string, string> GetParameters(string queryString)
        {
            var parameters = new Dictionary<string, string>();

            try
            {
                string[] parts = queryString.Split('&');
                foreach (var part in parts)
                {
                    string[] keyValue = part.Split('=');
                    if (keyValue.Length == 2)
                    {
                        parameters[keyValue[0]] = System.Web.HttpUtility.UrlDecode(keyValue[1]);
                    }
                }
            }
            catch (Exception) { }

            return parameters;
        }

        public void Get()
        {
            var parameters = new Dictionary<string, string>();

            if (Request.QueryString.HasValue)
            {
                // QueryString.Value starts with '?', so Substring(1) drops it before parsing.
                parameters = GetParameters(Request.QueryString.Value.Substring(1));
            }

            // Any "x" key selects the archive download, whatever its value.
            if (parameters.ContainsKey("x"))
            {
                using var stream = System.IO.File.OpenRead("D:\\ESPN2_20200427_142937.part-54.zip");

                // Set the ContentLength header to the correct value
                Response.ContentLength = stream.Length;
                Response.ContentType = "application/zip"; // Set the content type to the appropriate MIME type

                // Buffer size for reading the file
                byte[] buffer = new byte[1024];
                int bytesRead;


                // Read and send each chunk
                do
                {
                    // Sends the file in 1024-byte chunks rather than loading it whole.
                    bytesRead = stream.Read(buffer, 0, buffer.Length);

                    if( bytesRead > 0)
                    {
                        Response.Body.Write(buffer, 0, bytesRead);
                    }
                } while (bytesRead >= buffer.Length);
            }
            else
            {

                // Set the ContentType header
                var data = "Hello, Response!";
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
                // The plain greeting is sent whenever "x" is absent, including when there is no
                // query string.
                Response.ContentType = "text/plain"; // Set the ContentType to plain text

                // Send the data in the response
                Response.Body.Write(bytes, 0, bytes.Length);
            }
        }
    }
}

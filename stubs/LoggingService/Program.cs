// Stand-in for the remote logging service, which cannot be had here: it answers what
// HttpLogTransport sends, working each answer out from the request, and prints every entry it
// accepts.  Started as: dotnet run --project stubs/LoggingService -- <port> <token>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace CyleNia.Stubs.LoggingService
{
    /// <summary>
    /// Listens on http://127.0.0.1:&lt;port&gt;/ and takes batches on POST /data/v1/logging/batch.
    /// </summary>
    internal static class Program
    {
        private static readonly string[] RequiredFields = { "timestamp", "logLevel", "message", "applicationName" };

        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: dotnet run --project stubs/LoggingService -- <port> <token>");
                return 2;
            }
            string expectedAuthorization = "Bearer " + args[1];

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.Error.WriteLine("logging service stand-in listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, expectedAuthorization);
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("request failed: " + exception.GetType().Name);
                    context.Response.Abort();
                }
            }
        }

        private static void Answer(HttpListenerContext context, string expectedAuthorization)
        {
            HttpListenerRequest request = context.Request;
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/data/v1/logging/batch")
            {
                Reply(context.Response, 404, Error("not found"));
                return;
            }
            if (request.Headers["Authorization"] != expectedAuthorization)
            {
                Reply(context.Response, 401, Error("the bearer token is missing or not accepted"));
                return;
            }

            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string problem = Check(body, out JsonElement[] entries);
            if (problem != null)
            {
                Reply(context.Response, 400, Error(problem));
                return;
            }
            foreach (JsonElement entry in entries)
            {
                Console.WriteLine(JsonSerializer.Serialize(entry));
            }
            Reply(context.Response, 202, "{\"accepted\":" + entries.Length + "}");
        }

        /// <summary>What is wrong with the batch, or null when every entry is well formed.</summary>
        private static string Check(string body, out JsonElement[] entries)
        {
            entries = null;
            JsonElement root;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                {
                    root = document.RootElement.Clone();
                }
            }
            catch (JsonException)
            {
                return "the body is not JSON";
            }
            if (root.ValueKind != JsonValueKind.Array)
            {
                return "the body is not a JSON array";
            }
            entries = new JsonElement[root.GetArrayLength()];
            int index = 0;
            foreach (JsonElement entry in root.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    return "entry " + index + " is not an object";
                }
                foreach (string field in RequiredFields)
                {
                    if (!entry.TryGetProperty(field, out JsonElement value) || value.ValueKind != JsonValueKind.String)
                    {
                        return "entry " + index + " has no string " + field;
                    }
                }
                entries[index++] = entry;
            }
            return null;
        }

        private static string Error(string text)
        {
            return JsonSerializer.Serialize(new { error = text });
        }

        private static void Reply(HttpListenerResponse response, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}

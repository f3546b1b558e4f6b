/*
 * Stand-in for the outside job server, so that the tests and the example run on this machine: not
 * the real server. It keeps records of string properties in named collections, in memory, and
 * answers on http://127.0.0.1:PORT/{api}/..., every API root alike:
 *   GET   /{api}/                  "online"
 *   POST  /{api}/{c}               stores the JSON body as a new record and answers its id
 *   GET   /{api}/{c}?name=value... the records whose properties have those values, as JSON id -> record
 *   POST  /{api}/{c}/checkout?...  merges the body into the first such record and answers its id, or ""
 *   GET, PATCH, PUT /{api}/{c}/{id} reads, merges into, or puts one record; 404 when it is missing
 * It starts with the records of a seed file (collection -> id -> record).
 * Usage: JobServer [port, 8765] [seed file, seed.json beside it]
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace JobServerStandIn
{
    public static class JobServer
    {
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? int.Parse(args[0]) : 8765, args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json"));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering on a background thread, one request at a time
        /// </summary>
        public static void Start(int port, string seedFile)
        {
            var store = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(File.ReadAllText(seedFile));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext(), store);
                }
            }) { IsBackground = true }.Start();
        }

        static void Answer(HttpListenerContext context, Dictionary<string, Dictionary<string, Dictionary<string, string>>> store)
        {
            HttpListenerRequest request = context.Request;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var body = request.HasEntityBody ? JsonSerializer.Deserialize<Dictionary<string, string>>(request.InputStream) : null;
            int status = 200;
            string reply = "";
            if (path.Length < 2)
            {
                reply = "online";
            }
            else
            {
                if (!store.TryGetValue(path[1], out var records))
                {
                    store[path[1]] = records = new Dictionary<string, Dictionary<string, string>>();
                }
                var matches = records.Where(record => request.QueryString.AllKeys.All(name => record.Value.GetValueOrDefault(name) == request.QueryString[name]));
                string id = path.Length > 2 ? path[2] : null;
                if (id == null && request.HttpMethod == "POST")
                {
                    reply = Guid.NewGuid().ToString();
                    records[reply] = body;
                }
                else if (id == null)
                {
                    reply = JsonSerializer.Serialize(matches.ToDictionary(record => record.Key, record => record.Value));
                }
                else if (id == "checkout")
                {
                    var first = matches.FirstOrDefault();
                    if (first.Key != null)
                    {
                        Merge(first.Value, body);
                        reply = first.Key;
                    }
                }
                else if (request.HttpMethod == "PUT")
                {
                    records[id] = body;
                }
                else if (!records.TryGetValue(id, out var record))
                {
                    status = 404;
                    reply = "no record " + id + " in " + path[1];
                }
                else if (request.HttpMethod == "PATCH")
                {
                    Merge(record, body);
                }
                else
                {
                    reply = JsonSerializer.Serialize(record);
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        static void Merge(Dictionary<string, string> record, Dictionary<string, string> values)
        {
            foreach (var value in values)
            {
                record[value.Key] = value.Value;
            }
        }
    }
}

// Stand-in for a SharePoint site, which is not to be had here: a small HTTP server on 127.0.0.1 that
// serves one site from site.json beside it. It answers POST <site>/_vti_bin/client.svc/ProcessQuery
// in the format of the client-runtime stand-in (stubs/Client), and GET <site>/_login, a sign-in page
// that sets a FedAuth cookie. Who gets in: Basic credentials of a directory user in a site group
// (one in none gets 403), a FedAuth cookie it set, or an unsigned bearer token whose audience is
// the site's scheme and host; anyone else gets 401. When offline, everything gets 503.
// Run: mono SharePointSite.exe [site URL]; it prints its URL and serves until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointSite
{
    public class SiteServer : IDisposable
    {
        /// <summary>
        /// What the data file holds that is not part of an answer.
        /// </summary>
        private static readonly string[] HIDDEN = { "Password", "Members", "Terms", "TermSet" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;
        private readonly List<JObject> _terms = new List<JObject>();
        private readonly HashSet<string> _fedAuthCookies = new HashSet<string>();

        public SiteServer(string data_file, string site_url = null)
        {
            _data = JObject.Parse(File.ReadAllText(data_file));
            Url = site_url ?? (string)_data["url"];
            Offline = (bool)_data["offline"];
            AddTerms(_data["termStore"]["TermSet"]["Terms"], "");

            _listener.Prefixes.Add(new Uri(Url).GetLeftPart(UriPartial.Authority) + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public bool Offline { get; set; }

        public static void Main(string[] args)
        {
            string data_file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.json");
            using (var server = new SiteServer(data_file, args.FirstOrDefault()))
            {
                Console.WriteLine($"Serving {server.Url} until stopped (Ctrl+C)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Gives each term the properties of its answer: its path, all its labels, IsDeprecated.
        /// </summary>
        private void AddTerms(JToken terms, string parent_path)
        {
            foreach (JObject term in terms ?? new JArray())
            {
                string path = parent_path + (string)term["Name"];
                term["PathOfTerm"] = path;
                term["IsDeprecated"] = term["IsDeprecated"] ?? false;
                term["Labels"] = new JArray(new[] { term["Name"] }.Concat(term["Labels"] ?? new JArray()).Select(label => new JObject { ["Value"] = label }));
                _terms.Add(term);
                AddTerms(term["Terms"], path + ";");
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext http;
                try
                {
                    http = _listener.GetContext();
                }
                catch (Exception exception) when (exception is HttpListenerException || exception is ObjectDisposedException || exception is InvalidOperationException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        Answer(http);
                    }
                    catch (Exception exception)
                    {
                        Console.Error.WriteLine(exception.Message);
                        http.Response.Abort();
                    }
                });
            }
        }

        private void Answer(HttpListenerContext http)
        {
            HttpListenerRequest request = http.Request;
            HttpListenerResponse response = http.Response;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string site_path = new Uri(Url).AbsolutePath.TrimEnd('/');
            string answer = "";

            if (Offline)
            {
                response.StatusCode = 503;
            }
            else if (request.Url.AbsolutePath == site_path + "/_login")
            {
                // Any request to this page, of any method and with no credentials, gets a new
                // FedAuth cookie that Authorize then accepts, unlike a SharePoint sign-in page,
                // which issues FedAuth only after the user has signed in.
                string cookie = Guid.NewGuid().ToString("N");
                lock (_fedAuthCookies)
                {
                    _fedAuthCookies.Add(cookie);
                }
                response.AddHeader("Set-Cookie", $"FedAuth={cookie}; path=/");
            }
            else if (request.Url.AbsolutePath != site_path + "/_vti_bin/client.svc/ProcessQuery" || request.HttpMethod != "POST")
            {
                response.StatusCode = 404;
            }
            else
            {
                response.StatusCode = Authorize(request);
                if (response.StatusCode == 401)
                {
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\"");
                }
                else if (response.StatusCode == 200)
                {
                    answer = string.Join("\n", body.Split('\n').Select(ProcessQuery));
                }
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private int Authorize(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Basic "))
            {
                string[] login = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
                JToken user = _data["users"].FirstOrDefault(u => Same(u["LoginName"], login[0]));
                if (user == null || (string)user["Password"] != login[1])
                {
                    return 401;
                }
                return _data["groups"].Any(group => group["Members"].Any(member => Same(member, login[0]))) ? 200 : 403;
            }
            if (authorization.StartsWith("Bearer "))
            {
                // Only the audience in the token's payload is read, and the header and signature
                // are not checked, unlike SharePoint, which validates a bearer token's signature
                // and issuer before it accepts the token.
                string payload = authorization.Split('.')[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                string audience = (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["aud"];
                Uri site = new Uri(Url);
                return audience == $"{site.Scheme}://{site.Host}" ? 200 : 401;
            }
            Cookie fed_auth = request.Cookies["FedAuth"];
            lock (_fedAuthCookies)
            {
                return fed_auth != null && _fedAuthCookies.Contains(fed_auth.Value) ? 200 : 401;
            }
        }

        /// <summary>
        /// Answers one query, a path of steps from the site, as one line of JSON.
        /// </summary>
        private string ProcessQuery(string query)
        {
            try
            {
                JToken node = new JObject();
                foreach (string step in query.Split('/'))
                {
                    int open = step.IndexOf('(');
                    string name = open < 0 ? step : step.Substring(0, open);
                    string[] args = open < 0 ? new string[0] : step.Substring(open + 1, step.Length - open - 2).Split(',').Select(Uri.UnescapeDataString).ToArray();
                    switch (name)
                    {
                        case "web":
                        case "siteGroups":
                        case "taxonomySession":
                        case "termStores":
                            break;
                        case "webUrlFromPageUrl":
                            node = args[0].StartsWith(Url, StringComparison.OrdinalIgnoreCase) ? Url : throw new ArgumentException($"The page {args[0]} is not in this site.");
                            break;
                        case "clientPeoplePickerSearchUser":
                            node = Search(args[0], int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]));
                            break;
                        case "getByName":
                            node = Find(_data["groups"], "Title", args[0]);
                            break;
                        case "ensureUser":
                            node = Find(_data["users"], "LoginName", args[0]);
                            break;
                        case "getById":
                            node = Find(new[] { _data["termStore"] }, "Id", args[0]);
                            break;
                        case "getTermSet":
                            node = Find(new[] { node["TermSet"] }, "Id", args[0]);
                            break;
                        case "getTerm":
                            // A term set gives a null term for an id it does not hold.
                            node = (JToken)_terms.FirstOrDefault(term => Same(term["Id"], args[0])) ?? JValue.CreateNull();
                            break;
                        case "terms":
                            node = node.Type == JTokenType.Null ? throw new ArgumentException("The term was not found.") : node["Terms"] ?? new JArray();
                            break;
                        case "getTerms":
                            node = new JArray(_terms.Where(term => term["Labels"].Any(label => Same(label["Value"], args[0]))).Take(int.Parse(args[1])));
                            break;
                        default:
                            throw new ArgumentException($"Unknown step: {name}");
                    }
                }
                return Visible(node).ToString(Formatting.None);
            }
            catch (Exception exception)
            {
                return new JObject { ["error"] = exception.Message }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Users and groups whose name or login holds the text, as the JSON text of a member list.
        /// </summary>
        private string Search(string text, int principal_type, int max_results, int group_id)
        {
            JToken group = _data["groups"].FirstOrDefault(g => (int)g["Id"] == group_id);
            var members = new List<JObject>();
            if ((principal_type & 1) != 0)
            {
                members.AddRange(_data["users"]
                    .Where(user => group == null || group["Members"].Any(member => Same(member, user["LoginName"])))
                    .Select(user => Member(user["LoginName"], user["Title"])));
            }
            if ((principal_type & 8) != 0 && group == null)
            {
                members.AddRange(_data["groups"].Select(g => Member(g["Title"], g["Title"])));
            }
            return new JArray(members
                .Where(member => ((string)member["Key"] + "\n" + member["DisplayText"]).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .Take(max_results)).ToString(Formatting.None);
        }

        private static JObject Member(JToken key, JToken display_text)
        {
            return new JObject { ["Key"] = key, ["Description"] = key, ["DisplayText"] = display_text };
        }

        private static JToken Find(IEnumerable<JToken> items, string key, string value)
        {
            return items.FirstOrDefault(item => Same(item[key], value)) ?? throw new ArgumentException($"No item with {key} '{value}' was found.");
        }

        private static bool Same(JToken value, JToken other)
        {
            return string.Equals((string)value, (string)other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The answer for a node: its properties but those that HIDDEN names, item by item.
        /// </summary>
        private static JToken Visible(JToken node)
        {
            if (node is JArray items)
            {
                return new JArray(items.Select(Visible));
            }
            if (node is JObject item)
            {
                return new JObject(item.Properties().Where(property => !HIDDEN.Contains(property.Name)));
            }
            return node;
        }
    }
}

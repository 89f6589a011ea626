// Stand-in for the SharePoint client runtime (Microsoft.SharePoint.Client), which no package served
// here holds: written from this library's calls, with only the members it uses. It does a client
// runtime's work over HTTP. Load and the calls below queue queries; ExecuteQuery posts them to
// <site>/_vti_bin/client.svc/ProcessQuery, one query a line as a path of steps from the site (such
// as web/siteGroups/getByName(Members)), and fills the objects from the answer: one JSON value a
// line, the object's properties, the collection's items, the result's value or {"error": message}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;

using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ClientAuthenticationMode { Default, Anonymous }

    /// <summary>
    /// A query that the site answered with an error.
    /// </summary>
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(HttpWebRequest request)
        {
            WebRequest = request;
        }

        public HttpWebRequest WebRequest { get; }

        public WebHeaderCollection RequestHeaders => WebRequest.Headers;
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor executor)
        {
            WebRequestExecutor = executor;
        }

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class ClientContext : IDisposable
    {
        /// <summary>
        /// Queued queries with what fills their answer; they stay queued until an answer comes.
        /// </summary>
        private readonly List<KeyValuePair<string, Action<JToken>>> _queries = new List<KeyValuePair<string, Action<JToken>>>();

        public ClientContext(Uri web_uri)
        {
            Url = web_uri.AbsoluteUri;
            Web = new Web { Context = this, Path = "web" };
        }

        public string Url { get; }

        public Web Web { get; }

        public bool FormDigestHandlingEnabled { get; set; } = true;

        public ClientAuthenticationMode AuthenticationMode { get; set; }

        public ICredentials Credentials { get; set; }

        public void Load<T>(T client_object, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            Queue(client_object.Path, client_object.Fill);
        }

        public IEnumerable<T> LoadQuery<T>(ClientObjectCollection<T> query) where T : ClientObject, new()
        {
            Load(query);
            return query;
        }

        internal ClientResult<T> Result<T>(string path)
        {
            var result = new ClientResult<T>();
            Queue(path, answer => result.Value = answer.ToObject<T>());
            return result;
        }

        private void Queue(string path, Action<JToken> fill)
        {
            _queries.Add(new KeyValuePair<string, Action<JToken>>(path, fill));
        }

        public virtual void ExecuteQuery()
        {
            if (_queries.Count == 0)
            {
                return;
            }

            var request = (HttpWebRequest)System.Net.WebRequest.Create(Url.TrimEnd('/') + "/_vti_bin/client.svc/ProcessQuery");
            request.Method = "POST";
            request.ContentType = "text/plain; charset=utf-8";
            if (AuthenticationMode == ClientAuthenticationMode.Default)
            {
                request.Credentials = Credentials;
            }
            OnExecutingWebRequest(new WebRequestEventArgs(new WebRequestExecutor(request)));

            byte[] body = Encoding.UTF8.GetBytes(string.Join("\n", _queries.Select(query => query.Key)));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            string[] answers;
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                answers = reader.ReadToEnd().Split('\n');
            }

            var queries = _queries.ToArray();
            _queries.Clear();
            for (int i = 0; i < queries.Length; i++)
            {
                JToken answer = JToken.Parse(answers[i]);
                if (answer is JObject error && error["error"] != null)
                {
                    throw new ServerException((string)error["error"]);
                }
                queries[i].Value(answer);
            }
        }

        protected virtual void OnExecutingWebRequest(WebRequestEventArgs args)
        {
        }

        public void Dispose()
        {
            _queries.Clear();
        }
    }

    /// <summary>
    /// An object on the site, reached by its path of steps and filled by Load.
    /// </summary>
    public class ClientObject
    {
        public ClientContext Context { get; internal set; }

        internal string Path { get; set; }

        private JToken Data { get; set; }

        /// <summary>
        /// True once loaded when the site answered null: it holds no such object.
        /// </summary>
        public bool? ServerObjectIsNull { get; private set; }

        internal virtual void Fill(JToken data)
        {
            Data = data;
            ServerObjectIsNull = data.Type == JTokenType.Null;
        }

        internal T Get<T>(string name)
        {
            JToken value = Data?[name] ?? throw new InvalidOperationException($"The property {name} has not been loaded.");
            return value.ToObject<T>();
        }

        /// <summary>
        /// An object one step further, filled at once from the loaded property of that name if any.
        /// </summary>
        internal T Child<T>(string step, string loaded_name = null) where T : ClientObject, new()
        {
            var child = new T { Context = Context, Path = Path + "/" + step };
            if (loaded_name != null && Data?[loaded_name] != null)
            {
                child.Fill(Data[loaded_name]);
            }
            return child;
        }

        internal static string Call(string method, params object[] arguments)
        {
            return method + "(" + string.Join(",", arguments.Select(argument => Uri.EscapeDataString(Convert.ToString(argument, CultureInfo.InvariantCulture)))) + ")";
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject, new()
    {
        private List<T> _items = new List<T>();

        internal Func<T, bool> Filter { get; set; } = item => true;

        internal override void Fill(JToken data)
        {
            base.Fill(data);
            _items = data.Select(item_data =>
            {
                var item = new T { Context = Context };
                item.Fill(item_data);
                return item;
            }).ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.Where(Filter).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Query operators on a collection: the predicate is kept and applied to the loaded items.
    /// </summary>
    public static class ClientObjectQueryableExtension
    {
        public static ClientObjectCollection<T> Where<T>(this ClientObjectCollection<T> collection, Func<T, bool> predicate) where T : ClientObject, new()
        {
            collection.Filter = predicate;
            return collection;
        }

        public static ClientObjectCollection<T> IncludeWithDefaultProperties<T>(this ClientObjectCollection<T> collection, params Expression<Func<T, object>>[] retrievals) where T : ClientObject, new()
        {
            return collection;
        }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    public class Web : ClientObject
    {
        public GroupCollection SiteGroups => Child<GroupCollection>("siteGroups");

        public User EnsureUser(string login_name)
        {
            return Child<User>(Call("ensureUser", login_name));
        }

        public static ClientResult<string> WebUrlFromPageUrlDirect(ClientContext context, Uri page_full_url)
        {
            return context.Result<string>(Call("webUrlFromPageUrl", page_full_url.AbsoluteUri));
        }
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
        public Group GetByName(string name)
        {
            return Child<Group>(Call("getByName", name));
        }
    }

    public class Group : ClientObject
    {
        public int Id => Get<int>("Id");

        public string Title => Get<string>("Title");
    }

    public class User : ClientObject
    {
        public string LoginName => Get<string>("LoginName");

        public string Title => Get<string>("Title");
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    [Flags]
    public enum PrincipalType { None = 0, User = 1, SharePointGroup = 8 }

    public enum PrincipalSource { All }
}

namespace Microsoft.SharePoint.ApplicationPages.ClientPickerQuery
{
    using Microsoft.SharePoint.Client;

    public class ClientPeoplePickerQueryParameters
    {
        public Web Web { get; set; }

        public bool AllowEmailAddresses { get; set; }

        public bool AllowMultipleEntities { get; set; }

        public int MaximumEntitySuggestions { get; set; }

        public string QueryString { get; set; }

        public PrincipalSource PrincipalSource { get; set; }

        public PrincipalType PrincipalType { get; set; }

        public bool Required { get; set; }

        /// <summary>
        /// The id of the site group to search within; 0 searches the whole site.
        /// </summary>
        public int SharePointGroupID { get; set; }
    }

    public static class ClientPeoplePickerWebServiceInterface
    {
        /// <summary>
        /// Gives the matching members as JSON text once the query has run.
        /// </summary>
        public static ClientResult<string> ClientPeoplePickerSearchUser(ClientContext context, ClientPeoplePickerQueryParameters parameters)
        {
            return context.Result<string>(ClientObject.Call("clientPeoplePickerSearchUser", parameters.QueryString, (int)parameters.PrincipalType, parameters.MaximumEntitySuggestions, parameters.SharePointGroupID));
        }
    }
}

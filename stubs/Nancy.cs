// Stand-in for Nancy (namespaces Nancy, Nancy.ModelBinding, Nancy.Hosting.Self) on HttpListener: only what
// the program calls. The host builds one module per request, routes by method and path (without regard to
// case), answers with what the route returns and runs the module's After pipeline on every response.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace Nancy
{
    public class Request
    {
        public string Method { get; internal set; }
        public string Path { get; internal set; }
        public string ContentType { get; internal set; }
        public string Body { get; internal set; }
        public NameValueCollection Form { get; internal set; }
        public RequestHeaders Headers { get; internal set; }
    }

    public class RequestHeaders
    {
        private readonly NameValueCollection headers;

        internal RequestHeaders(NameValueCollection headers)
        {
            this.headers = headers;
        }

        public IEnumerable<string> this[string name] => headers.GetValues(name) ?? new string[0];
    }

    public class Response
    {
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; } = "text/html";
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public string Contents { get; set; } = "";

        public static implicit operator Response(string contents)
        {
            return new Response { Contents = contents };
        }
    }

    public static class ResponseExtensions
    {
        public static Response WithHeader(this Response response, string header, string value)
        {
            response.Headers[header] = value;
            return response;
        }
    }

    public class NancyContext
    {
        public Request Request { get; internal set; }
        public Response Response { get; set; }
    }

    public class AfterPipeline
    {
        internal List<Action<NancyContext>> Items { get; } = new List<Action<NancyContext>>();

        public void AddItemToEndOfPipeline(Action<NancyContext> item)
        {
            Items.Add(item);
        }
    }

    public abstract class NancyModule
    {
        internal List<Tuple<string, string, Func<dynamic, object>>> Routes { get; } = new List<Tuple<string, string, Func<dynamic, object>>>();

        public AfterPipeline After { get; } = new AfterPipeline();

        public NancyContext Context { get; internal set; }

        public Request Request => Context.Request;

        public void Get(string path, Func<dynamic, object> action)
        {
            Routes.Add(Tuple.Create("GET", path, action));
        }

        public void Post(string path, Func<dynamic, object> action)
        {
            Routes.Add(Tuple.Create("POST", path, action));
        }
    }
}

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        /// <summary>Fills T from a JSON body, or its string properties from the form fields of the same name.</summary>
        public static T Bind<T>(this NancyModule module) where T : new()
        {
            var request = module.Request;
            if ((request.ContentType ?? "").Contains("json"))
            {
                return JsonConvert.DeserializeObject<T>(request.Body);
            }
            var model = new T();
            // This stub fills only writable string properties, and only from form fields. Nancy's
            // default binder also converts other property types and reads query and route values.
            foreach (var property in typeof(T).GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite))
            {
                string key = request.Form.AllKeys.FirstOrDefault(k => string.Equals(k, property.Name, StringComparison.OrdinalIgnoreCase));
                if (key != null)
                {
                    property.SetValue(model, request.Form[key]);
                }
            }
            return model;
        }
    }
}

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<Type> modules;

        public NancyHost(params Uri[] baseUris)
        {
            foreach (var uri in baseUris)
            {
                listener.Prefixes.Add(uri.ToString().TrimEnd('/') + "/");
            }
            modules = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes)
                .Where(t => t.IsSubclassOf(typeof(NancyModule)) && !t.IsAbstract).ToList();
        }

        private static IEnumerable<Type> LoadableTypes(System.Reflection.Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
        }

        public void Dispose()
        {
            Stop();
            listener.Close();
        }

        private void Handle(HttpListenerContext http)
        {
            string body;
            using (var reader = new StreamReader(http.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var request = new Request
            {
                Method = http.Request.HttpMethod,
                Path = http.Request.Url.AbsolutePath,
                ContentType = http.Request.ContentType,
                Body = body,
                Headers = new RequestHeaders(http.Request.Headers),
                Form = (http.Request.ContentType ?? "").Contains("application/x-www-form-urlencoded") ? HttpUtility.ParseQueryString(body) : new NameValueCollection()
            };
            var context = new NancyContext { Request = request, Response = new Response { StatusCode = 404, Contents = "" } };

            foreach (var type in modules)
            {
                var module = (NancyModule)Activator.CreateInstance(type);
                // Paths match only as whole literal text without regard to case, so "/sign/{id}"
                // matches only that exact text. Nancy would treat it as a template capturing id.
                var route = module.Routes.FirstOrDefault(r => r.Item1 == request.Method && string.Equals(r.Item2, request.Path, StringComparison.OrdinalIgnoreCase));
                if (route == null)
                {
                    continue;
                }
                module.Context = context;
                // The route always receives an empty ExpandoObject, where Nancy passes the
                // captured route parameters. An exception from the route is not caught here, while
                // Nancy answers such a request with status 500.
                object result = route.Item3(new ExpandoObject());
                context.Response = result as Response ?? (Response)Convert.ToString(result);
                module.After.Items.ForEach(item => item(context));
                break;
            }

            var response = context.Response;
            http.Response.StatusCode = response.StatusCode;
            http.Response.ContentType = response.ContentType;
            foreach (var header in response.Headers)
            {
                http.Response.Headers[header.Key] = header.Value;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(response.Contents);
            http.Response.ContentLength64 = bytes.Length;
            http.Response.OutputStream.Write(bytes, 0, bytes.Length);
            http.Response.Close();
        }
    }
}

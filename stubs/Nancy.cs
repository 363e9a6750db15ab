// Stand-in for Nancy 1.x and OWIN/Katana (not served by NuGet here): only the members HCCAPI calls,
// serving its modules over HttpListener. It is compiled into the HCCAPI assembly.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Nancy.Bootstrapper;
using Nancy.Json;
using Nancy.Responses.Negotiation;
using Nancy.TinyIoc;
using Newtonsoft.Json;
using Owin;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        Unauthorized = 401,
        NotFound = 404,
        NotAcceptable = 406,
        InternalServerError = 500
    }

    public class Response
    {
        public HttpStatusCode StatusCode = HttpStatusCode.OK;
        /// <summary>
        /// Content types default to text/plain in this stub, so a string returned by a route goes
        /// out as plain text; Nancy's Response defaults to text/html.
        /// </summary>
        public string ContentType = "text/plain; charset=utf-8";
        public string Contents = "";

        public static implicit operator Response(string contents)
        {
            return new Response { Contents = contents };
        }
    }

    public class RequestHeaders
    {
        private readonly WebHeaderCollection headers;

        internal RequestHeaders(WebHeaderCollection headers)
        {
            this.headers = headers;
        }

        public IEnumerable<string> this[string name]
        {
            get { return headers.GetValues(name) ?? new string[0]; }
        }
    }

    public class RequestStream : MemoryStream
    {
        internal RequestStream(Stream body)
        {
            body.CopyTo(this);
            Position = 0;
        }

        public string AsString()
        {
            return Encoding.UTF8.GetString(ToArray());
        }
    }

    public class Request
    {
        public RequestHeaders Headers;
        public RequestStream Body;
        public string UserHostAddress;
    }

    public class RouteBuilder
    {
        internal readonly List<KeyValuePair<string, Func<dynamic, dynamic>>> Routes = new List<KeyValuePair<string, Func<dynamic, dynamic>>>();

        public Func<dynamic, dynamic> this[string path]
        {
            set { Routes.Add(new KeyValuePair<string, Func<dynamic, dynamic>>(path, value)); }
        }
    }

    public class NancyModule
    {
        public readonly RouteBuilder Get = new RouteBuilder();
        public readonly RouteBuilder Post = new RouteBuilder();
        public Request Request;
    }

    public class DefaultNancyBootstrapper
    {
        protected virtual NancyInternalConfiguration InternalConfiguration
        {
            get { return new NancyInternalConfiguration(); }
        }

        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        internal NancyInternalConfiguration Initialise()
        {
            var container = new TinyIoCContainer();
            ConfigureApplicationContainer(container);
            // The pipelines argument is null here, so a startup that adds hooks to it throws.
            // Nancy passes the application's pipelines instead.
            ApplicationStartup(container, null);
            return InternalConfiguration;
        }
    }

    internal class NancyEngine
    {
        private readonly Type[] modules;
        private readonly bool json;

        internal NancyEngine(Type[] modules, bool json)
        {
            this.modules = modules;
            this.json = json;
        }

        internal void Handle(HttpListenerContext context)
        {
            Response response;
            try
            {
                response = Dispatch(context.Request);
            }
            catch (Exception)
            {
                // Any exception from a route gives a 500 with an empty body here, where Nancy
                // renders its error page.
                response = new Response { StatusCode = HttpStatusCode.InternalServerError };
            }
            byte[] body = Encoding.UTF8.GetBytes(response.Contents ?? "");
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = response.ContentType;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private Response Dispatch(HttpListenerRequest httpRequest)
        {
            string[] path = httpRequest.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var request = new Request
            {
                Headers = new RequestHeaders((WebHeaderCollection)httpRequest.Headers),
                Body = new RequestStream(httpRequest.InputStream),
                UserHostAddress = httpRequest.RemoteEndPoint.Address.ToString()
            };
            bool get = httpRequest.HttpMethod == "GET";
            // Methods other than GET and POST get 404 here. Nancy answers HEAD from GET routes and
            // gives 405 when a path matches under another method.
            foreach (Type type in get || httpRequest.HttpMethod == "POST" ? modules : new Type[0])
            {
                // Modules are created with Activator, so they need a parameterless constructor and
                // get nothing from the container. Nancy builds modules through TinyIoC.
                var module = (NancyModule)Activator.CreateInstance(type);
                foreach (var route in (get ? module.Get : module.Post).Routes)
                {
                    var parameters = Match(route.Key, path);
                    if (parameters != null)
                    {
                        module.Request = request;
                        return ToResponse(route.Value(parameters));
                    }
                }
            }
            return new Response { StatusCode = HttpStatusCode.NotFound };
        }

        private static ExpandoObject Match(string template, string[] path)
        {
            string[] segments = template.Trim('/').Split('/');
            if (segments.Length != path.Length)
            {
                return null;
            }
            var parameters = new ExpandoObject();
            for (int i = 0; i < segments.Length; i++)
            {
                if (segments[i].StartsWith("{") && segments[i].EndsWith("}"))
                {
                    ((IDictionary<string, object>)parameters)[segments[i].Trim('{', '}')] = path[i];
                }
                else if (!string.Equals(segments[i], path[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return parameters;
        }

        private Response ToResponse(object result)
        {
            if (result == null || result is Response)
            {
                return (Response)result ?? new Response();
            }
            if (result is HttpStatusCode)
            {
                return new Response { StatusCode = (HttpStatusCode)result };
            }
            if (result is string)
            {
                return (string)result;
            }
            if (!json)
            {
                return new Response { StatusCode = HttpStatusCode.NotAcceptable };
            }
            string contents = JsonConvert.SerializeObject(result);
            if (contents.Length > JsonSettings.MaxJsonLength)
            {
                throw new InvalidOperationException("JSON longer than JsonSettings.MaxJsonLength");
            }
            return new Response { Contents = contents, ContentType = "application/json; charset=utf-8" };
        }
    }
}

namespace Nancy.Extensions
{
    // AsString is a member of Nancy.RequestStream in this stand-in; the namespace is kept for the imports.
}

namespace Nancy.Json
{
    public static class JsonSettings
    {
        public static int MaxJsonLength = 102400;
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
    }

    public class NancyInternalConfiguration
    {
        public List<Type> ResponseProcessors = new List<Type> { typeof(JsonProcessor) };

        public static NancyInternalConfiguration WithOverrides(Action<NancyInternalConfiguration> builder)
        {
            var configuration = new NancyInternalConfiguration();
            builder(configuration);
            return configuration;
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    public class JsonProcessor
    {
    }
}

namespace Nancy.TinyIoc
{
    public class TinyIoCContainer
    {
        private readonly Dictionary<Type, Func<TinyIoCContainer, object, object>> factories = new Dictionary<Type, Func<TinyIoCContainer, object, object>>();

        public void Register(Type registerType, Func<TinyIoCContainer, object, object> factory)
        {
            // Registrations are only stored in this stub; nothing ever resolves them, unlike
            // TinyIoC, which injects registered types.
            factories[registerType] = factory;
        }
    }
}

namespace Nancy.Owin
{
    public static class AppBuilderExtensions
    {
        // Runs the application's bootstrapper and serves every non-abstract NancyModule of the application.
        public static IAppBuilder UseNancy(this IAppBuilder app)
        {
            // Only the assembly that holds NancyModule is scanned, and the first bootstrapper
            // subclass found is used; Nancy scans the loaded assemblies.
            Type[] types = typeof(NancyModule).Assembly.GetTypes();
            Type bootstrapperType = types.FirstOrDefault(t => t.IsSubclassOf(typeof(DefaultNancyBootstrapper)) && !t.IsAbstract) ?? typeof(DefaultNancyBootstrapper);
            var configuration = ((DefaultNancyBootstrapper)Activator.CreateInstance(bootstrapperType)).Initialise();
            Type[] modules = types.Where(t => typeof(NancyModule).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
            var engine = new NancyEngine(modules, configuration.ResponseProcessors.Contains(typeof(JsonProcessor)));
            app.Use(engine.Handle);
            return app;
        }
    }
}

namespace Owin
{
    public interface IAppBuilder
    {
        void Use(Action<HttpListenerContext> handler);
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        private class AppBuilder : IAppBuilder
        {
            internal Action<HttpListenerContext> Handler;

            public void Use(Action<HttpListenerContext> handler)
            {
                // Each call to Use replaces the handler, so only the last one serves requests. In
                // OWIN, Use chains middleware instead.
                Handler = handler;
            }
        }

        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            ((dynamic)Activator.CreateInstance<TStartup>()).Configuration(app);
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            try
                            {
                                app.Handler(context);
                            }
                            catch (Exception)
                            {
                                // the client went away, or the listener answered it already
                            }
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}

// Stand-in for the UC client's web server extensibility (not to be had): a working HTTP/1.1 and WebSocket server on localhost
// that serves registered controllers and WebSocket routes (on a TcpListener: HttpListener refuses a POST without a body with 411).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using UC.Common.Attributes;
using UC.Common.Exceptions;

namespace UC.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class WebApiRouteAttribute : Attribute
    {
        public WebApiRouteAttribute(string pattern, params string[] methods)
        {
            Pattern = pattern;
            Methods = methods;
        }

        public string Pattern { get; }
        public string[] Methods { get; }
    }
}

namespace UC.Common.Extensibility.WebServer
{
    public interface IWebServerExtensibility
    {
        void RegisterController(WebApiController controller);
        void UnregisterController(WebApiController controller);
        void RegisterWebsocketRoute(string route, IWebSocketHandler handler);
        void UnregisterWebsocketRoute(string route);
    }

    public interface IWebSocketHandler
    {
        Task HandleClientConnected(PreparedWsRequest preparedWsRequest);
        Task HandleMessage(PreparedWsRequest preparedWsRequest);
        event EventHandler<PreparedWsResponse> Send;
    }

    public record PreparedWsRequest(string ContextId, string Path);

    public record PreparedWsResponse(string RecipientId, byte[] Message);

    public class PreparedHttpRequest
    {
        private readonly string _body;

        public PreparedHttpRequest(string method, Uri uri, Dictionary<string, string> headers, string body)
        {
            Method = method;
            Uri = uri;
            Headers = headers;
            _body = body;
        }

        public string Method { get; }
        public Uri Uri { get; }
        public string Path => Uri.AbsolutePath;
        public Dictionary<string, string> Headers { get; }

        public NameValueCollection GetBodyAsFormData() => HttpUtility.ParseQueryString(_body);
    }

    public class PreparedHttpResponse
    {
        public HttpStatusCode StatusCode { get; private init; }
        public string Body { get; private init; }
        public string ContentType { get; private init; }

        public static PreparedHttpResponse Empty(HttpStatusCode statusCode) => new PreparedHttpResponse { StatusCode = statusCode };

        public static PreparedHttpResponse Text(HttpStatusCode statusCode, string text) =>
            new PreparedHttpResponse { StatusCode = statusCode, Body = text, ContentType = "text/plain" };

        public static PreparedHttpResponse Json(object value, HttpStatusCode statusCode, JsonSerializerSettings settings = null) =>
            new PreparedHttpResponse { StatusCode = statusCode, Body = JsonConvert.SerializeObject(value, settings), ContentType = "application/json" };
    }

    public abstract class WebApiController
    {
        protected WebApiController(string baseRoute) => BaseRoute = baseRoute.Trim('/');

        public string BaseRoute { get; }

        protected virtual Task<PreparedHttpResponse> OnBeforeRequest(PreparedHttpRequest request) => Task.FromResult<PreparedHttpResponse>(null);

        internal async Task<PreparedHttpResponse> Handle(PreparedHttpRequest request, string rest)
        {
            var before = await OnBeforeRequest(request);
            if (before != null)
            {
                return before;
            }

            var method = GetType().GetMethods().FirstOrDefault(m => m.GetCustomAttribute<WebApiRouteAttribute>() is { } route &&
                Regex.IsMatch(rest, "^(?:" + route.Pattern + ")", RegexOptions.IgnoreCase) &&
                route.Methods.Contains(request.Method, StringComparer.OrdinalIgnoreCase));
            if (method == null)
            {
                return PreparedHttpResponse.Empty(HttpStatusCode.NotFound);
            }

            var result = method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, new object[] { request }, null);
            return result is Task<PreparedHttpResponse> task ? await task : (PreparedHttpResponse)result;
        }
    }

    public class LocalhostWebServer : IWebServerExtensibility, IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<WebApiController> _controllers = new List<WebApiController>();
        private readonly ConcurrentDictionary<string, (IWebSocketHandler Handler, EventHandler<PreparedWsResponse> Send)> _wsRoutes =
            new ConcurrentDictionary<string, (IWebSocketHandler, EventHandler<PreparedWsResponse>)>();
        private readonly ConcurrentDictionary<string, (string Route, WebSocket Socket)> _clients =
            new ConcurrentDictionary<string, (string, WebSocket)>();

        public LocalhostWebServer(int port) => _listener = new TcpListener(IPAddress.Loopback, port);

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public void Dispose() => _listener.Stop();

        public void RegisterController(WebApiController controller)
        {
            lock (_controllers)
            {
                _controllers.Add(controller);
            }
        }

        public void UnregisterController(WebApiController controller)
        {
            lock (_controllers)
            {
                _controllers.Remove(controller);
            }
        }

        public void RegisterWebsocketRoute(string route, IWebSocketHandler handler)
        {
            var prefix = route.TrimEnd('*');
            EventHandler<PreparedWsResponse> send = (_, response) => SendToClients(prefix, response);
            _wsRoutes[prefix] = (handler, send);
            handler.Send += send;
        }

        public void UnregisterWebsocketRoute(string route)
        {
            var prefix = route.TrimEnd('*');
            if (_wsRoutes.TryRemove(prefix, out var registered))
            {
                registered.Handler.Send -= registered.Send;
                foreach (var client in _clients.Values.Where(c => c.Route == prefix))
                {
                    client.Socket.Abort();
                }
            }
        }

        private void SendToClients(string prefix, PreparedWsResponse response)
        {
            foreach (var (id, client) in _clients)
            {
                if (client.Route == prefix && (response.RecipientId == null || response.RecipientId == id) && client.Socket.State == WebSocketState.Open)
                {
                    lock (client.Socket)
                    {
                        client.Socket.SendAsync(response.Message, WebSocketMessageType.Text, true, default).GetAwaiter().GetResult();
                    }
                }
            }
        }

        private async Task Serve(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await stream.ReadAsync(one) == 1)
            {
                head.Append((char)one[0]);
            }

            var lines = head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            var requestLine = lines[0].Split(' ');
            var headers = lines.Skip(1).Select(l => l.Split(':', 2)).ToDictionary(h => h[0].Trim(), h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);
            var uri = new Uri("http://" + headers.GetValueOrDefault("Host", "localhost") + requestLine[1]);

            if (headers.GetValueOrDefault("Upgrade")?.Equals("websocket", StringComparison.OrdinalIgnoreCase) == true)
            {
                await ServeWebSocket(stream, uri.AbsolutePath, headers["Sec-WebSocket-Key"]);
                return;
            }

            var body = new byte[int.Parse(headers.GetValueOrDefault("Content-Length", "0"))];
            await stream.ReadExactlyAsync(body);
            var response = await Respond(new PreparedHttpRequest(requestLine[0], uri, headers, Encoding.UTF8.GetString(body)));

            var content = Encoding.UTF8.GetBytes(response.Body ?? string.Empty);
            var type = response.Body == null ? string.Empty : $"Content-Type: {response.ContentType}; charset=utf-8\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {(int)response.StatusCode} {response.StatusCode}\r\n{type}Content-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(content);
        }

        private async Task<PreparedHttpResponse> Respond(PreparedHttpRequest request)
        {
            var path = request.Path.TrimStart('/');
            WebApiController controller;
            lock (_controllers)
            {
                controller = _controllers.FirstOrDefault(c => path.StartsWith(c.BaseRoute + "/", StringComparison.OrdinalIgnoreCase));
            }

            try
            {
                return controller == null
                    ? PreparedHttpResponse.Empty(HttpStatusCode.NotFound)
                    : await controller.Handle(request, path.Substring(controller.BaseRoute.Length + 1));
            }
            catch (HttpResponseException e)
            {
                return PreparedHttpResponse.Text(e.StatusCode, e.Message);
            }
            catch (Exception e)
            {
                return PreparedHttpResponse.Text(HttpStatusCode.InternalServerError, e.Message);
            }
        }

        private async Task ServeWebSocket(NetworkStream stream, string path, string key)
        {
            var route = _wsRoutes.FirstOrDefault(r => path.StartsWith(r.Key, StringComparison.OrdinalIgnoreCase));
            var request = new PreparedWsRequest(Guid.NewGuid().ToString("N"), path);
            try
            {
                await (route.Value.Handler ?? throw new KeyNotFoundException()).HandleClientConnected(request);
            }
            catch (Exception)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(route.Key == null ? "404 NotFound" : "403 Forbidden")}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return;
            }

            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            using var socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
            lock (socket)
            {
                _clients[request.ContextId] = (route.Key, socket);
                stream.Write(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            }

            try
            {
                var buffer = new byte[4096];
                while ((await socket.ReceiveAsync(buffer, default)).MessageType != WebSocketMessageType.Close)
                {
                    await route.Value.Handler.HandleMessage(request);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _clients.TryRemove(request.ContextId, out _);
            }
        }
    }
}

// Stand-in of the vendor's desktop app: the WebSocket server at ws://localhost:8080/ws that the add-in connects to.
// It records the messages the add-in sends and sends it requests; tests use it in-process as the add-in's peer.
namespace DesktopApp;

using System.Collections.Specialized;
using System.Text.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

public class DesktopAppServer : IDisposable
{
    private readonly WebSocketServer server;
    private readonly object gate = new object();
    private readonly List<string> messages = new List<string>();
    private Session session;

    public DesktopAppServer(string url = "ws://localhost:8080")
    {
        server = new WebSocketServer(url);
        server.Log.Output = (data, file) => { }; // websocket-sharp logs a harmless error on Stop with a client connected
        server.AddWebSocketService<Session>("/ws", s => s.Owner = this);
    }

    /// <summary>The request headers of the last connection.</summary>
    public NameValueCollection Headers { get; private set; } = new NameValueCollection();

    public void Start() => server.Start();

    public void Stop()
    {
        if (server.IsListening)
            server.Stop();
    }

    public void Dispose() => Stop();

    /// <summary>Takes the first received message that matches (any if match is null), waiting for it up to the timeout; null if none came.</summary>
    public string WaitForMessage(Func<string, bool> match, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        lock (gate)
        {
            while (true)
            {
                var i = messages.FindIndex(m => match == null || match(m));
                if (i >= 0)
                {
                    var message = messages[i];
                    messages.RemoveAt(i);
                    return message;
                }
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return null;
                Monitor.Wait(gate, left);
            }
        }
    }

    /// <summary>Sends a request to the connected client and returns its id.</summary>
    public Guid Send(string messageTypeId, string payloadJson)
    {
        var id = Guid.NewGuid();
        var text = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["id"] = id,
            ["message_type_id"] = Guid.Parse(messageTypeId),
            ["payload"] = payloadJson,
        });
        Session current;
        lock (gate) current = session;
        if (current == null)
            throw new InvalidOperationException("No client is connected.");
        current.SendText(text);
        return id;
    }

    private class Session : WebSocketBehavior
    {
        public DesktopAppServer Owner;

        public void SendText(string text) => Send(text);

        protected override void OnOpen()
        {
            var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            headers.Add(Context.Headers);
            lock (Owner.gate)
            {
                Owner.Headers = headers;
                Owner.session = this;
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            Console.Out.WriteLine(e.Data);
            lock (Owner.gate)
            {
                Owner.messages.Add(e.Data);
                Monitor.PulseAll(Owner.gate);
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            lock (Owner.gate)
            {
                if (Owner.session == this)
                    Owner.session = null;
            }
        }
    }
}

// Stand-in for a Synergis Cloud Link unit (the server that commands readers and doors; not rebuilt here).
// A plain HTTPS server on 127.0.0.1 (self-signed certificate made at start) answering what
// Torvinix.RIOAPIHelper.RIOHelper sends: /Login with the .AUTHENTICATION cookie, channel PUT/DELETE,
// /Update messages, StartSession and the long poll. It keeps the channels it was given and decides
// online card swipes from the granted card list it was started with.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CloudLink
{
    /// <summary>One interface (device) of a channel, as last PUT, with what the unit was told about it.</summary>
    public class InterfaceState
    {
        public string Address, Manufacturer, ModelName, Description;
        public List<string> Inputs, Outputs, Readers;
        public bool Connected;
        public ConcurrentDictionary<string, string> InputStates { get; } = new ConcurrentDictionary<string, string>();
        public ConcurrentQueue<CardSwipe> Swipes { get; } = new ConcurrentQueue<CardSwipe>();
    }

    /// <summary>A card swipe received: online (the unit decided) or offline (the device decided).</summary>
    public class CardSwipe
    {
        public string Reader, BitCount, CardCode, Timestamp, Granted;
        public bool Online;
    }

    public class ChannelState
    {
        public string Name;
        public IReadOnlyDictionary<string, InterfaceState> Interfaces = new Dictionary<string, InterfaceState>();
        internal readonly System.Threading.Channels.Channel<string> Answers = System.Threading.Channels.Channel.CreateUnbounded<string>();
    }

    public record ServedRequest(string Method, string Path, string Body, int Status, string Answer);

    public sealed class CloudLinkUnit : IAsyncDisposable
    {
        private readonly string user, password;
        private readonly HashSet<string> grantedCards;
        private readonly int requestedPort;
        private readonly TimeSpan pollHold;
        private readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();
        private WebApplication app;
        private int sessions;

        public ConcurrentDictionary<string, ChannelState> Channels { get; } = new ConcurrentDictionary<string, ChannelState>(StringComparer.OrdinalIgnoreCase);
        public ConcurrentQueue<ServedRequest> Requests { get; } = new ConcurrentQueue<ServedRequest>();
        public int Port { get; private set; }
        public bool LogToConsole { get; set; } = true;

        /// <param name="port">0 picks a free loopback port (read it from Port after StartAsync).</param>
        /// <param name="pollHold">How long an idle long poll is held before answering &lt;Response/&gt; (default 5 s).</param>
        public CloudLinkUnit(string user, string password, IEnumerable<string> grantedCards, int port = 0, TimeSpan? pollHold = null)
        {
            this.user = user;
            this.password = password;
            this.grantedCards = new HashSet<string>(grantedCards ?? Enumerable.Empty<string>());
            requestedPort = port;
            this.pollHold = pollHold ?? TimeSpan.FromSeconds(5);
        }

        public async Task StartAsync()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            X509Certificate2 certificate = CreateCertificate();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, requestedPort, l => l.UseHttps(certificate)));
            app = builder.Build();
            app.Run(Serve);
            await app.StartAsync();
            Port = new Uri(app.Urls.First()).Port;
        }

        public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            if (app != null)
            {
                await app.StopAsync();
                await app.DisposeAsync();
                app = null;
            }
        }

        private static X509Certificate2 CreateCertificate()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        private async Task Serve(HttpContext ctx)
        {
            string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            string path = ctx.Request.Path.Value ?? "";
            (int status, string answer) = await Answer(ctx, ctx.Request.Method, path, body);
            Requests.Enqueue(new ServedRequest(ctx.Request.Method, path, body, status, answer));
            if (LogToConsole)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} CloudLink {ctx.Request.Method} {path} [{body.Length} bytes] -> {status} {answer}");
            }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = path == "/Login" ? "text/plain" : "application/xml";
            try
            {
                await ctx.Response.WriteAsync(answer);
            }
            catch (Exception) when (ctx.RequestAborted.IsCancellationRequested)
            {
            }
        }

        private async Task<(int, string)> Answer(HttpContext ctx, string method, string path, string body)
        {
            if (method == "POST" && path == "/Login")
            {
                var form = HttpUtility.ParseQueryString(body);
                if (form["username"] != user || form["password"] != password)
                {
                    return (200, "Invalid username or password");
                }
                string issued = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                tokens[issued] = true;
                ctx.Response.Cookies.Append(".AUTHENTICATION", issued, new CookieOptions { Path = "/" });
                return (200, "Login successful");
            }
            string[] seg = path.Trim('/').Split('/');
            if (seg.Length < 2 || seg[0] != "ExternalIntegrations")
            {
                return (404, "<Response>Not found</Response>");
            }
            string token = ctx.Request.Cookies[".AUTHENTICATION"];
            if (token == null || !tokens.ContainsKey(token))
            {
                return (401, "<Response>Not authenticated</Response>");
            }
            // Re-sent on every answer: clients that read the cookie from each response find it there.
            ctx.Response.Cookies.Append(".AUTHENTICATION", token, new CookieOptions { Path = "/" });
            string name = seg[1];
            string rest = method + " " + string.Join("/", seg.Skip(2));
            if (rest == "PUT ")
            {
                return PutChannel(name, body);
            }
            if (!Channels.TryGetValue(name, out ChannelState channel))
            {
                return (404, "<Response>Unknown channel</Response>");
            }
            if (rest == "DELETE ")
            {
                Channels.TryRemove(name, out _);
                return (200, "<Response>true</Response>");
            }
            if (rest == "POST Update")
            {
                return Update(channel, body);
            }
            if (rest == "GET Events/StartSession")
            {
                int id = Interlocked.Increment(ref sessions);
                string events = "/ExternalIntegrations/" + Uri.EscapeDataString(channel.Name) + "/Events/";
                return (200, "<Response><LongPollUri>" + events + "Poll/" + id + "</LongPollUri><HangupUri>" + events + "Hangup/" + id + "</HangupUri></Response>");
            }
            if (seg.Length == 5 && rest.StartsWith("GET Events/Poll/"))
            {
                using var hold = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
                hold.CancelAfter(pollHold);
                try
                {
                    return (200, "<Response>" + await channel.Answers.Reader.ReadAsync(hold.Token) + "</Response>");
                }
                catch (OperationCanceledException)
                {
                    return (200, "<Response/>");
                }
            }
            return (404, "<Response>Not found</Response>");
        }

        private (int, string) PutChannel(string name, string body)
        {
            if (!body.Contains("<RioBus>"))
            {
                return (400, "<Response>Expected a RioBus</Response>");
            }
            ChannelState channel = Channels.GetOrAdd(name, n => new ChannelState { Name = n });
            var interfaces = new Dictionary<string, InterfaceState>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(body, "<CustomInterface>(.*?)</CustomInterface>", RegexOptions.Singleline))
            {
                string xml = m.Groups[1].Value;
                string address = Field(xml, "Address") ?? "";
                // An interface that stays keeps its connected flag, input states and swipes.
                InterfaceState state = channel.Interfaces.TryGetValue(address, out InterfaceState old) ? old : new InterfaceState();
                state.Address = address;
                state.Manufacturer = Field(xml, "Manufacturer");
                state.ModelName = Field(xml, "ModelName");
                state.Description = Field(xml, "Description");
                state.Inputs = Labels(xml, "InputLabels");
                state.Outputs = Labels(xml, "OutputLabels");
                state.Readers = Labels(xml, "ReaderLabels");
                interfaces[address] = state;
            }
            channel.Interfaces = interfaces;
            return (200, "<Response>/ExternalIntegrations/" + name + "/</Response>");
        }

        private (int, string) Update(ChannelState channel, string body)
        {
            string kind = Regex.Match(body, @"<BusUpdate>\s*<(\w+)").Groups[1].Value;
            string address = Field(body, "Interface");
            if (address == null || !channel.Interfaces.TryGetValue(address, out InterfaceState iface))
            {
                return (404, "<Response>Unknown interface</Response>");
            }
            switch (kind)
            {
                case "SetConnected":
                    iface.Connected = string.Equals(Field(body, "IsConnected"), "True", StringComparison.OrdinalIgnoreCase);
                    break;
                case "InputStatusUpdate":
                    iface.InputStates[Field(body, "Input") ?? ""] = Regex.Match(body, @"<State>\s*<([^\s/>]+)").Groups[1].Value;
                    break;
                case "OfflineDecision":
                    iface.Swipes.Enqueue(new CardSwipe { Reader = Field(body, "Reader"), Timestamp = Field(body, "Timestamp"), BitCount = Field(body, "BitCount"), CardCode = Field(body, "CardCode"), Granted = Field(body, "Granted") });
                    break;
                case "CardSwipe":
                    string reader = Field(body, "Reader"), code = Field(body, "CardCode");
                    bool granted = code != null && grantedCards.Contains(code);
                    iface.Swipes.Enqueue(new CardSwipe { Reader = reader, BitCount = Field(body, "BitCount"), CardCode = code, Granted = granted ? "True" : "False", Online = true });
                    // The decision goes back on the channel's next long poll: reader feedback, and a pulse on the first output when granted.
                    string answer = "<BusMessage><Reader><Interface>" + Xml(iface.Address) + "</Interface><Reader>" + Xml(reader) + "</Reader><Command>"
                        + (granted ? "<GrantedFeedback />" : "<DeniedFeedback />") + "</Command></Reader></BusMessage>";
                    if (granted && iface.Outputs.Count > 0)
                    {
                        answer += "<BusMessage><Output><Interface>" + Xml(iface.Address) + "</Interface><Output>" + Xml(iface.Outputs[0])
                            + "</Output><Command><Pulse><Duration>PT5S</Duration></Pulse></Command></Output></BusMessage>";
                    }
                    channel.Answers.Writer.TryWrite(answer);
                    break;
                default:
                    return (400, "<Response>Unknown update</Response>");
            }
            return (200, "<Response>OK</Response>");
        }

        // Lenient reading: labels may hold raw '<' or '&', so no XML parser is used on request bodies.
        private static string Field(string xml, string tag)
        {
            Match m = Regex.Match(xml, "<" + tag + ">(.*?)</" + tag + ">", RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        private static List<string> Labels(string xml, string tag)
        {
            Match list = Regex.Match(xml, "<" + tag + ">(.*?)</" + tag + ">", RegexOptions.Singleline);
            return Regex.Matches(list.Groups[1].Value, "<String>(.*?)</String>", RegexOptions.Singleline).Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
        }

        private static string Xml(string text) => System.Security.SecurityElement.Escape(text ?? "");
    }
}

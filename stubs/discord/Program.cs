// Stand-in for Discord's service (its gateway and REST API), NOT the real service: a small local program
// so that the selbevex Discord bot (005_Solids/src/Engines/DiscordManager.cs, on Discord.Net) can run and be
// tested on this machine. It speaks only as much of Discord's protocol as the bot's calls need:
//   gateway (JSON text frames): hello, identify -> ready (+ one guild with its text channels), heartbeat/ack,
//     resume -> invalid session, MESSAGE_CREATE dispatch (honouring the GUILD_MESSAGES, DIRECT_MESSAGES and
//     MESSAGE_CONTENT intents the way Discord does);
//   REST (/api/v10/): current user, send a message, send a file (multipart), create a DM channel, get a channel.
// It keeps everything posted (in memory; attachments also in DATA_FOLDER if one is given).
//
// Start:  dotnet run --project stubs/discord -- --urls http://127.0.0.1:PORT [DATA_FOLDER]
// Point the game at it (settings file): DiscordApiUrl = http://127.0.0.1:PORT/api/v10/,
//   DiscordGatewayUrl = ws://127.0.0.1:PORT/gateway, DiscordBotToken = any token of Discord's form
//   (e.g. NjAyMDAwMDAwMDAwMDAwMDAx.stand.in : Discord.Net checks the form; the first part is the bot id in base64).
//
// Calls for tests:
//   POST /test/post      JSON {"channel":"602666529963769856","username":"alice","discriminator":"1234","content":"!register ABCDEF"}
//                        posts a message as that user (a DM channel id from /test/messages works too) and dispatches it
//   GET  /test/messages[?channel=ID]   everything posted (oldest first), with attachments
//   GET  /test/attachments/{id}/{filename}   an attachment's bytes
//   GET  /test/status    whether a bot is connected (identified) and with which intents

using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var hostArgs = new List<string>();
var dataFolder = StandInArguments.Parse(args, hostArgs);
if (dataFolder != null) { dataFolder = Path.GetFullPath(dataFolder); Directory.CreateDirectory(dataFolder); }

var d = new Discord(dataFolder);
var builder = WebApplication.CreateBuilder(hostArgs.ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Discord stand-in ready on " + string.Join(", ", app.Urls)));
app.UseWebSockets();

// ---- gateway: any WebSocket request ----
app.Use(async (ctx, next) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { await next(); return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var s = new Session(ws, d, $"ws://{ctx.Request.Host}/gateway");
    await s.Run(ctx.RequestAborted);
});

IResult J(JsonNode n, int status = 200) => Results.Text(n?.ToJsonString() ?? "null", "application/json", Encoding.UTF8, status);
IResult NotFound(string what) => J(new JsonObject { ["message"] = "Unknown " + what, ["code"] = 10003 }, 404);
bool Authorized(HttpRequest r) => r.Headers.Authorization.ToString().StartsWith("Bot ") && r.Headers.Authorization.ToString().Length > 4;
IResult Unauthorized() => J(new JsonObject { ["message"] = "401: Unauthorized", ["code"] = 0 }, 401);

// ---- REST ----
var api = app.MapGroup("/api/{version}");
api.MapGet("/users/@me", (HttpRequest r) => Authorized(r) ? J(d.UserJson(d.Bot(r.Headers.Authorization.ToString().Substring(4)))) : Unauthorized());
api.MapGet("/channels/{id}", (HttpRequest r, ulong id) =>
{
    if (!Authorized(r)) return Unauthorized();
    return d.Channels.TryGetValue(id, out var c) ? J(d.ChannelJson(c)) : NotFound("Channel");
});
api.MapPost("/users/@me/channels", async (HttpRequest r) =>
{
    if (!Authorized(r)) return Unauthorized();
    var body = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync());
    var recipient = ulong.Parse(body?["recipient_id"]?.ToString() ?? "0");
    if (!d.Users.ContainsKey(recipient)) return NotFound("User");
    return J(d.ChannelJson(d.DmWith(recipient)));
});
api.MapPost("/channels/{id}/messages", async (HttpRequest r, ulong id) =>
{
    if (!Authorized(r)) return Unauthorized();
    if (!d.Channels.TryGetValue(id, out var c)) return NotFound("Channel");
    JsonNode payload;
    var files = new List<Attachment>();
    if (r.HasFormContentType)
    {
        var form = await r.ReadFormAsync();
        payload = JsonNode.Parse(form["payload_json"].ToString() is { Length: > 0 } pj ? pj : "{}");
        foreach (var f in form.Files)
        {
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            files.Add(new Attachment { Id = d.NewId(), FileName = f.FileName, ContentType = f.ContentType, Data = ms.ToArray() });
        }
    }
    else payload = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync());
    var m = d.Post(c, d.Bot(r.Headers.Authorization.ToString().Substring(4)), payload?["content"]?.ToString() ?? "", files);
    return J(d.MessageJson(m, true, $"{r.Scheme}://{r.Host}/"));
});

// ---- for tests ----
app.MapPost("/test/post", async (HttpRequest r) =>
{
    var body = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync());
    var channel = ulong.Parse(body?["channel"]?.ToString() ?? "0");
    if (!d.Channels.TryGetValue(channel, out var c)) return NotFound("Channel");
    var user = d.UserNamed(body?["username"]?.ToString() ?? "tester", body?["discriminator"]?.ToString() ?? "0001");
    var m = d.Post(c, user, body?["content"]?.ToString() ?? "", new List<Attachment>());
    return J(d.MessageJson(m, true, $"{r.Scheme}://{r.Host}/"));
});
app.MapGet("/test/messages", (HttpRequest r, ulong? channel) =>
{
    var list = new JsonArray();
    foreach (var m in d.Messages.Where(m => channel == null || m.Channel.Id == channel).ToList())
    {
        var j = d.MessageJson(m, true, $"{r.Scheme}://{r.Host}/");
        j["channel_name"] = m.Channel.Name;
        j["channel_type"] = m.Channel.Type;
        list.Add(j);
    }
    return J(list);
});
app.MapGet("/test/attachments/{id}/{filename}", (ulong id, string filename) =>
{
    var a = d.Messages.SelectMany(m => m.Attachments).FirstOrDefault(x => x.Id == id);
    return a == null ? Results.NotFound() : Results.File(a.Data, a.ContentType ?? "application/octet-stream", a.FileName);
});
app.MapGet("/test/status", () => J(new JsonObject
{
    ["connected"] = d.Sessions.Values.Any(s => s.Identified),
    ["intents"] = d.Sessions.Values.Where(s => s.Identified).Select(s => (JsonNode)s.Intents).LastOrDefault(),
}));

app.Run();

class Channel { public ulong Id; public int Type; public string Name; public ulong GuildId; public ulong Recipient; }
class User { public ulong Id; public string Username; public string Discriminator; public bool Bot; }
class Attachment { public ulong Id; public string FileName; public string ContentType; public byte[] Data; }
class Message { public ulong Id; public Channel Channel; public User Author; public string Content; public DateTimeOffset Timestamp; public List<Attachment> Attachments; public List<User> Mentions; }

class Discord
{
    public const ulong GuildId = 396876539465302010;
    const long Epoch = 1420070400000; // Discord's snowflake epoch
    long lastId;
    readonly string dataFolder;
    readonly object gate = new();
    public readonly ConcurrentDictionary<ulong, Channel> Channels = new();
    public readonly ConcurrentDictionary<ulong, User> Users = new();
    public readonly List<Message> Messages = new();
    public readonly ConcurrentDictionary<Guid, Session> Sessions = new();

    public Discord(string dataFolder)
    {
        this.dataFolder = dataFolder;
        // the channels the bot names (DiscordManager.cs), in one guild
        foreach (var (id, name) in new[] { (602666529963769856ul, "song-sharing"), (597579404809338880ul, "errors"), (396876539465302019ul, "general"), (602666529963769857ul, "e3-discord-pairing") })
            Channels[id] = new Channel { Id = id, Type = 0, Name = name, GuildId = GuildId };
    }

    public ulong NewId()
    {
        lock (gate)
        {
            var id = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Epoch) << 22;
            if (id <= lastId) id = lastId + 1;
            lastId = id;
            return (ulong)id;
        }
    }

    // the bot is the user whose id is the first part of its token (as in Discord's tokens)
    public User Bot(string token)
    {
        ulong id = 602000000000000001;
        try
        {
            var part = token.Split('.')[0];
            var pad = part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=');
            id = ulong.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(pad)));
        }
        catch { }
        return Users.GetOrAdd(id, _ => new User { Id = id, Username = "selbevex-bot", Discriminator = "0000", Bot = true });
    }

    public User UserNamed(string name, string discriminator)
    {
        var existing = Users.Values.FirstOrDefault(u => !u.Bot && u.Username == name && u.Discriminator == discriminator);
        if (existing != null) return existing;
        var u = new User { Id = NewId(), Username = name, Discriminator = discriminator };
        Users[u.Id] = u;
        return u;
    }

    public Channel DmWith(ulong recipient)
    {
        lock (gate)
        {
            var c = Channels.Values.FirstOrDefault(x => x.Type == 1 && x.Recipient == recipient);
            if (c == null) { c = new Channel { Id = NewId(), Type = 1, Name = "dm", Recipient = recipient }; Channels[c.Id] = c; }
            return c;
        }
    }

    public Message Post(Channel c, User author, string content, List<Attachment> files)
    {
        var mentions = new List<User>();
        foreach (System.Text.RegularExpressions.Match mm in System.Text.RegularExpressions.Regex.Matches(content, "<@!?(\\d+)>"))
            if (Users.TryGetValue(ulong.Parse(mm.Groups[1].Value), out var mu)) mentions.Add(mu);
        var m = new Message { Id = NewId(), Channel = c, Author = author, Content = content, Timestamp = DateTimeOffset.UtcNow, Attachments = files, Mentions = mentions };
        lock (Messages) Messages.Add(m);
        if (dataFolder != null)
        {
            foreach (var a in files)
            {
                var dir = Path.Combine(dataFolder, "attachments", a.Id.ToString());
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(a.FileName)), a.Data);
            }
            lock (gate) File.AppendAllText(Path.Combine(dataFolder, "messages.log"), $"{m.Timestamp:o} #{c.Name} {author.Username}#{author.Discriminator}: {content} {string.Join(" ", files.Select(f => "[" + f.FileName + "]"))}\n");
        }
        foreach (var s in Sessions.Values) _ = s.MessageCreated(m);
        return m;
    }

    public JsonObject UserJson(User u) => new JsonObject
    {
        ["id"] = u.Id.ToString(), ["username"] = u.Username, ["discriminator"] = u.Discriminator, ["global_name"] = null,
        ["avatar"] = null, ["bot"] = u.Bot, ["public_flags"] = 0, ["flags"] = 0, ["verified"] = true, ["mfa_enabled"] = false,
    };

    public JsonObject ChannelJson(Channel c)
    {
        var j = new JsonObject { ["id"] = c.Id.ToString(), ["type"] = c.Type, ["last_message_id"] = null, ["flags"] = 0 };
        if (c.Type == 1) j["recipients"] = new JsonArray(UserJson(Users[c.Recipient]));
        else
        {
            j["guild_id"] = c.GuildId.ToString(); j["name"] = c.Name; j["position"] = 0; j["permission_overwrites"] = new JsonArray();
            j["nsfw"] = false; j["topic"] = null; j["rate_limit_per_user"] = 0; j["parent_id"] = null;
        }
        return j;
    }

    public JsonObject MemberJson(User u, bool withUser)
    {
        var j = new JsonObject { ["nick"] = null, ["avatar"] = null, ["roles"] = new JsonArray(), ["joined_at"] = "2019-07-01T00:00:00.000000+00:00", ["deaf"] = false, ["mute"] = false, ["flags"] = 0, ["pending"] = false };
        if (withUser) j["user"] = UserJson(u);
        return j;
    }

    public JsonObject MessageJson(Message m, bool withContent, string root)
    {
        var j = new JsonObject
        {
            ["id"] = m.Id.ToString(), ["channel_id"] = m.Channel.Id.ToString(), ["type"] = 0, ["author"] = UserJson(m.Author),
            ["content"] = withContent ? m.Content : "", ["timestamp"] = m.Timestamp.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'"), ["edited_timestamp"] = null,
            ["tts"] = false, ["mention_everyone"] = false, ["mentions"] = new JsonArray(m.Mentions.Select(u => (JsonNode)UserJson(u)).ToArray()),
            ["mention_roles"] = new JsonArray(), ["attachments"] = new JsonArray(), ["embeds"] = new JsonArray(), ["pinned"] = false, ["flags"] = 0, ["components"] = new JsonArray(),
        };
        if (withContent)
            j["attachments"] = new JsonArray(m.Attachments.Select(a => (JsonNode)new JsonObject
            {
                ["id"] = a.Id.ToString(), ["filename"] = a.FileName, ["size"] = a.Data.Length, ["content_type"] = a.ContentType,
                ["url"] = $"{root}test/attachments/{a.Id}/{Uri.EscapeDataString(a.FileName)}", ["proxy_url"] = $"{root}test/attachments/{a.Id}/{Uri.EscapeDataString(a.FileName)}",
            }).ToArray());
        if (m.Channel.Type == 0)
        {
            j["guild_id"] = m.Channel.GuildId.ToString();
            j["member"] = MemberJson(m.Author, false);
        }
        return j;
    }

    public JsonObject GuildJson(User bot)
    {
        var members = new JsonArray(Users.Values.Where(u => !u.Bot || u.Id == bot.Id).Select(u => (JsonNode)MemberJson(u, true)).ToArray());
        return new JsonObject
        {
            ["id"] = GuildId.ToString(), ["name"] = "selbevex", ["icon"] = null, ["splash"] = null, ["discovery_splash"] = null, ["banner"] = null,
            ["description"] = null, ["owner_id"] = "396876539465302001", ["afk_channel_id"] = null, ["afk_timeout"] = 300, ["widget_enabled"] = false,
            ["widget_channel_id"] = null, ["verification_level"] = 0, ["default_message_notifications"] = 0, ["explicit_content_filter"] = 0,
            ["roles"] = new JsonArray(new JsonObject
            {
                ["id"] = GuildId.ToString(), ["name"] = "@everyone", ["color"] = 0, ["hoist"] = false, ["icon"] = null, ["unicode_emoji"] = null,
                ["position"] = 0, ["permissions"] = "1071698660929", ["managed"] = false, ["mentionable"] = false, ["flags"] = 0,
            }),
            ["emojis"] = new JsonArray(), ["stickers"] = new JsonArray(), ["features"] = new JsonArray(), ["mfa_level"] = 0, ["application_id"] = null,
            ["system_channel_id"] = null, ["system_channel_flags"] = 0, ["rules_channel_id"] = null, ["public_updates_channel_id"] = null,
            ["safety_alerts_channel_id"] = null, ["vanity_url_code"] = null, ["premium_tier"] = 0, ["premium_subscription_count"] = 0,
            ["preferred_locale"] = "en-US", ["nsfw_level"] = 0, ["premium_progress_bar_enabled"] = false, ["max_video_channel_users"] = 25,
            ["joined_at"] = "2019-07-01T00:00:00.000000+00:00", ["large"] = false, ["unavailable"] = false, ["member_count"] = members.Count,
            ["channels"] = new JsonArray(Channels.Values.Where(c => c.Type == 0).OrderBy(c => c.Id).Select(c => (JsonNode)ChannelJson(c)).ToArray()),
            ["members"] = members, ["voice_states"] = new JsonArray(), ["presences"] = new JsonArray(), ["threads"] = new JsonArray(),
            ["stage_instances"] = new JsonArray(), ["guild_scheduled_events"] = new JsonArray(),
        };
    }
}

class Session
{
    const int GuildMessages = 1 << 9, DirectMessages = 1 << 12, MessageContent = 1 << 15;
    readonly WebSocket ws;
    readonly Discord d;
    readonly string gatewayUrl;
    readonly SemaphoreSlim sendLock = new(1, 1);
    readonly Guid key = Guid.NewGuid();
    int seq;
    User bot;
    public bool Identified;
    public long Intents;

    public Session(WebSocket ws, Discord d, string gatewayUrl) { this.ws = ws; this.d = d; this.gatewayUrl = gatewayUrl; }

    async Task Send(int op, JsonNode data, string type = null)
    {
        var frame = new JsonObject { ["op"] = op, ["d"] = data, ["s"] = type == null ? null : (JsonNode)Interlocked.Increment(ref seq), ["t"] = type };
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
        await sendLock.WaitAsync();
        try { if (ws.State == WebSocketState.Open) await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { sendLock.Release(); }
    }

    public async Task Run(CancellationToken ct)
    {
        d.Sessions[key] = this;
        try
        {
            await Send(10, new JsonObject { ["heartbeat_interval"] = 41250 });
            var buffer = new byte[1 << 16];
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, ct);
                    if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); return; }
                    ms.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);
                var frame = JsonNode.Parse(Encoding.UTF8.GetString(ms.ToArray()));
                switch ((int)frame["op"])
                {
                    case 1: // heartbeat
                        await Send(11, null);
                        break;
                    case 2: // identify
                        var token = frame["d"]?["token"]?.ToString() ?? "";
                        if (token.Length == 0) { await ws.CloseAsync((WebSocketCloseStatus)4004, "Authentication failed.", CancellationToken.None); return; }
                        if (token.StartsWith("Bot ")) token = token.Substring(4);
                        bot = d.Bot(token);
                        Intents = (long?)frame["d"]?["intents"] ?? 0;
                        await Send(0, new JsonObject
                        {
                            ["v"] = 10, ["user"] = d.UserJson(bot), ["session_id"] = key.ToString("N"), ["resume_gateway_url"] = gatewayUrl,
                            ["guilds"] = new JsonArray(new JsonObject { ["id"] = Discord.GuildId.ToString(), ["unavailable"] = true }),
                            ["private_channels"] = new JsonArray(), ["relationships"] = new JsonArray(), ["presences"] = new JsonArray(),
                            ["application"] = new JsonObject { ["id"] = bot.Id.ToString(), ["flags"] = 0 }, ["_trace"] = new JsonArray("discord stand-in"),
                        }, "READY");
                        await Send(0, d.GuildJson(bot), "GUILD_CREATE");
                        Identified = true;
                        break;
                    case 6: // resume: sessions are not kept, start again
                        await Send(9, false);
                        break;
                    default:
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally { d.Sessions.TryRemove(key, out _); }
    }

    // MESSAGE_CREATE as Discord sends it to a bot: only with the matching intents, and with the content only
    // under MESSAGE_CONTENT unless it is a DM, mentions the bot or is the bot's own
    public async Task MessageCreated(Message m)
    {
        if (!Identified) return;
        var dm = m.Channel.Type == 1;
        if (dm && m.Channel.Recipient != m.Author.Id && m.Author.Id != bot.Id) return;
        if (dm && m.Author.Id == bot.Id) return; // the bot's own DMs are not echoed here
        if ((Intents & (dm ? DirectMessages : GuildMessages)) == 0) return;
        var withContent = (Intents & MessageContent) != 0 || dm || m.Author.Id == bot.Id || m.Mentions.Any(u => u.Id == bot.Id);
        try { await Send(0, d.MessageJson(m, withContent, gatewayUrl.Replace("ws://", "http://").Replace("/gateway", "/")), "MESSAGE_CREATE"); } catch { }
    }
}

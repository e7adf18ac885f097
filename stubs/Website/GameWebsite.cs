// Stand-in for the game's website and game server: login, the character list, play tokens and the
// link socket the client core connects to. Everything is kept in memory; bound to 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Mmo.Website
{
    public sealed class GameWebsite : IDisposable
    {
        sealed record Character(long id, string name, int zone, int level);

        readonly object gate = new();
        readonly Dictionary<string, string> passwords = new();
        readonly Dictionary<string, string> sessions = new();              // session → account
        readonly Dictionary<string, List<Character>> characters = new();   // account → characters
        readonly Dictionary<string, string> tickets = new();               // ticket → account
        readonly List<(string Account, TcpClient Socket)> links = new();
        readonly string contentPath;
        HttpListener http;
        TcpListener link;
        byte[] content;
        string hash;
        long nextId;

        public int Port { get; private set; }
        public int LinkPort { get; private set; }
        public string Url => "http://127.0.0.1:" + Port;

        public GameWebsite(int port, IEnumerable<KeyValuePair<string, string>> accounts, string contentPath = null)
        {
            Port = port;
            foreach (var a in accounts) { passwords[a.Key] = a.Value; characters[a.Key] = new List<Character>(); }
            this.contentPath = contentPath ?? Path.Combine(AppContext.BaseDirectory, "content.txt");
        }

        public void Start()
        {
            content = File.ReadAllBytes(contentPath);
            hash = Convert.ToHexStringLower(SHA256.HashData(content));
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            http = new HttpListener();
            http.Prefixes.Add(Url + "/");
            http.Start();
            link = new TcpListener(IPAddress.Loopback, 0);
            link.Start();
            LinkPort = ((IPEndPoint)link.LocalEndpoint).Port;
            // On the pool, so the loops do not resume on the caller's synchronization context (in
            // tests, the test runner's or the engine's frame queue).
            _ = Task.Run(ServeHttp);
            _ = Task.Run(ServeLink);
        }

        // Closes the account's open link(s); true if there was one.
        public bool Kick(string account)
        {
            List<TcpClient> closing;
            lock (gate)
            {
                closing = links.Where(l => l.Account == account).Select(l => l.Socket).ToList();
                links.RemoveAll(l => l.Account == account);
            }
            closing.ForEach(s => s.Dispose());
            return closing.Count > 0;
        }

        public void Dispose()
        {
            http?.Close();
            link?.Stop();
            List<TcpClient> open;
            lock (gate) { open = links.Select(l => l.Socket).ToList(); links.Clear(); }
            open.ForEach(s => s.Dispose());
        }

        async Task ServeHttp()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); }
                catch (Exception) { return; }   // stopped
                _ = Task.Run(() => Handle(ctx));
            }
        }

        async Task Handle(HttpListenerContext ctx)
        {
            int status;
            object result;
            try
            {
                var path = ctx.Request.Url.AbsolutePath;
                if (ctx.Request.HttpMethod == "GET" && path == "/data")
                    (status, result) = (200, content);
                else if (ctx.Request.HttpMethod != "POST")
                    (status, result) = (404, "Not found.");
                else
                {
                    string text;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        text = await reader.ReadToEndAsync();
                    using var json = JsonDocument.Parse(text);
                    lock (gate) (status, result) = Route(path, json.RootElement);
                }
            }
            catch (Exception)   // not JSON, or a field of the wrong kind
            {
                (status, result) = (400, "Bad request.");
            }
            try
            {
                byte[] body;
                if (result is byte[] raw) { body = raw; ctx.Response.ContentType = "application/octet-stream"; }
                else if (result is string s) { body = Encoding.UTF8.GetBytes(s); ctx.Response.ContentType = "text/plain; charset=utf-8"; }
                else { body = JsonSerializer.SerializeToUtf8Bytes(result); ctx.Response.ContentType = "application/json"; }
                ctx.Response.StatusCode = status;
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
            catch (Exception) { ctx.Response.Abort(); }   // the client went away
        }

        static string Str(JsonElement j, string name) =>
            j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static long Id(JsonElement j) =>
            j.ValueKind == JsonValueKind.Object && j.TryGetProperty("character_id", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

        static string Random32() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

        (int, object) Route(string path, JsonElement j)
        {
            const string Mismatch = "game data mismatch";
            if (path == "/login")
            {
                var user = Str(j, "username");
                if (user == null || !passwords.TryGetValue(user, out var pw) || pw != Str(j, "password"))
                    return (401, "Wrong username or password.");
                if (Str(j, "content_hash") != hash) return (400, Mismatch);
                var session = Random32();
                sessions[session] = user;
                return (200, new { session, content_hash = hash, characters = characters[user] });
            }
            if (path is not ("/characters" or "/characters/delete" or "/play")) return (404, "Not found.");
            var s = Str(j, "session");
            if (s == null || !sessions.TryGetValue(s, out var account)) return (401, "Your session expired.");
            var list = characters[account];
            if (path == "/characters")
            {
                var name = Str(j, "name") ?? "";
                if (list.Count >= 4) return (409, "An account holds at most four characters.");
                if (name.Length is < 3 or > 16 || !char.IsAsciiLetter(name[0]) || !name.All(char.IsAsciiLetterOrDigit))
                    return (400, "A name has 3 to 16 letters and digits and starts with a letter.");
                if (characters.Values.Any(l => l.Any(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase))))
                    return (409, "That name is taken.");
                var created = new Character(++nextId, name, 0, 1);
                list.Add(created);
                return (200, created);
            }
            if (path == "/play" && Str(j, "content_hash") != hash) return (400, Mismatch);
            var id = Id(j);
            var character = list.Find(c => c.id == id);
            if (character == null) return (404, "No such character.");
            if (path == "/characters/delete")
            {
                list.Remove(character);
                return (200, new { });
            }
            if (links.Any(l => l.Account == account)) return (409, "This account is already online.");
            var ticket = Random32();
            tickets[ticket] = account;
            var token = $"character={character.name}\nid={character.id}\nlevel={character.level}\nzone={character.zone}\n" +
                        $"link=127.0.0.1:{LinkPort}\nticket={ticket}\n";
            return (200, new { connect_token = Convert.ToBase64String(Encoding.UTF8.GetBytes(token)), content_hash = hash });
        }

        async Task ServeLink()
        {
            while (true)
            {
                TcpClient socket;
                try { socket = await link.AcceptTcpClientAsync(); }
                catch (Exception) { return; }   // stopped
                _ = Task.Run(() => Hold(socket));
            }
        }

        // Reads the ticket line, then keeps the socket until either side closes it.
        async Task Hold(TcpClient socket)
        {
            var buffer = new byte[256];
            try
            {
                var stream = socket.GetStream();
                int length = 0, n;
                while (Array.IndexOf(buffer, (byte)'\n', 0, length) < 0 && length < buffer.Length &&
                       (n = await stream.ReadAsync(buffer.AsMemory(length))) > 0)
                    length += n;
                var end = Array.IndexOf(buffer, (byte)'\n', 0, length);
                var ticket = end < 0 ? null : Encoding.ASCII.GetString(buffer, 0, end).Trim();
                lock (gate)
                {
                    if (ticket == null || !tickets.Remove(ticket, out var account)) return;
                    links.Add((account, socket));
                }
                while (await stream.ReadAsync(buffer) > 0) { }
            }
            catch (Exception) { }   // reset, or closed by Kick / Dispose
            finally
            {
                lock (gate) links.RemoveAll(l => l.Socket == socket);
                socket.Dispose();
            }
        }
    }
}

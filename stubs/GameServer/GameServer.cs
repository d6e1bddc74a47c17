// Stand-in for the Soul Chain game server (the account and release API that the bridge forwards to).
// It is not the product: a small HTTPS server on 127.0.0.1 for tries and tests, with accounts, sessions,
// lobbies and launch codes kept in memory and computed from the requests.
// Usage: SoulchainGameServer.exe --port N --pfx server.p12 [--pfx-password P] [--manifest latest.json]
//        [--build soulchain-0.1.0-beta.N] [--network-contract C] [--lobbies N]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class GameServer
{
    private const string ApiPrefix = "/deltarune-survey-online-russia";
    private const string ManifestPath = "/soulchain-public/releases/latest.json";

    private sealed class Account
    {
        public int Uid;
        public string Username, Nickname, PasswordHash, Role = "PLAYER";
    }

    private sealed class Reply
    {
        public int Status = 200;
        public string Body;
    }

    private static readonly object Gate = new object();
    private static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Account> Sessions = new Dictionary<string, Account>(StringComparer.Ordinal);
    private static readonly List<Dictionary<string, object>> Lobbies = new List<Dictionary<string, object>>();
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static X509Certificate2 certificate;
    private static string manifestFile, activeBuild = "soulchain-0.1.0-beta.291", networkContract = "soulchain-net-1";
    private static int nextUid = 1000;

    private static int Main(string[] args)
    {
        int port = 0, lobbies = 3;
        string pfx = null, password = "";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--pfx": pfx = args[i + 1]; break;
                case "--pfx-password": password = args[i + 1]; break;
                case "--manifest": manifestFile = args[i + 1]; break;
                case "--build": activeBuild = args[i + 1]; break;
                case "--network-contract": networkContract = args[i + 1]; break;
                case "--lobbies": lobbies = int.Parse(args[i + 1]); break;
                default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
            }
        }
        if (port <= 0 || pfx == null)
        {
            Console.Error.WriteLine("Usage: SoulchainGameServer.exe --port N --pfx server.p12 [--pfx-password P] [--manifest F] [--build B] [--network-contract C] [--lobbies N]");
            return 2;
        }
        certificate = new X509Certificate2(pfx, password);
        for (int i = 1; i <= lobbies; i++)
            Lobbies.Add(new Dictionary<string, object> { { "id", "public-" + i }, { "name", "ПУБЛИЧНОЕ ЛОББИ " + i }, { "capacity", 30 } });
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start(64);
        Console.WriteLine("Soul Chain game server stand-in on https://127.0.0.1:" + port + ApiPrefix);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    private static void Serve(TcpClient client)
    {
        using (client)
        using (var tls = new SslStream(client.GetStream(), false))
        {
            try
            {
                client.ReceiveTimeout = client.SendTimeout = 30000;
                tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                string head = ReadHead(tls);
                if (head == null) return;
                string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] requestLine = lines[0].Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in lines.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                string value;
                int length = headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0;
                byte[] body = new byte[length];
                for (int read = 0; read < length; )
                {
                    int count = tls.Read(body, read, length - read);
                    if (count <= 0) throw new EndOfStreamException();
                    read += count;
                }
                string environment = headers.TryGetValue("X-Soulchain-Environment", out value) && value.Length > 0 ? value : "public";
                Reply reply = Handle(requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/", headers, Encoding.UTF8.GetString(body), environment);
                byte[] payload = Encoding.UTF8.GetBytes(reply.Body);
                byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + reply.Status + " " + (reply.Status == 200 ? "OK" : "Error") + "\r\n"
                    + "Content-Type: application/json; charset=utf-8\r\nX-Soulchain-Environment: " + environment + "\r\n"
                    + "Content-Length: " + payload.Length + "\r\nConnection: close\r\n\r\n");
                tls.Write(header, 0, header.Length);
                tls.Write(payload, 0, payload.Length);
                tls.Flush();
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
            }
        }
    }

    private static string ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        while (head.Length < 65536)
        {
            int next = stream.ReadByte();
            if (next < 0) return null;
            head.Append((char)next);
            if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") return head.ToString(0, head.Length - 4);
        }
        return null;
    }

    private static Reply Handle(string method, string target, Dictionary<string, string> headers, string body, string environment)
    {
        int query = target.IndexOf('?');
        string path = query < 0 ? target : target.Substring(0, query);
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        if (query >= 0)
            foreach (string pair in target.Substring(query + 1).Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0) parameters[pair.Substring(0, equals)] = Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
        if (path == ManifestPath)
            return manifestFile != null && File.Exists(manifestFile) ? new Reply { Body = File.ReadAllText(manifestFile) } : Error(404, "NOT_FOUND");
        if (!path.StartsWith(ApiPrefix + "/", StringComparison.Ordinal)) return Error(404, "NOT_FOUND");
        path = path.Substring(ApiPrefix.Length);
        Dictionary<string, object> request;
        try { request = body.Length == 0 ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(body); }
        catch (ArgumentException) { return Error(400, "INVALID_REQUEST"); }
        string authorization;
        string bearer = headers.TryGetValue("Authorization", out authorization) && authorization.StartsWith("Bearer ", StringComparison.Ordinal)
            ? authorization.Substring(7).Trim() : null;
        lock (Gate)
        {
            Account account = null;
            if (bearer != null) Sessions.TryGetValue(bearer, out account);
            string route = method + " " + path;
            switch (route)
            {
                case "GET /health":
                    return Ok("maintenance", false, "accounts", Accounts.Count);
                case "GET /auth/registration-policy":
                    return Ok("registrationEnabled", environment == "public", "betaEmailRequired", false,
                        "prompt", "Введите разрешённую почту для создания аккаунта Soul Chain");
                case "POST /auth/register":
                {
                    string username = Text(request, "username"), password = Text(request, "password");
                    if (!ValidUsername(username)) return Error(400, "INVALID_USERNAME");
                    if (!ValidPassword(password)) return Error(400, "INVALID_PASSWORD");
                    if (Accounts.ContainsKey(username)) return Error(409, "USERNAME_TAKEN");
                    account = new Account { Uid = nextUid++, Username = username, Nickname = username, PasswordHash = Hash(password) };
                    Accounts[username] = account;
                    return Ok("token", NewSession(account), "uid", account.Uid.ToString());
                }
                case "POST /auth/login":
                {
                    Account found;
                    if (!Accounts.TryGetValue(Text(request, "username") ?? "", out found) || found.PasswordHash != Hash(Text(request, "password")))
                        return Error(401, "INVALID_CREDENTIALS");
                    return Ok("token", NewSession(found), "uid", found.Uid.ToString());
                }
            }
            if (!path.StartsWith("/auth/", StringComparison.Ordinal) && !path.StartsWith("/account/", StringComparison.Ordinal))
                return Error(404, "NOT_FOUND");
            if (account == null) return Error(401, "UNAUTHORIZED");
            switch (route)
            {
                case "GET /auth/me":
                    return Ok("uid", account.Uid.ToString(), "username", account.Username, "nickname", account.Nickname, "role", account.Role);
                case "POST /auth/launch-code":
                    return Ok("launchCode", NewToken(), "environment", environment, "activeBuild", activeBuild, "networkContract", networkContract);
                case "GET /account/lobbies":
                {
                    int limit = 50, offset = 0;
                    string text;
                    if (parameters.TryGetValue("limit", out text) && (!int.TryParse(text, out limit) || limit < 1 || limit > 100)) return Error(400, "INVALID_REQUEST");
                    if (parameters.TryGetValue("cursor", out text) && (!int.TryParse(text, out offset) || offset < 0 || offset > Lobbies.Count)) return Error(400, "INVALID_REQUEST");
                    List<Dictionary<string, object>> page = Lobbies.Skip(offset).Take(limit).ToList();
                    return Ok("lobbies", page, "nextCursor", offset + page.Count < Lobbies.Count ? (offset + page.Count).ToString() : null);
                }
                case "POST /account/nickname":
                {
                    string nickname = (Text(request, "nickname") ?? "").Trim();
                    if (nickname.Length < 1 || nickname.Length > 24 || nickname.Any(char.IsControl)) return Error(400, "INVALID_NICKNAME");
                    account.Nickname = nickname;
                    return Ok("nickname", nickname);
                }
                case "POST /account/change-username":
                {
                    string username = Text(request, "username");
                    if (!ValidUsername(username)) return Error(400, "INVALID_USERNAME");
                    if (account.PasswordHash != Hash(Text(request, "currentPassword"))) return Error(401, "INVALID_CREDENTIALS");
                    Account other;
                    if (Accounts.TryGetValue(username, out other) && other != account) return Error(409, "USERNAME_TAKEN");
                    Accounts.Remove(account.Username);
                    account.Username = username;
                    Accounts[username] = account;
                    return Ok("username", username);
                }
                case "POST /account/change-password":
                {
                    string password = Text(request, "newPassword");
                    if (!ValidPassword(password)) return Error(400, "INVALID_PASSWORD");
                    if (account.PasswordHash != Hash(Text(request, "currentPassword"))) return Error(401, "INVALID_CREDENTIALS");
                    account.PasswordHash = Hash(password);
                    foreach (string old in Sessions.Where(pair => pair.Value == account).Select(pair => pair.Key).ToList()) Sessions.Remove(old);
                    return Ok("token", NewSession(account));
                }
                default:
                    return Error(404, "NOT_FOUND");
            }
        }
    }

    // The launcher's own rules: login 3–24 of A–Z, a–z, 0–9, _; password 8–128 without spaces, with a digit.
    private static bool ValidUsername(string value)
    {
        return value != null && Regex.IsMatch(value, "^[A-Za-z0-9_]{3,24}$");
    }

    private static bool ValidPassword(string value)
    {
        return value != null && value.Length >= 8 && value.Length <= 128 && value.Any(char.IsDigit)
            && !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
    }

    private static string Text(Dictionary<string, object> data, string key)
    {
        object value;
        return data != null && data.TryGetValue(key, out value) ? value as string : null;
    }

    private static string Hash(string password)
    {
        using (SHA256 sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("soulchain-stand-in\0" + (password ?? ""))));
    }

    private static string NewToken()
    {
        byte[] bytes = new byte[24];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string NewSession(Account account)
    {
        string token = NewToken();
        Sessions[token] = account;
        return token;
    }

    private static Reply Ok(params object[] fields)
    {
        var data = new Dictionary<string, object> { { "ok", true } };
        for (int i = 0; i + 1 < fields.Length; i += 2) data[(string)fields[i]] = fields[i + 1];
        return new Reply { Body = Json.Serialize(data) };
    }

    private static Reply Error(int status, string code)
    {
        return new Reply { Status = status, Body = Json.Serialize(new Dictionary<string, object> { { "ok", false }, { "code", code } }) };
    }
}

// Stand-in for Azure AD's sign-in service (login.microsoftonline.com) and its Graph endpoint
// (graph.windows.net), so that VisionOAuth can run on a machine that reaches neither. It is an
// HTTP proxy on loopback: a CONNECT to one of the two hosts is answered, then served over TLS as
// that host, with users from a directory file. Not part of the libraries.
// Usage: SignInStandIn PORT DIRECTORY_JSON CERTIFICATE_PFX REFRESH_TOKENS_FILE (port 0 takes a free
// one; the file keeps the refresh tokens it issued from one run to the next)
namespace SignInStandIn
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    class User
    {
        public string ObjectId { get; set; }
        public string UserPrincipalName { get; set; }
        public string Password { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string ImmutableId { get; set; }
    }

    class Directory
    {
        public string TenantId { get; set; }
        public List<User> Users { get; set; }
    }

    class Program
    {
        const string LoginHost = "login.microsoftonline.com";
        const string GraphHost = "graph.windows.net";

        static Directory directory;
        static X509Certificate2 certificate;
        static string refreshTokensFile;
        static readonly ConcurrentDictionary<string, Tuple<User, DateTimeOffset>> accessTokens = new ConcurrentDictionary<string, Tuple<User, DateTimeOffset>>();
        static readonly ConcurrentDictionary<string, User> refreshTokens = new ConcurrentDictionary<string, User>();

        static void Main(string[] args)
        {
            directory = JsonConvert.DeserializeObject<Directory>(File.ReadAllText(args[1]));
            certificate = new X509Certificate2(args[2], "");
            refreshTokensFile = args[3];
            foreach (var issued in File.Exists(refreshTokensFile) ? File.ReadAllLines(refreshTokensFile) : new string[0])
            {
                var parts = issued.Split(' ');
                refreshTokens[parts[0]] = directory.Users.FirstOrDefault(u => u.ObjectId == parts[1]);
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var connect = ReadHead(stream);
                    var target = connect == null ? new string[0] : connect[0].Split(' ');
                    var host = target.Length > 1 ? target[1].Replace(":443", "") : "";
                    if ((host != LoginHost && host != GraphHost) || target[0] != "CONNECT")
                    {
                        Console.WriteLine("refused " + (connect == null ? "" : connect[0]));
                        Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                    using (var tls = new SslStream(stream))
                    {
                        tls.AuthenticateAsServer(certificate);
                        string[] head;
                        while ((head = ReadHead(tls)) != null)
                        {
                            var headers = head.Skip(1).Select(l => l.Split(new[] { ':' }, 2))
                                .ToLookup(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
                            var length = headers["content-length"].Select(int.Parse).FirstOrDefault();
                            var body = new byte[length];
                            for (int read = 0; read < length; )
                            {
                                read += tls.Read(body, read, length - read);
                            }
                            var request = head[0].Split(' ');
                            int status;
                            var answer = host == LoginHost
                                ? Login(request[0], request[1], Encoding.UTF8.GetString(body), out status)
                                : Graph(request[1], headers["authorization"].FirstOrDefault(), out status);
                            Console.WriteLine("{0} {1} {2} -> {3}", host, request[0], request[1], status);
                            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                            Write(tls, "HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\n\r\n");
                            tls.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("connection failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// login.microsoftonline.com: the user realm and the token endpoint of any tenant.
        /// </summary>
        static JObject Login(string method, string target, string body, out int status)
        {
            status = 200;
            var path = target.Split('?')[0].Split('/');
            // The user realm always answers Managed, whatever the domain, unlike Azure AD, which
            // answers Federated or Unknown depending on the user's domain.
            if (method == "GET" && path.Length == 4 && path[2] == "UserRealm")
            {
                var user = Uri.UnescapeDataString(path[3]);
                return new JObject
                {
                    ["ver"] = "1.0",
                    ["account_type"] = "Managed",
                    ["domain_name"] = user.Substring(user.IndexOf('@') + 1),
                    ["cloud_instance_name"] = "microsoftonline.com",
                    ["cloud_audience_urn"] = "urn:federation:MicrosoftOnline",
                };
            }
            if (method == "POST" && path.Length == 4 && path[2] == "oauth2" && path[3] == "token")
            {
                var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                    .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
                Func<string, string> field = name => form.ContainsKey(name) ? form[name] : null;
                var grant = field("grant_type");
                User signedIn = null;
                if (grant == "password")
                {
                    // Neither grant checks client_id here, so any client id is accepted, unlike
                    // Azure AD, which refuses an application that is not registered.
                    signedIn = directory.Users.FirstOrDefault(u =>
                        string.Equals(u.UserPrincipalName, field("username"), StringComparison.OrdinalIgnoreCase) && u.Password == field("password"));
                }
                else if (grant == "refresh_token" && field("refresh_token") != null)
                {
                    // A refresh token is never removed or expired here, so it can be redeemed any
                    // number of times.
                    refreshTokens.TryGetValue(field("refresh_token"), out signedIn);
                }
                if (signedIn == null)
                {
                    status = 400;
                    return new JObject { ["error"] = "invalid_grant", ["error_description"] = "The " + grant + " grant was refused." };
                }
                return IssueTokens(signedIn, field("resource"));
            }
            status = 404;
            return new JObject { ["error"] = "not_found", ["error_description"] = target + " is not served here." };
        }

        static JObject IssueTokens(User user, string resource)
        {
            var expiresOn = DateTimeOffset.UtcNow.AddHours(1);
            // The access token is a random hex string rather than the signed JWT Azure AD issues;
            // only this process's memory maps it to a user, so a restart invalidates it while
            // refresh tokens survive in the file.
            var accessToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            var refreshToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            accessTokens[accessToken] = Tuple.Create(user, expiresOn);
            refreshTokens[refreshToken] = user;
            lock (refreshTokens)
            {
                File.AppendAllText(refreshTokensFile, refreshToken + " " + user.ObjectId + "\n");
            }

            var claims = new JObject
            {
                ["oid"] = user.ObjectId,
                ["upn"] = user.UserPrincipalName,
                ["given_name"] = user.GivenName,
                ["tid"] = directory.TenantId,
            };
            if (user.Surname != null)
            {
                claims["family_name"] = user.Surname;
            }
            return new JObject
            {
                ["token_type"] = "Bearer",
                ["access_token"] = accessToken,
                ["refresh_token"] = refreshToken,
                ["expires_in"] = "3600",
                ["expires_on"] = expiresOn.ToUnixTimeSeconds().ToString(),
                ["resource"] = resource,
                ["id_token"] = Base64Url("{\"typ\":\"JWT\",\"alg\":\"none\"}") + "." + Base64Url(claims.ToString(Formatting.None)) + ".",
            };
        }

        /// <summary>
        /// graph.windows.net: the profile of the user whose unexpired access token is presented.
        /// </summary>
        static JObject Graph(string target, string authorization, out int status)
        {
            Tuple<User, DateTimeOffset> issued = null;
            // The api-version query is ignored here, whereas Azure AD Graph rejects a request
            // without it.
            if (target.Split('?')[0] == "/me" && authorization != null && authorization.StartsWith("Bearer ")
                && accessTokens.TryGetValue(authorization.Substring(7), out issued) && issued.Item2 > DateTimeOffset.UtcNow)
            {
                status = 200;
                var user = issued.Item1;
                return new JObject
                {
                    ["objectId"] = user.ObjectId,
                    ["userPrincipalName"] = user.UserPrincipalName,
                    ["givenName"] = user.GivenName,
                    ["surname"] = user.Surname,
                    ["immutableId"] = user.ImmutableId,
                };
            }
            status = 401;
            return new JObject { ["odata.error"] = new JObject { ["code"] = "Authentication_Unauthorized", ["message"] = "No valid access token was presented." } };
        }

        static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Reads a request or CONNECT head up to its blank line; null when the peer has closed.
        /// </summary>
        static string[] ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            int b;
            while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
            {
                head.Append((char)b);
            }
            return head.Length == 0 ? null : head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

// Stand-in for the Internet relay and its release feed, which can't be had here: a small working
// relay (ASP.NET Core minimal API, state in memory) serving every action that RelayClient calls on
// /transferly/, and the release feed on /download/latest.json. It checks no signature; the sender
// does. Start it with: dotnet run --project stubs/RelayServer -- --urls http://127.0.0.1:5088
// (--release FILE serves another release JSON), then point TRANSFERLY_RELAY_URL at
// http://127.0.0.1:5088/transferly/ and TRANSFERLY_UPDATE_URL at http://127.0.0.1:5088/download/latest.json.
using System.Security.Cryptography;
using Transferly.Stubs;

RelayStub.Build(args).Run();

namespace Transferly.Stubs
{
    public static class RelayStub
    {
        private const long MaxFileBytes = 500L * 1024 * 1024;
        private const long MaxSessionBytes = 2L * 1024 * 1024 * 1024;

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
            var app = builder.Build();
            var relay = new Relay();
            var release = app.Configuration["release"] ?? Path.Combine(AppContext.BaseDirectory, "release.json");
            app.MapGet("/download/latest.json", () => Results.File(Path.GetFullPath(release), "application/json"));
            app.Map("/transferly", (Delegate)relay.HandleAsync);
            return app;
        }

        private sealed class Session
        {
            public required string Id, Token, Code, Pin, Auth, Link;
            public DateTimeOffset ExpiresAt;
            public bool Ended;
            public List<StoredFile> Files { get; } = new();
        }

        private sealed record StoredFile(string Id, string Name, string Mime, string Origin, string Sha256, byte[] Data);

        private sealed record Presence(string Alias, string Platform, string AppVersion, DateTimeOffset ExpiresAt);

        private sealed class Offer
        {
            public required string Id, Target, ReplyToken, Challenge, SenderAlias, SenderPlatform;
            public required Session Session;
            public int FileCount;
            public long TotalBytes;
            public DateTimeOffset ExpiresAt;
            public string Status = "pending";
            public string ReceiverFingerprint = "", ReceiverPublicKey = "", ReceiverSignature = "";

            public string CurrentStatus => DateTimeOffset.UtcNow >= ExpiresAt ? "expired" : Status;
        }

        private sealed class Relay
        {
            private readonly object _gate = new();
            private readonly Dictionary<string, Session> _sessions = new();
            private readonly Dictionary<(string Token, string Prefix), Presence> _presence = new();
            private readonly List<Offer> _offers = new();

            public async Task<IResult> HandleAsync(HttpContext context)
            {
                var query = context.Request.Query;
                string Q(string name) => query[name].ToString();
                var action = Q("action");
                if (action == "upload") return await UploadAsync(context.Request, Q);
                lock (_gate)
                {
                    switch (action)
                    {
                        case "health":
                            return Results.Json(new { bluetooth_rendezvous = true });
                        case "create":
                        {
                            var code = NewCode();
                            var link = $"{context.Request.Scheme}://{context.Request.Host}/j/{code}";
                            var session = new Session
                            {
                                Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)),
                                Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                                Code = code,
                                Pin = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
                                Auth = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                                Link = link,
                                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(45),
                            };
                            _sessions[session.Id] = session;
                            return SessionJson(session);
                        }
                        case "join":
                        {
                            var session = _sessions.Values.FirstOrDefault(s => !s.Ended && s.Code == Q("code").ToUpperInvariant());
                            if (session is null) return Error(404, "Transfer not found");
                            if (DateTimeOffset.UtcNow >= session.ExpiresAt) return Error(410, "Session expired");
                            var byPin = Q("pin").Length > 0 && Q("pin") == session.Pin;
                            var byAuth = Q("auth").Length > 0 && Q("auth") == session.Auth;
                            return byPin || byAuth ? SessionJson(session) : Error(403, "Wrong access code");
                        }
                        case "list":
                            return Authorized(Q, out var listed) ?? Results.Json(new
                            {
                                files = listed.Files.Select(f => new { id = f.Id, name = f.Name, mime = f.Mime, size = f.Data.LongLength, origin = f.Origin, sha256 = f.Sha256 })
                            });
                        case "download":
                        {
                            if (Authorized(Q, out var session) is { } refused) return refused;
                            var file = session.Files.FirstOrDefault(f => f.Id == Q("id"));
                            if (file is null) return Error(404, "File not found");
                            context.Response.Headers["X-Transferly-SHA256"] = file.Sha256;
                            return Results.Bytes(file.Data, file.Mime);
                        }
                        case "end":
                        {
                            if (Authorized(Q, out var session) is { } refused) return refused;
                            session.Ended = true;
                            session.Files.Clear();
                            return Results.Json(new { ended = true });
                        }
                        case "bluetooth_presence_publish":
                            _presence[(Q("token").ToLowerInvariant(), Q("identity_prefix").ToLowerInvariant())] =
                                new Presence(Q("alias"), Q("platform"), Q("app_version"), DateTimeOffset.UtcNow.AddMinutes(5));
                            return Results.Json(new { ok = true });
                        case "bluetooth_presence_lookup":
                        {
                            _presence.TryGetValue((Q("token").ToLowerInvariant(), Q("identity_prefix").ToLowerInvariant()), out var found);
                            return Results.Json(new
                            {
                                presence = found is null || DateTimeOffset.UtcNow >= found.ExpiresAt ? null : new
                                {
                                    alias = found.Alias, platform = found.Platform, app_version = found.AppVersion,
                                    expires_at = found.ExpiresAt.ToUnixTimeSeconds(),
                                }
                            });
                        }
                        case "bluetooth_offer_create":
                        {
                            if (Authorized(Q, out var session) is { } refused) return refused;
                            var offer = new Offer
                            {
                                Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)),
                                Target = Q("target").ToLowerInvariant(),
                                ReplyToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                                Challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                                SenderAlias = Q("sender_alias"),
                                SenderPlatform = Q("sender_platform"),
                                Session = session,
                                FileCount = int.TryParse(Q("file_count"), out var count) ? count : 0,
                                TotalBytes = long.TryParse(Q("total_bytes"), out var total) ? total : 0,
                                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(2),
                            };
                            _offers.Add(offer);
                            return Results.Json(new
                            {
                                offer_id = offer.Id, reply_token = offer.ReplyToken,
                                expires_at = offer.ExpiresAt.ToUnixTimeSeconds(), challenge = offer.Challenge,
                            });
                        }
                        case "bluetooth_offer_poll":
                        {
                            var target = Q("target").ToLowerInvariant();
                            var offer = Q("offer").Length == 0
                                ? _offers.FirstOrDefault(o => o.Target == target && o.CurrentStatus == "pending")
                                : _offers.FirstOrDefault(o => o.Id == Q("offer") && o.Target == target);
                            return Results.Json(new
                            {
                                offer = offer is null ? null : new
                                {
                                    id = offer.Id, target = offer.Target,
                                    qr_url = offer.CurrentStatus is "authorized" or "joined" ? offer.Session.Link + "?auth=" + offer.Session.Auth : "",
                                    challenge = offer.Challenge, status = offer.CurrentStatus,
                                    sender_alias = offer.SenderAlias, sender_platform = offer.SenderPlatform,
                                    file_count = offer.FileCount, total_bytes = offer.TotalBytes,
                                    expires_at = offer.ExpiresAt.ToUnixTimeSeconds(),
                                }
                            });
                        }
                        case "bluetooth_offer_reply":
                        {
                            var offer = _offers.FirstOrDefault(o => o.Id == Q("offer") && o.Target == Q("target").ToLowerInvariant());
                            if (offer is null) return Error(404, "Offer not found");
                            if (offer.CurrentStatus != "pending") return Error(409, "Offer is " + offer.CurrentStatus);
                            if (Q("decision") == "accepted")
                            {
                                offer.ReceiverFingerprint = Q("receiver_fingerprint");
                                offer.ReceiverPublicKey = Q("receiver_public_key");
                                offer.ReceiverSignature = Q("receiver_signature");
                            }
                            else if (Q("decision") != "declined") return Error(400, "Unknown decision");
                            offer.Status = Q("decision");
                            return Results.Json(new { status = offer.Status });
                        }
                        case "bluetooth_offer_status":
                        {
                            var offer = _offers.FirstOrDefault(o => o.Id == Q("offer") && o.ReplyToken == Q("reply_token"));
                            if (offer is null) return Error(403, "Offer not found");
                            return Results.Json(new
                            {
                                status = offer.CurrentStatus, expires_at = offer.ExpiresAt.ToUnixTimeSeconds(), challenge = offer.Challenge,
                                receiver_fingerprint = offer.ReceiverFingerprint, receiver_public_key = offer.ReceiverPublicKey,
                                receiver_signature = offer.ReceiverSignature,
                            });
                        }
                        case "bluetooth_offer_authorize":
                            return Advance(_offers.FirstOrDefault(o => o.Id == Q("offer") && o.ReplyToken == Q("reply_token")), "accepted", "authorized");
                        case "bluetooth_offer_joined":
                            return Advance(_offers.FirstOrDefault(o => o.Id == Q("offer") && o.Target == Q("target").ToLowerInvariant()), "authorized", "joined");
                        default:
                            return Error(400, "Unknown action");
                    }
                }
            }

            private async Task<IResult> UploadAsync(HttpRequest request, Func<string, string> Q)
            {
                if (request.ContentLength > MaxFileBytes) return Error(413, "File is too large");
                var body = new MemoryStream();
                var buffer = new byte[128 * 1024];
                int read;
                while ((read = await request.Body.ReadAsync(buffer)) > 0)
                {
                    body.Write(buffer, 0, read);
                    if (body.Length > MaxFileBytes) return Error(413, "File is too large");
                }
                var data = body.ToArray();
                var sha256 = Convert.ToHexStringLower(SHA256.HashData(data));
                if (!string.Equals(sha256, Q("sha256"), StringComparison.OrdinalIgnoreCase)) return Error(400, "Upload checksum mismatch");
                lock (_gate)
                {
                    if (Authorized(Q, out var session) is { } refused) return refused;
                    if (session.Files.Sum(f => f.Data.LongLength) + data.LongLength > MaxSessionBytes) return Error(413, "Session is too large");
                    var file = new StoredFile(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), Q("name"),
                        Q("mime") is { Length: > 0 } mime ? mime : "application/octet-stream", Q("origin"), sha256, data);
                    session.Files.Add(file);
                    return Results.Json(new { file = new { id = file.Id, name = file.Name, size = data.LongLength, sha256 } });
                }
            }

            /// <summary>
            /// Null when session and token name a live session; otherwise the refusal to answer.
            /// </summary>
            private IResult? Authorized(Func<string, string> Q, out Session session)
            {
                _sessions.TryGetValue(Q("session"), out var found);
                session = found!;
                if (found is null) return Error(404, "Session not found");
                if (found.Token != Q("token")) return Error(403, "Wrong session token");
                if (found.Ended || DateTimeOffset.UtcNow >= found.ExpiresAt) return Error(410, "Session expired");
                return null;
            }

            private static IResult Advance(Offer? offer, string from, string to)
            {
                if (offer is null) return Error(403, "Offer not found");
                if (offer.CurrentStatus != from) return Error(409, "Offer is " + offer.CurrentStatus);
                offer.Status = to;
                return Results.Json(new { status = to });
            }

            private string NewCode()
            {
                const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
                while (true)
                {
                    var code = new string(Enumerable.Range(0, 6).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
                    if (!_sessions.Values.Any(s => s.Code == code)) return code;
                }
            }

            private static IResult SessionJson(Session session) => Results.Json(new
            {
                session = session.Id, token = session.Token, code = session.Code, pin = session.Pin,
                url = session.Link, short_url = session.Link, share_url = session.Link,
                qr_url = session.Link + "?auth=" + session.Auth, expires_at = session.ExpiresAt.ToUnixTimeSeconds(),
            });

            private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
        }
    }
}

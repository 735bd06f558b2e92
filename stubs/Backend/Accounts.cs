// Stand-in for the game's REST back end (EnvironmentManager.Current.apiUrl, no trailing slash): accounts by e-mail
// and password, e-mailed codes (printed on this console: its stand-in for mail), access and refresh tokens, the
// verification token the in-app wallet logs in with, the version check, and per account the profile, steps,
// castle skin, referrals, game history and achievements. State in memory. Replies are what the callers parse:
// - POST /register {email,password,referrerId}, /verify-code {email,password,code}, /request-password-reset {email},
//   /reset-password {email,password,code}, /logout {refreshToken}, DELETE /delete-account (Bearer):
//   ApiResponse {"success":"<key>","payload":{"status":true}} or {"error":"<key>"} (keys are localization keys)
// - POST /login {email,password} -> {"payload":{"accessToken","refreshToken"}} or {"error"}
// - POST /verification-token {accessToken} -> {"payload":{"accessToken":"<verification token>"}}, a JWT-like token
//   whose sub is the user id (stubs/Shared/ChainAddress.cs reads it); 401 {"message"} for an expired or bad token
// - POST /refresh-token {refreshToken} -> {"payload":{"accessToken"}}; 403 {"error","payload":{"accessToken":""}}
//   when refused (the refresh token is kept by the client and never rotated here)
// - POST /version/check {version} -> {"matches":bool} against GAME_VERSION
// - /user/* with "Authorization: Bearer <access token>"; 401 {"message"} for an expired or bad token, other
//   failures {"error"}: POST /user/profile {walletAddress,domainAddress} and /user/complete-step {step} and
//   /user/profile/castle {selectedCastle} -> {"profile":{..}}; POST /user/referrals -> {referralRegistered,
//   referralCrypto,referralNft}; POST /user/referrals-statistics -> {"referrals":[..]}; POST /user/history-games
//   {walletName,pageSize,matchType} -> {"games":[..]}; POST /user/get-selected-castles {playerWallet,opponentWallet}
//   -> {playerCastle,opponentCastle}; GET /user/achievements?type=standard|extra -> {"achievements":[..]}
// The profile's walletAddress is the account's in-app wallet (ChainAddress.FromUserId), which the client checks.
// Game history holds the battle games settled by the operator's /endGame or cancelled on the chain; the profile's
// win/lose/draw counters and the achievements are counted from it, but for cleanMatchWin, counted from the match
// metrics the game server posts (Operator.cs, /api/metrics).
// Settings: GAME_VERSION (default 1.0), ACCESS_TOKEN_SECONDS (900), REFRESH_TOKEN_SECONDS (2592000),
// TOKEN_SECRET (default: random at each start).
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace StandIn.Backend
{
    public class Account
    {
        public int Id, ReferrerId, SelectedCastle, StepsDone;
        public string Email, Salt, PasswordHash, Code, ResetCode, ReferralId, Wallet, Domain = "";
        public bool Verified;
        public DateTime CreatedAt, UpdatedAt, CompletedAt;
    }

    public class HistoryEntry
    {
        public string GameId, Creator, Opponent, Bet, Type, Winner;
        public DateTime CreatedAt;
    }

    public class Store
    {
        public static readonly string[] Steps = { "training", "aiMatches", "freeMatches", "cryptoMatches", "rareNft" };
        public readonly List<Account> Accounts = new List<Account>();
        public readonly Dictionary<string, (int User, DateTime Expires)> RefreshTokens = new Dictionary<string, (int, DateTime)>();
        public readonly List<HistoryEntry> History = new List<HistoryEntry>();
        public readonly Dictionary<string, Dictionary<string, long>> Metrics = new Dictionary<string, Dictionary<string, long>>(); // by wallet
        public readonly Chain Chain;
        public readonly string GameVersion;
        public readonly int AccessSeconds, RefreshSeconds;
        readonly byte[] secret;
        int nextId = 1;

        public Store(IConfiguration cfg)
        {
            GameVersion = cfg["GAME_VERSION"] ?? "1.0";
            AccessSeconds = int.Parse(cfg["ACCESS_TOKEN_SECONDS"] ?? "900");
            RefreshSeconds = int.Parse(cfg["REFRESH_TOKEN_SECONDS"] ?? "2592000");
            secret = cfg["TOKEN_SECRET"] != null ? Encoding.UTF8.GetBytes(cfg["TOKEN_SECRET"]) : RandomNumberGenerator.GetBytes(32);
            Chain = new Chain(cfg["CHAIN_FILE"] ?? Path.Combine(AppContext.BaseDirectory, "chain.json"),
                cfg["AMBER_CONTRACT"] ?? "0x" + "a4be7".PadLeft(40, '0'),
                cfg["BATTLE_CONTRACT"] ?? "0x" + "ba771e".PadLeft(40, '0'));
            Chain.GameFinished += g => History.Add(new HistoryEntry
            {
                GameId = g.Id.ToString(), Creator = g.Player1, Opponent = g.Player2, Bet = Chain.Tokens(g.Stakes),
                Type = "crypto", Winner = g.Winner, CreatedAt = DateTime.UtcNow
            });
        }

        public Account New(string email)
        {
            Account a = new Account { Id = nextId++, Email = email, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            a.Wallet = ChainAddress.FromUserId(a.Id.ToString());
            a.ReferralId = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            Accounts.Add(a);
            return a;
        }

        public Account ByEmail(string email) => Accounts.FirstOrDefault(a => a.Email == email);
        public Account ByWallet(string wallet) => Accounts.FirstOrDefault(a => a.Verified && a.Wallet == wallet?.ToLowerInvariant());
        public string DomainOf(string wallet) => ByWallet(wallet)?.Domain ?? "";

        public static string Hash(string salt, string password) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + password)));

        public void SetPassword(Account a, string password)
        {
            a.Salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            a.PasswordHash = Hash(a.Salt, password);
        }

        public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

        public static void Mail(string to, string text) => Console.WriteLine("[mail to " + to + "] " + text);

        string Sign(string data) => Base64Url.EncodeToString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(data)));

        // header.payload.signature; payload {"sub","typ","exp"}
        public string MakeToken(int user, string typ)
        {
            string head = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
            {
                sub = user.ToString(), typ, exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + AccessSeconds
            }));
            return head + "." + body + "." + Sign(head + "." + body);
        }

        // The account a token of that typ was issued for, or null with why it is refused.
        public Account CheckToken(string token, string typ, out string why)
        {
            why = "invalid token";
            string[] p = (token ?? "").Split('.');
            if (p.Length != 3 || Sign(p[0] + "." + p[1]) != p[2])
                return null;
            using (JsonDocument doc = JsonDocument.Parse(Base64Url.DecodeFromChars(p[1])))
            {
                JsonElement r = doc.RootElement;
                if (r.GetProperty("typ").GetString() != typ)
                    return null;
                if (r.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                {
                    why = "token expired";
                    return null;
                }
                Account a = Accounts.FirstOrDefault(x => x.Id.ToString() == r.GetProperty("sub").GetString() && x.Verified);
                if (a == null)
                    why = "account not found";
                return a;
            }
        }

        public IEnumerable<HistoryEntry> GamesOf(string wallet) =>
            History.Where(h => h.Creator == wallet || h.Opponent == wallet);

        // as GameHistoryItem reads an entry: creator == opponent is a cancelled game, a winner that is neither a draw
        public static string Outcome(HistoryEntry h, string wallet) =>
            h.Creator == h.Opponent ? "cancel" : h.Winner == wallet ? "win"
            : h.Winner != h.Creator && h.Winner != h.Opponent ? "draw" : "lose";
    }

    public static class Accounts
    {
        static IResult Ok(string key) => Results.Json(new { success = key, payload = new { status = true } });
        static IResult Error(string key, int status) => Results.Json(new { error = key }, statusCode: status);
        static IResult Expired(string why) => Results.Json(new { message = why }, statusCode: 401);
        static string Iso(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        static string Email(JsonElement b) => (Body.Str(b, "email") ?? "").Trim().ToLowerInvariant();

        static Account Auth(Store store, HttpRequest req, out IResult fail)
        {
            string header = req.Headers.Authorization.ToString();
            string token = header.StartsWith("Bearer ") ? header.Substring(7) : "";
            Account a = store.CheckToken(token, "access", out string why);
            fail = a == null ? Expired(why) : null;
            return a;
        }

        static object Profile(Store store, Account a)
        {
            int Count(string type, string outcome) =>
                store.GamesOf(a.Wallet).Count(h => h.Type == type && Store.Outcome(h, a.Wallet) == outcome);
            return new
            {
                profile = new
                {
                    id = a.Id, playerId = a.Id, referralId = a.ReferralId, selectedCastle = a.SelectedCastle, email = a.Email,
                    walletAddress = a.Wallet, domainAddress = a.Domain, referralProgress = a.ReferrerId != 0,
                    trainingCompleted = a.StepsDone > 0, aiMatchesCompleted = a.StepsDone > 1, freeMatchesCompleted = a.StepsDone > 2,
                    cryptoMatchesCompleted = a.StepsDone > 3, rareNftReceived = a.StepsDone > 4,
                    freeGamesWin = Count("free", "win"), freeGamesLose = Count("free", "lose"), freeGamesDraw = Count("free", "draw"),
                    agentGamesWin = Count("agent", "win"), agentGamesLose = Count("agent", "lose"), agentGamesDraw = Count("agent", "draw"),
                    cryptoGamesWin = Count("crypto", "win"), cryptoGamesLose = Count("crypto", "lose"), cryptoGamesDraw = Count("crypto", "draw"),
                    createdAt = Iso(a.CreatedAt), updatedAt = Iso(a.UpdatedAt)
                }
            };
        }

        // code, type, thresholds; progress is counted from the account's game history
        static readonly (int Id, string Code, string Type, int[] Thresholds)[] Catalog =
        {
            (1, "matchesPlayed", "standard", new[] { 1, 10, 50 }),
            (2, "matchesWon", "standard", new[] { 1, 10, 50 }),
            (3, "cryptoMatchesWon", "standard", new[] { 1, 5, 25 }),
            (4, "playMatchDraw", "extra", new[] { 1, 5, 10 }),
            (5, "maxBetAmberWin", "extra", new[] { 100, 1000, 10000 }),
            (6, "cleanMatchWin", "extra", new[] { 1, 10, 50 })
        };

        static long Progress(Store store, string wallet, string code)
        {
            List<HistoryEntry> games = store.GamesOf(wallet).Where(h => Store.Outcome(h, wallet) != "cancel").ToList();
            IEnumerable<HistoryEntry> won = games.Where(h => Store.Outcome(h, wallet) == "win");
            switch (code)
            {
                case "matchesPlayed": return games.Count;
                case "matchesWon": return won.Count();
                case "cryptoMatchesWon": return won.Count(h => h.Type == "crypto");
                case "playMatchDraw": return games.Count(h => Store.Outcome(h, wallet) == "draw");
                case "cleanMatchWin": return store.Metrics.TryGetValue(wallet, out var m) && m.TryGetValue(code, out long n) ? n : 0;
                default: return won.Select(h => (long)decimal.Parse(h.Bet, CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();
            }
        }

        // A POST with a JSON body, handled under the store's lock.
        static void Post(WebApplication app, Store store, string path, Func<JsonElement, IResult> handle)
        {
            app.MapPost(path, async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                lock (store)
                    return handle(b);
            });
        }

        // The same for a /user/* call, given the account of its Bearer access token.
        static void User(WebApplication app, Store store, string path, Func<Account, JsonElement, IResult> handle)
        {
            app.MapPost(path, async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                lock (store)
                {
                    Account a = Auth(store, req, out IResult fail);
                    return a == null ? fail : handle(a, b);
                }
            });
        }

        static void DropSessions(Store store, Account a)
        {
            foreach (string t in store.RefreshTokens.Where(r => r.Value.User == a.Id).Select(r => r.Key).ToList())
                store.RefreshTokens.Remove(t);
        }

        public static void Map(WebApplication app, Store store)
        {
            Post(app, store, "/register", b =>
            {
                string email = Email(b), password = Body.Str(b, "password"), referrer = (Body.Str(b, "referrerId") ?? "").Trim();
                if (email == "" || string.IsNullOrEmpty(password))
                    return Error("player-notification-register-empty-fields", 400);
                if (!email.Contains('@'))
                    return Error("player-notification-invalid-email", 400);
                Account a = store.ByEmail(email);
                if (a != null && a.Verified)
                    return Error("player-notification-email-taken", 409);
                Account by = store.Accounts.FirstOrDefault(x => x.Verified && referrer != ""
                    && string.Equals(x.ReferralId, referrer, StringComparison.OrdinalIgnoreCase));
                if (referrer != "" && by == null)
                    return Error("player-notification-referrer-not-found", 404);
                a ??= store.New(email);
                store.SetPassword(a, password);
                a.ReferrerId = by?.Id ?? 0;
                a.Code = Store.NewCode();
                Store.Mail(email, "your verification code is " + a.Code);
                return Ok("player-notification-register-code-sent");
            });

            Post(app, store, "/verify-code", b =>
            {
                Account a = store.ByEmail(Email(b));
                if (a == null || a.PasswordHash != Store.Hash(a.Salt, Body.Str(b, "password") ?? ""))
                    return Error("player-notification-invalid-credentials", 401);
                if (a.Verified)
                    return Error("player-notification-already-verified", 409);
                if (a.Code != (Body.Str(b, "code") ?? "").Trim())
                    return Error("player-notification-code-invalid", 400);
                a.Verified = true;
                a.Code = null;
                a.CreatedAt = a.UpdatedAt = DateTime.UtcNow;
                return Ok("player-notification-code-verified");
            });

            Post(app, store, "/login", b =>
            {
                Account a = store.ByEmail(Email(b));
                if (a == null || a.PasswordHash != Store.Hash(a.Salt, Body.Str(b, "password") ?? ""))
                    return Error("player-notification-invalid-credentials", 401);
                if (!a.Verified)
                    return Error("player-notification-email-not-verified", 403);
                string refresh = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
                store.RefreshTokens[refresh] = (a.Id, DateTime.UtcNow.AddSeconds(store.RefreshSeconds));
                return Results.Json(new { payload = new { accessToken = store.MakeToken(a.Id, "access"), refreshToken = refresh } });
            });

            Post(app, store, "/verification-token", b =>
            {
                Account a = store.CheckToken(Body.Str(b, "accessToken"), "access", out string why);
                return a == null ? Expired(why) : Results.Json(new { payload = new { accessToken = store.MakeToken(a.Id, "wallet") } });
            });

            Post(app, store, "/refresh-token", b =>
            {
                string refresh = Body.Str(b, "refreshToken") ?? "";
                if (store.RefreshTokens.TryGetValue(refresh, out var entry) && entry.Expires > DateTime.UtcNow
                    && store.Accounts.Any(a => a.Id == entry.User))
                    return Results.Json(new { payload = new { accessToken = store.MakeToken(entry.User, "access") } });
                store.RefreshTokens.Remove(refresh);
                return Results.Json(new { error = "player-notification-session-expired", payload = new { accessToken = "" } }, statusCode: 403);
            });

            Post(app, store, "/logout", b => store.RefreshTokens.Remove(Body.Str(b, "refreshToken") ?? "")
                ? Ok("player-notification-logout-success") : Error("player-notification-session-expired", 400));

            app.MapDelete("/delete-account", (HttpRequest req) =>
            {
                lock (store)
                {
                    Account a = Auth(store, req, out IResult fail);
                    if (a == null)
                        return fail;
                    store.Accounts.Remove(a);
                    DropSessions(store, a);
                    return Ok("player-notification-account-deleted");
                }
            });

            Post(app, store, "/request-password-reset", b =>
            {
                Account a = store.ByEmail(Email(b));
                if (a == null || !a.Verified)
                    return Error("player-notification-account-not-found", 404);
                a.ResetCode = Store.NewCode();
                Store.Mail(a.Email, "your password reset code is " + a.ResetCode);
                return Ok("player-notification-reset-code-sent");
            });

            Post(app, store, "/reset-password", b =>
            {
                Account a = store.ByEmail(Email(b));
                string password = Body.Str(b, "password");
                if (a == null || a.ResetCode == null || a.ResetCode != (Body.Str(b, "code") ?? "").Trim())
                    return Error("player-notification-code-invalid", 400);
                if (string.IsNullOrEmpty(password))
                    return Error("player-notification-reset-empty-fields", 400);
                store.SetPassword(a, password);
                a.ResetCode = null;
                a.UpdatedAt = DateTime.UtcNow;
                DropSessions(store, a);
                return Ok("player-notification-password-changed");
            });

            Post(app, store, "/version/check", b => Body.Str(b, "version") == null
                ? Results.Json(new { error = "version missing" }, statusCode: 400)
                : Results.Json(new { matches = Body.Str(b, "version") == store.GameVersion }));

            User(app, store, "/user/profile", (a, b) =>
            {
                string domain = Body.Str(b, "domainAddress");
                if (!string.IsNullOrEmpty(domain) && (Body.Str(b, "walletAddress") ?? "").ToLowerInvariant() == a.Wallet)
                {
                    a.Domain = domain;
                    a.UpdatedAt = DateTime.UtcNow;
                }
                return Results.Json(Profile(store, a));
            });

            User(app, store, "/user/complete-step", (a, b) =>
            {
                int step = Array.IndexOf(Store.Steps, Body.Str(b, "step"));
                if (step < 0)
                    return Results.Json(new { error = "unknown step" }, statusCode: 400);
                if (step > a.StepsDone)
                    return Results.Json(new { error = "complete " + Store.Steps[a.StepsDone] + " first" }, statusCode: 409);
                if (step == a.StepsDone)
                {
                    a.StepsDone++;
                    a.UpdatedAt = DateTime.UtcNow;
                    if (a.StepsDone == Store.Steps.Length)
                        a.CompletedAt = a.UpdatedAt;
                }
                return Results.Json(Profile(store, a));
            });

            User(app, store, "/user/profile/castle", (a, b) =>
            {
                if (!int.TryParse(Body.Str(b, "selectedCastle"), out int castle) || castle < 0)
                    return Results.Json(new { error = "bad castle id" }, statusCode: 400);
                a.SelectedCastle = castle;
                a.UpdatedAt = DateTime.UtcNow;
                return Results.Json(Profile(store, a));
            });

            User(app, store, "/user/referrals", (a, b) =>
            {
                List<Account> mine = store.Accounts.Where(x => x.Verified && x.ReferrerId == a.Id).ToList();
                return Results.Json(new
                {
                    referralRegistered = mine.Count, referralCrypto = mine.Count(x => x.StepsDone > 3), referralNft = mine.Count(x => x.StepsDone > 4)
                });
            });

            User(app, store, "/user/referrals-statistics", (a, b) => Results.Json(new
            {
                referrals = store.Accounts.Where(x => x.Verified && x.ReferrerId == a.Id).Select(x => new
                {
                    walletAddress = x.Wallet, registerDate = Iso(x.CreatedAt), trainingCompleted = x.StepsDone > 0,
                    freeMatchesCompleted = x.StepsDone > 2, aiMatchesCompleted = x.StepsDone > 1, cryptoMatchesCompleted = x.StepsDone > 3,
                    rareNftReceived = x.StepsDone > 4, completedAt = x.StepsDone == Store.Steps.Length ? Iso(x.CompletedAt) : ""
                }).ToList()
            }));

            User(app, store, "/user/history-games", (a, b) =>
            {
                string wallet = (Body.Str(b, "walletName") ?? "").ToLowerInvariant(), type = Body.Str(b, "matchType") ?? "";
                int.TryParse(Body.Str(b, "pageSize"), out int size);
                IEnumerable<HistoryEntry> games = store.GamesOf(wallet).Where(h => type == "" || h.Type == type).Reverse();
                return Results.Json(new
                {
                    games = (size > 0 ? games.Take(size) : games).Select(h => new
                    {
                        game_id = h.GameId, creator_wallet = h.Creator, bet = h.Bet, opponent_wallet = h.Opponent,
                        game_type = h.Type, tableCards = new string[0], winner_wallet = h.Winner, createdAt = Iso(h.CreatedAt)
                    }).ToList()
                });
            });

            User(app, store, "/user/get-selected-castles", (a, b) => Results.Json(new
            {
                playerCastle = store.ByWallet(Body.Str(b, "playerWallet"))?.SelectedCastle ?? -1,
                opponentCastle = store.ByWallet(Body.Str(b, "opponentWallet"))?.SelectedCastle ?? -1
            }));

            app.MapGet("/user/achievements", (HttpRequest req, string type) =>
            {
                lock (store)
                {
                    Account a = Auth(store, req, out IResult fail);
                    if (a == null)
                        return fail;
                    return Achievements(store, a.Wallet, type);
                }
            });
        }

        // The achievements of a wallet with their level and progress; the game server reads them too (Operator.cs). The level is
        // the threshold being worked on, from 1 (the game's AchievementRow and StatTracker read it so); completed past the last.
        public static IResult Achievements(Store store, string wallet, string type) => Results.Json(new
        {
            achievements = Catalog.Where(c => type == null || c.Type == type).Select(c =>
            {
                long progress = Progress(store, wallet, c.Code);
                int passed = c.Thresholds.Count(t => progress >= t);
                return new
                {
                    id = c.Id, code = c.Code, metricCode = c.Code, name = "achievement-" + c.Code + "-name", description = "achievement-" + c.Code + "-description",
                    type = c.Type, thresholds = c.Thresholds, current = progress, progress,
                    level = Math.Min(passed + 1, c.Thresholds.Length), completed = passed == c.Thresholds.Length
                };
            }).ToList()
        });
    }
}

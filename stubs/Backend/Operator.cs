// Stand-in for the operator service the game server calls at OPERATOR_URL (OperatorService, UDService) and for
// the feed of chain games its MatchMaker takes (MatchMaker.ProcessGamesData). Uses the accounts of Accounts.cs
// and the chain of Chain.cs.
// POST /push {token,message} and POST /push/topic {message}: printed on this console (its stand-in for device
//   pushes); 200 plain text.
// POST /endGame {gameId:int,winner:"0x.."}: settles battle game gameId on the chain (Chain.Settle: a player of the
//   game wins 2 x stakes less the fee, any other winner such as the zero address is a draw and refunds both, a game
//   nobody joined is refunded); the result goes into the game history of Accounts.cs. 200 plain text (again 200
//   for a game already finished), 404 {"error"} for an unknown game, 400 {"error"} for a malformed call.
// POST /api/metrics {walletAddress,metrics:{code:n}} (the game server's DATABASE_URL is this server's /api): a
//   player's metrics of one match, added to the account's totals; 200 plain text. GET /api/achievements?walletAddress=
//   a wallet's achievements, as /user/achievements gives them (the game server checks a match's level-ups with them).
// POST /getDomain {walletAddress}: plain text, the domain the account of that wallet chose (the domainAddress it
//   sent with /user/profile), else the address itself.
// POST /getWalletAddress {walletAddress:"<domain>"}: plain text, the wallet of the account with that domain, else
//   the text sent.
// GET /games: the feed, as GamesArray (Model/GameData.cs) for JsonUtility:
//   {"games":[{"id":1,"stakes":"100","player1":"0x..","player1Domain":"","player2":"0x00..00","player2Domain":"",
//   "winner":"0x00..00"}]}: the battle games not finished (Ready, player2 the zero address, or InGame), oldest
//   first; stakes = one player's bet in whole Amber ("12.5" for a fraction; MatchMaker keeps the part before the
//   "."); domains "" when none. MatchData.state is a BigInteger, which JsonUtility can't carry, so it is left
//   out: MatchMaker never reads it, and a finished game is simply no longer listed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Backend
{
    public static class Operator
    {
        public static void Map(WebApplication app, Store store)
        {
            Chain chain = store.Chain;

            app.MapPost("/push", async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                string token = Body.Str(b, "token"), message = Body.Str(b, "message");
                Console.WriteLine("[push to " + token + "] " + message);
                return Results.Text("pushed to " + token);
            });

            app.MapPost("/push/topic", async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                string message = Body.Str(b, "message");
                Console.WriteLine("[push to all] " + message);
                return Results.Text("pushed to all");
            });

            app.MapPost("/endGame", async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                if (!int.TryParse(Body.Str(b, "gameId"), out int id))
                    return Results.Json(new { error = "gameId missing" }, statusCode: 400);
                lock (store)
                {
                    if (id < 1 || id > chain.Games.Count)
                        return Results.Json(new { error = "no game " + id }, statusCode: 404);
                    try
                    {
                        string result = chain.Settle(id, Body.Str(b, "winner") ?? Chain.Zero);
                        Console.WriteLine("[endGame] " + result);
                        return Results.Text(result);
                    }
                    catch (ChainError e)
                    {
                        return Results.Json(new { error = e.Message }, statusCode: e.Status);
                    }
                }
            });

            app.MapPost("/api/metrics", async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                string wallet = Body.Str(b, "walletAddress")?.ToLowerInvariant() ?? "";
                lock (store)
                {
                    if (!store.Metrics.TryGetValue(wallet, out var totals)) store.Metrics[wallet] = totals = new Dictionary<string, long>();
                    foreach (JsonProperty metric in b.GetProperty("metrics").EnumerateObject())
                        totals[metric.Name] = totals.GetValueOrDefault(metric.Name) + metric.Value.GetInt64();
                }
                Console.WriteLine("[metrics] " + wallet + " " + b.GetProperty("metrics"));
                return Results.Text("saved");
            });

            app.MapGet("/api/achievements", (string walletAddress) =>
            {
                lock (store)
                    return Accounts.Achievements(store, walletAddress?.ToLowerInvariant() ?? "", null);
            });

            app.MapPost("/getDomain", async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                string wallet = Body.Str(b, "walletAddress") ?? "";
                lock (store)
                {
                    string domain = store.DomainOf(wallet);
                    return Results.Text(domain != "" ? domain : wallet);
                }
            });

            app.MapPost("/getWalletAddress", async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                string domain = Body.Str(b, "walletAddress") ?? "";
                lock (store)
                {
                    Account a = store.Accounts.FirstOrDefault(x => x.Verified && x.Domain != "" && x.Domain == domain);
                    return Results.Text(a != null ? a.Wallet : domain);
                }
            });

            app.MapGet("/games", () =>
            {
                lock (store)
                {
                    return Results.Json(new
                    {
                        games = chain.Games.Where(g => g.State != 2).Select(g => new
                        {
                            id = g.Id, stakes = Chain.Tokens(g.Stakes), player1 = g.Player1, player1Domain = store.DomainOf(g.Player1),
                            player2 = g.Player2, player2Domain = store.DomainOf(g.Player2), winner = g.Winner
                        }).ToList()
                    });
                }
            });
        }
    }
}

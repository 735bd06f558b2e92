// Stand-in for the chain the game reaches through the Thirdweb SDK (chain id 137 in the code; one chain here):
// native POL balances, the Amber ERC-20, the battle contract and the castle NFT (ERC-1155), state in memory, plus
// the gas station that PolygonGasStationService reads. The Thirdweb stand-in is its client.
//
// Settings: AMBER_CONTRACT (default 0x00000000000000000000000000000000000a4be7) and BATTLE_CONTRACT (default
// 0x0000000000000000000000000000000000ba771e) are the addresses the game's profile (ActiveEnvironment.json) names;
// CHAIN_FILE (default chain.json beside the program, copied from stubs/Backend/chain.json) holds the opening
// balances: "default" {native, amber} in whole tokens for any address first seen, "accounts" {address: {native,
// amber, nft}} for given ones (lowercase addresses; the contracts and the zero address open empty; nft {"token id":
// "count"}: the castle NFTs it holds, fixed), "nftContract" (the castle NFT's address, the profile's
// nftCastleContract), "refundAddress" (the winner a draw is recorded with; ProfileTable reads that winner as a
// refund), "feePercent" (the battle contract keeps it from a win: ProfileTable shows a win as 2 x stakes x 0.9) and
// "gas" (the gas station's numbers in gwei).
//
// HTTP API (JSON). Addresses are "0x" + 40 hex, taken in any case, answered in lowercase. Every integer (wei
// amounts, game ids, counts) is a JSON string of decimal digits, "-" first only in getPnL; requests may also send
// JSON numbers. Errors: 400 {"error":".."} for a malformed call or an unknown contract/method, 409 {"error":".."}
// when the call reverts (balance, allowance, game state, sender); a reverted call changes nothing.
// POST /chain/read {"contract":"0x..","method":"..","args":[..]} -> 200 {"result":..}
//   Amber  balanceOf(owner) -> "wei"; allowance(owner, spender) -> "wei"
//   Battle getGame(id) -> ["state","stakes","player1","player2","winner","unit"]: state 0 Ready, 1 InGame,
//            2 Finished; stakes = the bet of one player in wei; player2 and winner are the zero address until set;
//            unit = creation time, unix seconds. Cancelled: player2 = winner = player1. Draw: winner = refundAddress.
//          getTotalWonOf(a), getTotalLostOf(a), getTotalDrawnOf(a) -> "n"; getPnL(a) -> signed "wei" (winnings
//            less stakes); getAllPlayedOf(a) -> ["id", ..] oldest first (created or joined)
//   NFT    balanceOf(owner, tokenId) -> "n" (as the owner's nft opening gives it)
// POST /chain/write {"from":"0x..","contract":"0x..","method":"..","value":"wei","args":[..]}
//   -> 200 {"transactionHash":"0x<64 hex>"}. value (native wei, default "0") only on the payable createGame and
//   joinGame; it goes to the battle contract.
//   Amber  approve(spender, amount); transfer(to, amount); transferFrom(owner, to, amount) (spends the allowance
//            owner gave to from)
//   Battle createGame(bet): pulls bet Amber from `from` (allowance(from, battle) >= bet); ids are 1, 2, ..
//          joinGame(id): pulls the same bet from `from` (not player1) into a Ready game, which becomes InGame
//          cancelGame(id): player1 only, Ready only: refunds the bet, the game is Finished
//   A game is settled by the operator's /endGame (Operator.cs): the winner gets 2 x stakes less feePercent;
//   a draw refunds both stakes.
// POST /chain/transfer {"from":"0x..","to":"0x..","value":"wei","token":"0x.."} -> 200 {"transactionHash":".."}:
//   token null, "" or 0xEeeeeEeeeEeEeeEeEeEeeEEEeeeeEeeeeeeeEEeE sends native POL; token = Amber sends Amber.
// GET /chain/balance/{address}[?token=0x..] -> 200 {"balance":"wei"} (native, or that token's)
// GET /gasstation/v2 -> {"safeLow":{"maxPriorityFee":n,"maxFee":n},"standard":{..},"fast":{..},
//   "estimatedBaseFee":n,"blockTime":n,"blockNumber":n} in gwei: the base fee is gas.baseFeeGwei raised 12.5 %
//   for each transaction of the last minute; maxFee = base fee + tip; each transaction is one block.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Backend
{
    public class ChainError : Exception
    {
        public readonly int Status;
        public ChainError(int status, string message) : base(message) { Status = status; }
    }

    public class Game
    {
        public int Id;
        public int State;
        public BigInteger Stakes;
        public string Player1, Player2, Winner;
        public long Unit;
    }

    public class Chain
    {
        public const string Zero = "0x0000000000000000000000000000000000000000";
        const string NativeToken = "0xeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee";
        static readonly BigInteger OneToken = BigInteger.Pow(10, 18);

        public class Opening
        {
            public string Native { get; set; }
            public string Amber { get; set; }
            public Dictionary<string, string> Nft { get; set; }
        }
        public class GasSettings
        {
            public decimal BaseFeeGwei { get; set; }
            public decimal SafeLowTipGwei { get; set; }
            public decimal StandardTipGwei { get; set; }
            public decimal FastTipGwei { get; set; }
            public int BlockTimeSeconds { get; set; }
        }
        public class Settings
        {
            public Opening Default { get; set; }
            public Dictionary<string, Opening> Accounts { get; set; }
            public string NftContract { get; set; }
            public string RefundAddress { get; set; }
            public int FeePercent { get; set; }
            public GasSettings Gas { get; set; }
        }
        class Record { public BigInteger Won, Lost, Drawn, PnL; public List<int> Played = new List<int>(); }

        public readonly string Amber, Battle, Nft;
        public readonly List<Game> Games = new List<Game>();
        public event Action<Game> GameFinished;
        readonly Settings settings;
        readonly string refund;
        readonly Dictionary<string, BigInteger> native = new Dictionary<string, BigInteger>();
        readonly Dictionary<string, BigInteger> amber = new Dictionary<string, BigInteger>();
        readonly Dictionary<string, BigInteger> allowance = new Dictionary<string, BigInteger>();
        readonly Dictionary<string, Record> records = new Dictionary<string, Record>();
        readonly List<DateTime> txTimes = new List<DateTime>();

        public Chain(string file, string amberAddress, string battleAddress)
        {
            settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(file),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            Amber = Addr(amberAddress);
            Battle = Addr(battleAddress);
            refund = Addr(settings.RefundAddress);
            Nft = string.IsNullOrEmpty(settings.NftContract) ? null : Addr(settings.NftContract);
        }

        public static string Addr(string s)
        {
            string a = (s ?? "").Trim().ToLowerInvariant();
            if (!Regex.IsMatch(a, "^0x[0-9a-f]{40}$"))
                throw new ChainError(400, "bad address: " + s);
            return a;
        }

        public static BigInteger Uint(string s)
        {
            if (!BigInteger.TryParse(s ?? "", NumberStyles.None, CultureInfo.InvariantCulture, out BigInteger v))
                throw new ChainError(400, "bad number: " + s);
            return v;
        }

        static BigInteger Wei(string tokens)
        {
            return string.IsNullOrEmpty(tokens) ? BigInteger.Zero
                : new BigInteger(decimal.Parse(tokens, CultureInfo.InvariantCulture) * 1000000000m) * 1000000000;
        }

        // wei as whole tokens: "100", "12.5"
        public static string Tokens(BigInteger wei)
        {
            BigInteger whole = BigInteger.DivRem(wei, OneToken, out BigInteger rest);
            string frac = BigInteger.Abs(rest).ToString().PadLeft(18, '0').TrimEnd('0');
            return whole + (frac.Length > 0 ? "." + frac : "");
        }

        Opening OpeningOf(string a) => a == Amber || a == Battle || a == Nft || a == Zero ? null
            : settings.Accounts != null && settings.Accounts.TryGetValue(a, out Opening given) ? given : settings.Default;

        void Open(string a)
        {
            if (native.ContainsKey(a))
                return;
            Opening o = OpeningOf(a);
            native[a] = Wei(o?.Native);
            amber[a] = Wei(o?.Amber);
        }

        BigInteger Native(string a) { Open(a); return native[a]; }
        BigInteger AmberOf(string a) { Open(a); return amber[a]; }
        BigInteger NftOf(string a, BigInteger id)
        {
            Dictionary<string, string> held = OpeningOf(a)?.Nft;
            return held != null && held.TryGetValue(id.ToString(), out string n) ? Uint(n) : 0;
        }
        Record RecordOf(string a) { return records.TryGetValue(a, out Record r) ? r : records[a] = new Record(); }
        static string Key(string owner, string spender) => owner + "|" + spender;
        BigInteger Allowance(string owner, string spender) => allowance.TryGetValue(Key(owner, spender), out BigInteger v) ? v : 0;

        static void Require(bool ok, string why)
        {
            if (!ok)
                throw new ChainError(409, why);
        }

        static string Arg(string[] args, int i)
        {
            if (args == null || args.Length <= i)
                throw new ChainError(400, "missing argument " + (i + 1));
            return args[i];
        }

        void MoveAmber(string from, string to, BigInteger value)
        {
            Require(value >= 0, "negative amount");
            Require(AmberOf(from) >= value, "Amber balance too low");
            amber[from] -= value;
            amber[to] = AmberOf(to) + value;
        }

        void MoveNative(string from, string to, BigInteger value)
        {
            Require(value >= 0, "negative amount");
            Require(Native(from) >= value, "POL balance too low");
            native[from] -= value;
            native[to] = Native(to) + value;
        }

        // the battle contract pulls an Amber bet it was approved for
        void PullBet(string player, BigInteger bet)
        {
            Require(Allowance(player, Battle) >= bet, "Amber allowance to the battle contract too low");
            MoveAmber(player, Battle, bet);
            allowance[Key(player, Battle)] -= bet;
        }

        Game GameAt(string id)
        {
            BigInteger n = Uint(id);
            Require(n >= 1 && n <= Games.Count, "no game " + id);
            return Games[(int)n - 1];
        }

        string Tx(string from, string what)
        {
            txTimes.Add(DateTime.UtcNow);
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(txTimes.Count + ":" + from + ":" + what + ":" + DateTime.UtcNow.Ticks));
            return "0x" + Convert.ToHexString(h).ToLowerInvariant();
        }

        public object Read(string contract, string method, string[] args)
        {
            contract = Addr(contract);
            if (contract == Amber && method == "balanceOf")
                return AmberOf(Addr(Arg(args, 0))).ToString();
            if (contract == Amber && method == "allowance")
                return Allowance(Addr(Arg(args, 0)), Addr(Arg(args, 1))).ToString();
            if (contract == Nft && method == "balanceOf")
                return NftOf(Addr(Arg(args, 0)), Uint(Arg(args, 1))).ToString();
            if (contract == Battle)
            {
                switch (method)
                {
                    case "getGame":
                        Game g = GameAt(Arg(args, 0));
                        return new[] { g.State.ToString(), g.Stakes.ToString(), g.Player1, g.Player2, g.Winner, g.Unit.ToString() };
                    case "getTotalWonOf": return RecordOf(Addr(Arg(args, 0))).Won.ToString();
                    case "getTotalLostOf": return RecordOf(Addr(Arg(args, 0))).Lost.ToString();
                    case "getTotalDrawnOf": return RecordOf(Addr(Arg(args, 0))).Drawn.ToString();
                    case "getPnL": return RecordOf(Addr(Arg(args, 0))).PnL.ToString();
                    case "getAllPlayedOf": return RecordOf(Addr(Arg(args, 0))).Played.Select(i => i.ToString()).ToArray();
                }
            }
            throw new ChainError(400, "no read " + method + " on " + contract);
        }

        public string Write(string from, string contract, string method, BigInteger value, string[] args)
        {
            from = Addr(from);
            contract = Addr(contract);
            bool payable = contract == Battle && (method == "createGame" || method == "joinGame");
            Require(value == 0 || payable, method + " is not payable");
            Require(Native(from) >= value, "POL balance too low");
            if (contract == Amber)
            {
                switch (method)
                {
                    case "approve":
                        string spender = Addr(Arg(args, 0));
                        allowance[Key(from, spender)] = Uint(Arg(args, 1));
                        return Tx(from, method);
                    case "transfer":
                        MoveAmber(from, Addr(Arg(args, 0)), Uint(Arg(args, 1)));
                        return Tx(from, method);
                    case "transferFrom":
                        string owner = Addr(Arg(args, 0)), to = Addr(Arg(args, 1));
                        BigInteger amount = Uint(Arg(args, 2));
                        Require(Allowance(owner, from) >= amount, "allowance too low");
                        MoveAmber(owner, to, amount);
                        allowance[Key(owner, from)] -= amount;
                        return Tx(from, method);
                }
            }
            if (contract == Battle)
            {
                switch (method)
                {
                    case "createGame":
                        BigInteger bet = Uint(Arg(args, 0));
                        Require(bet > 0, "bet must be above zero");
                        PullBet(from, bet);
                        MoveNative(from, Battle, value);
                        Game created = new Game { Id = Games.Count + 1, Stakes = bet, Player1 = from, Player2 = Zero, Winner = Zero,
                            Unit = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                        Games.Add(created);
                        RecordOf(from).Played.Add(created.Id);
                        return Tx(from, method + ":" + created.Id);
                    case "joinGame":
                        Game joined = GameAt(Arg(args, 0));
                        Require(joined.State == 0, "game " + joined.Id + " is not open");
                        Require(joined.Player1 != from, "player1 can't join own game");
                        PullBet(from, joined.Stakes);
                        MoveNative(from, Battle, value);
                        joined.Player2 = from;
                        joined.State = 1;
                        RecordOf(from).Played.Add(joined.Id);
                        return Tx(from, method + ":" + joined.Id);
                    case "cancelGame":
                        Game cancelled = GameAt(Arg(args, 0));
                        Require(cancelled.Player1 == from, "only player1 can cancel");
                        Require(cancelled.State == 0, "game " + cancelled.Id + " is not open");
                        Cancel(cancelled);
                        return Tx(from, method + ":" + cancelled.Id);
                }
            }
            throw new ChainError(400, "no write " + method + " on " + contract);
        }

        void Cancel(Game g)
        {
            MoveAmber(Battle, g.Player1, g.Stakes);
            g.Player2 = g.Player1;
            g.Winner = g.Player1;
            g.State = 2;
            GameFinished?.Invoke(g);
        }

        // The operator's settlement: a player of the game wins 2 x stakes less the fee; anyone else (the game server
        // sends the zero address) is a draw and both stakes go back. A game nobody joined is cancelled.
        public string Settle(int id, string winner)
        {
            Game g = GameAt(id.ToString());
            if (g.State == 2)
                return "game " + id + " was already finished";
            if (g.State == 0)
            {
                Cancel(g);
                return "game " + id + " had no second player: bet refunded to " + g.Player1;
            }
            winner = Addr(winner);
            if (winner == g.Player1 || winner == g.Player2)
            {
                string loser = winner == g.Player1 ? g.Player2 : g.Player1;
                BigInteger payout = g.Stakes * 2 * (100 - settings.FeePercent) / 100;
                MoveAmber(Battle, winner, payout);
                RecordOf(winner).Won++;
                RecordOf(winner).PnL += payout - g.Stakes;
                RecordOf(loser).Lost++;
                RecordOf(loser).PnL -= g.Stakes;
                g.Winner = winner;
            }
            else
            {
                MoveAmber(Battle, g.Player1, g.Stakes);
                MoveAmber(Battle, g.Player2, g.Stakes);
                RecordOf(g.Player1).Drawn++;
                RecordOf(g.Player2).Drawn++;
                g.Winner = refund;
            }
            g.State = 2;
            Tx(Battle, "endGame:" + id);
            GameFinished?.Invoke(g);
            return g.Winner == refund ? "game " + id + " drawn: stakes refunded" : "game " + id + " won by " + g.Winner;
        }

        public string Transfer(string from, string to, BigInteger value, string token)
        {
            from = Addr(from);
            to = Addr(to);
            string t = string.IsNullOrEmpty(token) ? NativeToken : Addr(token);
            if (t == NativeToken)
                MoveNative(from, to, value);
            else if (t == Amber)
                MoveAmber(from, to, value);
            else
                throw new ChainError(400, "unknown token " + token);
            return Tx(from, "transfer:" + to + ":" + value);
        }

        public string Balance(string address, string token)
        {
            string a = Addr(address);
            if (string.IsNullOrEmpty(token) || token.ToLowerInvariant() == NativeToken)
                return Native(a).ToString();
            if (Addr(token) == Amber)
                return AmberOf(a).ToString();
            throw new ChainError(400, "unknown token " + token);
        }

        public object GasStation()
        {
            GasSettings gas = settings.Gas;
            int recent = txTimes.Count(t => t > DateTime.UtcNow.AddMinutes(-1));
            decimal baseFee = Math.Round(gas.BaseFeeGwei * (1 + 0.125m * recent), 6);
            object Tier(decimal tip) => new { maxPriorityFee = tip, maxFee = baseFee + tip };
            return new
            {
                safeLow = Tier(gas.SafeLowTipGwei),
                standard = Tier(gas.StandardTipGwei),
                fast = Tier(gas.FastTipGwei),
                estimatedBaseFee = baseFee,
                blockTime = gas.BlockTimeSeconds,
                blockNumber = txTimes.Count
            };
        }
    }

    public static class ChainApi
    {
        static string[] Args(JsonElement body)
        {
            if (!body.TryGetProperty("args", out JsonElement a) || a.ValueKind != JsonValueKind.Array)
                return new string[0];
            return a.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText()).ToArray();
        }

        static IResult Run(Store store, Func<object> call)
        {
            try
            {
                lock (store)
                    return Results.Json(call());
            }
            catch (ChainError e)
            {
                return Results.Json(new { error = e.Message }, statusCode: e.Status);
            }
        }

        public static void Map(WebApplication app, Store store)
        {
            Chain chain = store.Chain;
            app.MapPost("/chain/read", async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                return Run(store, () => new { result = chain.Read(Body.Str(b, "contract"), Body.Str(b, "method"), Args(b)) });
            });
            app.MapPost("/chain/write", async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                return Run(store, () => new
                {
                    transactionHash = chain.Write(Body.Str(b, "from"), Body.Str(b, "contract"), Body.Str(b, "method"),
                        Chain.Uint(Body.Str(b, "value") ?? "0"), Args(b))
                });
            });
            app.MapPost("/chain/transfer", async (HttpRequest req) =>
            {
                JsonElement b = await Body.Read(req);
                return Run(store, () => new
                {
                    transactionHash = chain.Transfer(Body.Str(b, "from"), Body.Str(b, "to"), Chain.Uint(Body.Str(b, "value")), Body.Str(b, "token"))
                });
            });
            app.MapGet("/chain/balance/{address}", (string address, string token) =>
                Run(store, () => new { balance = chain.Balance(address, token) }));
            app.MapGet("/gasstation/v2", () => Run(store, () => chain.GasStation()));
        }
    }
}

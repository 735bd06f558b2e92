// Stand-in for the Thirdweb SDK (namespace Thirdweb): wallets, native and ERC-20 balances and transfers, contract
// reads and writes, as the game calls them. The chain is the in-memory one of the back-end stand-in (stubs/Backend,
// Chain.cs), reached over HTTP; one chain stands for every chain id.
// Setting: CHAIN_URL, the base URL of that back end (default http://127.0.0.1:5080, the README's port for it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Thirdweb
{
    public enum AuthProvider { AuthEndpoint, Guest }

    public interface IThirdwebWallet
    {
        Task<string> GetAddress();
        Task Disconnect();
    }

    public class ThirdwebTransactionReceipt
    {
        public string TransactionHash { get; set; }
        public override string ToString() => TransactionHash;
    }

    public class ThirdwebContract
    {
        internal readonly string Address;

        // One chain stands for every chain id; the ABI is not needed to call the chain stand-in by method name.
        internal ThirdwebContract(string address)
        {
            if (!ChainClient.IsAddress(address))
                throw new ArgumentException("not a contract address: " + address);
            Address = address;
        }

        public static async Task<T> Read<T>(ThirdwebContract contract, string method, params object[] args)
        {
            JObject answer = await ChainClient.Post("/chain/read", new JObject
            {
                ["contract"] = contract.Address, ["method"] = method, ["args"] = ChainClient.Args(args)
            }, method);
            return (T)ChainClient.Convert(answer["result"], typeof(T));
        }

        public static async Task<ThirdwebTransactionReceipt> Write(IThirdwebWallet wallet, ThirdwebContract contract, string method,
            BigInteger weiValue, params object[] args)
        {
            string from = await wallet.GetAddress();
            JObject answer = await ChainClient.Post("/chain/write", new JObject
            {
                ["from"] = from, ["contract"] = contract.Address, ["method"] = method,
                ["value"] = weiValue.ToString(CultureInfo.InvariantCulture), ["args"] = ChainClient.Args(args)
            }, method);
            return new ThirdwebTransactionReceipt { TransactionHash = (string)answer["transactionHash"] };
        }
    }

    public static class ThirdwebExtensions
    {
        // Native balance in wei, or the balance of the ERC-20 at erc20ContractAddress.
        public static async Task<BigInteger> GetBalance(this IThirdwebWallet wallet, BigInteger chainId, string erc20ContractAddress = null)
        {
            string address = await wallet.GetAddress();
            string path = "/chain/balance/" + address
                + (string.IsNullOrEmpty(erc20ContractAddress) ? "" : "?token=" + Uri.EscapeDataString(erc20ContractAddress));
            JObject answer = await ChainClient.Get(path, "balance");
            return (BigInteger)ChainClient.Convert(answer["balance"], typeof(BigInteger));
        }

        // Sends native coin when tokenAddress is null or 0xEeee..., else an ERC-20 transfer of that token.
        public static async Task<ThirdwebTransactionReceipt> Transfer(this IThirdwebWallet wallet, BigInteger chainId, string toAddress,
            BigInteger weiAmount, string tokenAddress = ChainClient.NativeToken)
        {
            if (!ChainClient.IsAddress(toAddress))
                throw new ArgumentException("not an address: " + toAddress);
            string from = await wallet.GetAddress();
            JObject answer = await ChainClient.Post("/chain/transfer", new JObject
            {
                ["from"] = from, ["to"] = toAddress, ["value"] = weiAmount.ToString(CultureInfo.InvariantCulture),
                ["token"] = string.IsNullOrEmpty(tokenAddress) ? ChainClient.NativeToken : tokenAddress
            }, "transfer");
            return new ThirdwebTransactionReceipt { TransactionHash = (string)answer["transactionHash"] };
        }

        public static Task<T> Read<T>(this ThirdwebContract contract, string method, params object[] args)
        {
            return ThirdwebContract.Read<T>(contract, method, args);
        }
    }

    public static class Utils
    {
        // wei (decimal digits) as whole coins (18 decimals), cut to decimalsToDisplay places; thousands separated
        // by commas when addCommas.
        public static string ToEth(this string wei, int decimalsToDisplay = 4, bool addCommas = false)
        {
            BigInteger value = BigInteger.Parse(wei, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            BigInteger whole = BigInteger.DivRem(BigInteger.Abs(value), BigInteger.Pow(10, 18), out BigInteger rest);
            string text = whole.ToString(addCommas ? "N0" : "D", CultureInfo.InvariantCulture);
            if (decimalsToDisplay > 0)
                text += "." + rest.ToString("D18", CultureInfo.InvariantCulture).Substring(0, Math.Min(decimalsToDisplay, 18))
                    .PadRight(decimalsToDisplay, '0');
            return value.Sign < 0 ? "-" + text : text;
        }
    }

    // The HTTP client of the chain in stubs/Backend (its API is described at the top of stubs/Backend/Chain.cs).
    internal static class ChainClient
    {
        internal const string NativeToken = "0xEeeeeEeeeEeEeeEeEeEeeEEEeeeeEeeeeeeeEEeE";
        static readonly HttpClient http = new HttpClient();

        static string BaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("CHAIN_URL");
                return (string.IsNullOrEmpty(url) ? "http://127.0.0.1:5080" : url).TrimEnd('/');
            }
        }

        internal static bool IsAddress(string s) => s != null && Regex.IsMatch(s.Trim(), "^0[xX][0-9a-fA-F]{40}$");

        internal static async Task<JObject> Get(string path, string what)
        {
            using (HttpResponseMessage response = await http.GetAsync(BaseUrl + path))
                return await Answer(response, what);
        }

        internal static async Task<JObject> Post(string path, JObject body, string what)
        {
            using (StringContent content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await http.PostAsync(BaseUrl + path, content))
                return await Answer(response, what);
        }

        // A refused call (409: the chain reverted it; 400: a malformed call) throws, as the SDK does.
        static async Task<JObject> Answer(HttpResponseMessage response, string what)
        {
            string text = await response.Content.ReadAsStringAsync();
            JObject json = null;
            try { json = JObject.Parse(text); }
            catch (JsonReaderException) { }
            if (response.IsSuccessStatusCode && json != null)
                return json;
            string error = (string)json?["error"] ?? "HTTP " + (int)response.StatusCode;
            throw new Exception(response.StatusCode == HttpStatusCode.Conflict
                ? what + " reverted: " + error : what + " failed: " + error);
        }

        internal static JArray Args(object[] args)
        {
            JArray list = new JArray();
            foreach (object a in args ?? new object[0])
                list.Add(a is bool b ? new JValue(b) : a is IFormattable f ? new JValue(f.ToString(null, CultureInfo.InvariantCulture))
                    : new JValue(a?.ToString()));
            return list;
        }

        // The chain's JSON result as the T the caller asked for: integers come as decimal strings (BigInteger),
        // addresses as strings; in an object[] each integer becomes a BigInteger and each address a string.
        internal static object Convert(JToken token, Type type)
        {
            if (token == null || token.Type == JTokenType.Null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            string text = token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            if (type == typeof(BigInteger))
                return BigInteger.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            if (type == typeof(string))
                return text;
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type == typeof(object))
            {
                if (token is JArray)
                    return Convert(token, typeof(object[]));
                if (token.Type == JTokenType.Boolean)
                    return (bool)token;
                return Regex.IsMatch(text, "^-?[0-9]+$") ? Convert(token, typeof(BigInteger)) : text;
            }
            if (type.IsArray && token is JArray array)
            {
                Array result = Array.CreateInstance(type.GetElementType(), array.Count);
                for (int i = 0; i < array.Count; i++)
                    result.SetValue(Convert(array[i], type.GetElementType()), i);
                return result;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && token is JArray items)
            {
                IList result = (IList)Activator.CreateInstance(type);
                foreach (JToken item in items)
                    result.Add(Convert(item, type.GetGenericArguments()[0]));
                return result;
            }
            return token.ToObject(type);
        }
    }
}

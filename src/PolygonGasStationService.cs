/*
 * Fetches current fee suggestions from the Polygon gas station and returns the standard tier's
 * maximum fee. The endpoint is fixed once at class initialization from GAS_STATION_URL or the
 * public v2 address. Json.NET maps the response onto nested private classes whose JsonProperty
 * names match the API keys.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

public static class PolygonGasStationService
{
    /// <summary>
    /// The ?? operator falls back only when the variable is missing, so a set but empty value is
    /// used as the URL.
    /// </summary>
    private static readonly string Url = Environment.GetEnvironmentVariable("GAS_STATION_URL") ?? "https://gasstation.polygon.technology/v2";

    [Serializable]
    private class GasStationCategory
    {
        [JsonProperty("maxPriorityFee")]
        public decimal MaxPriorityFee { get; set; }

        [JsonProperty("maxFee")]
        public decimal MaxFee { get; set; }
    }

    [Serializable]
    private class GasStationResponse
    {
        [JsonProperty("safeLow")]
        public GasStationCategory SafeLow { get; set; }

        [JsonProperty("standard")]
        public GasStationCategory Standard { get; set; }

        [JsonProperty("fast")]
        public GasStationCategory Fast { get; set; }

        [JsonProperty("estimatedBaseFee")]
        public decimal EstimatedBaseFee { get; set; }

        [JsonProperty("blockTime")]
        public int BlockTime { get; set; }

        [JsonProperty("blockNumber")]
        public long BlockNumber { get; set; }
    }

    public static async Task<decimal> GetRecommendedGasPriceAsync()
    {
        // A fresh HttpClient is created per call and disposed when the block ends; network or
        // non-success status errors surface as exceptions from GetStringAsync.
        using (HttpClient http = new HttpClient())                                        
        {                                                                                      
            string        json = await http.GetStringAsync(Url);                           
            GasStationResponse result = JsonConvert.DeserializeObject<GasStationResponse>(json);
            // A body of "null" deserializes to null and leads to the thrown exception.
            if (result == null)                                                            
            {                                                                              
                throw new Exception("Не удалось распарсить ответ от Gas Station API");          
            }
            // Only the standard tier's maxFee is returned; for standard
            // {"maxPriorityFee":30,"maxFee":45.2} the result is 45.2m.
            return result.Standard.MaxFee;                                             
        }
    }
}

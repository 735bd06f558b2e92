/*
 * Request setting five profile milestone flags: training, rare NFT, and AI, free and crypto match
 * completion.
 */
using System;

namespace Model
{
    [Serializable]
    public class UpdateProfileStatusRequest
    {
        public bool trainingCompleted;
        public bool rareNftReceived;
        public bool aiMatchesCompleted;
        public bool freeMatchesCompleted;
        public bool cryptoMatchesCompleted;
    }
}

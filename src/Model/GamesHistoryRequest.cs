/*
 * Paged history query by wallet, page size and match type. The reply wraps an array of game
 * records whose snake_case fields hold IDs, wallets, bet, type, table cards, winner and creation
 * time.
 */
using System;
using System.Collections.Generic;

namespace Model
{
	[Serializable]
	public class GamesHistoryRequest
	{
		public string walletName;
		public int pageSize;
		public string matchType;
	}

	[Serializable]
	public class GameData
	{
		public string game_id;
		public string creator_wallet;
		public string bet;
		public string opponent_wallet;
		public string game_type;
		public List<string> tableCards;
		public string winner_wallet;
		public string createdAt;
	}

	[Serializable]
	public class GamesHistoryResponse
	{
		public GameData[] games;
	}
}

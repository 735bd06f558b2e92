// The Lobby's wallet and bet-match part: the POL balance (MaticManager) and the gas price (GasPriceUpdater) of the wallet
// panel, CancelGame (MatchRow's cancel of an own bet game), and the panels DialogManager instantiates by Addressables key:
// "TransferAmber" (Transfer), "TransferMatic" (TransferMatic), "CreateGame" (NewGame), "JoinGame" (JoinGame), "CancelGame",
// "RequestGame" (RequestTableManager with its RequestRow template), "WaitingGame" (MatchRequestTimer).
using System.Collections.Generic;
using Thirdweb.Examples.Scripts.Smartcontract;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace Host
{
    public static class LobbyWallet
    {
        static GameObject requestRow;

        public static void Make(GameObject canvas, List<GameObject> roots)
        {
            Addressables.RegisterFactory("TransferAmber", TransferAmberPanel);
            Addressables.RegisterFactory("TransferMatic", TransferMaticPanel);
            Addressables.RegisterFactory("CreateGame", CreateGamePanel);
            Addressables.RegisterFactory("JoinGame", () => Panel("JoinGame", go => { go.AddComponent<JoinGame>(); Prefabs.Text(go.transform, "Title", "Joining the game..."); }));
            Addressables.RegisterFactory("CancelGame", () => Panel("CancelGame", go => Prefabs.Text(go.transform, "Title", "Cancelling the game...")));
            Addressables.RegisterFactory("RequestGame", RequestGamePanel);
            Addressables.RegisterFactory("WaitingGame", WaitingGamePanel);

            var wallet = Bootstrap.Root("MaticManager", roots);
            var matic = wallet.AddComponent<MaticManager>();
            var login = canvas.transform.Find("LoginWallet").GetComponent<LoginWalletManager>(); // LobbyAccount's
            Prefabs.Wire(matic, "balanceTexts", new List<TMP_Text>(login.balanceTexts)); // the wallet's one balance label
            Bootstrap.Root("CancelGame", roots).AddComponent<CancelGame>();

            var gas = Bootstrap.Child(canvas, "GasPrice").AddComponent<GasPriceUpdater>();
            Prefabs.Wire(gas, "gasPriceText", Prefabs.Text(gas.transform, "Price", ""));
            Prefabs.Wire(gas, "gasPriceIcon", Bootstrap.Child(gas.gameObject, "Icon").AddComponent<Image>());

        }

        /// <summary>A panel made inactive, filled, then woken (Awake and OnEnable see its wiring, as a prefab's do).</summary>
        static GameObject Panel(string name, System.Action<GameObject> fill)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<RectTransform>();
            fill(go);
            go.SetActive(true);
            return go;
        }

        static TMP_InputField Input(GameObject parent, string name) => Bootstrap.Child(parent, name).AddComponent<TMP_InputField>();

        static GameObject View(GameObject parent, string name, string text, bool active = true)
        {
            var go = Bootstrap.Child(parent, name);
            Prefabs.Text(go.transform, "Label", text);
            go.SetActive(active);
            return go;
        }

        /// <summary>Sends Amber: the address and amount fields, the send button's label and loading view, the balance.</summary>
        static object TransferAmberPanel() => Panel("TransferAmber", go =>
        {
            var transfer = go.AddComponent<Transfer>();
            Prefabs.Wire(transfer, "walletText", Input(go, "Address"));
            Prefabs.Wire(transfer, "amountText", Input(go, "Amount"));
            Prefabs.Wire(transfer, "transferText", View(go, "Send", "Send"));
            Prefabs.Wire(transfer, "imageLoading", View(go, "Loading", "Sending...", false));
            Prefabs.Wire(transfer, "allAmberButton", View(go, "All", "All"));
            Prefabs.Wire(transfer, "amberCountText", Prefabs.Text(go.transform, "Balance", ""));
        });

        /// <summary>Sends POL, the same fields.</summary>
        static object TransferMaticPanel() => Panel("TransferMatic", go =>
        {
            var transfer = go.AddComponent<TransferMatic>();
            Prefabs.Wire(transfer, "walletText", Input(go, "Address"));
            Prefabs.Wire(transfer, "amountText", Input(go, "Amount"));
            Prefabs.Wire(transfer, "transferText", View(go, "Send", "Send"));
            Prefabs.Wire(transfer, "imageLoading", View(go, "Loading", "Sending...", false));
            Prefabs.Wire(transfer, "allMaticButton", View(go, "All", "All"));
            Prefabs.Wire(transfer, "maticCountText", Prefabs.Text(go.transform, "Balance", ""));
        });

        /// <summary>Creates a bet game: the bet in Amber, the create button's label and loading view.</summary>
        static object CreateGamePanel() => Panel("CreateGame", go =>
        {
            var game = go.AddComponent<NewGame>();
            Prefabs.Wire(game, "amountAmber", Input(go, "Bet"));
            Prefabs.Wire(game, "buttonText", View(go, "Create", "Create game"));
            Prefabs.Wire(game, "imageLoading", View(go, "Loading", "Creating...", false));
        });

        /// <summary>The creator's list of join requests, a row per request (its player, accept and decline buttons).</summary>
        static object RequestGamePanel() => Panel("RequestGame", go =>
        {
            var table = go.AddComponent<RequestTableManager>();
            Prefabs.Wire(table, "requestContainer", Bootstrap.Child(go, "Requests").transform);
            if (requestRow == null)
            {
                requestRow = Prefabs.Template("RequestRow");
                var row = requestRow.AddComponent<RequestRow>();
                Prefabs.Wire(row, "player", Prefabs.Text(requestRow.transform, "Player", ""));
                var accept = Bootstrap.Child(requestRow, "Accept");
                Prefabs.Wire(row, "buttonText", Prefabs.Text(accept.transform, "Label", "Accept").gameObject);
                Prefabs.Wire(row, "acceptButton", accept.AddComponent<Button>());
                Prefabs.Wire(row, "cancelButton", View(requestRow, "Decline", "Decline").AddComponent<Button>());
                Prefabs.Wire(row, "imageLoading", View(requestRow, "Loading", "Starting...", false));
            }
            Prefabs.Wire(table, "requestRowPrefab", requestRow);
        });

        /// <summary>The requester's wait for the creator's answer, with its countdown.</summary>
        static object WaitingGamePanel() => Panel("WaitingGame", go =>
        {
            Prefabs.Text(go.transform, "Title", "Waiting for the creator to accept...");
            var timer = go.AddComponent<MatchRequestTimer>();
            Prefabs.Wire(timer, "timerText", Prefabs.Text(go.transform, "Timer", ""));
        });
    }
}

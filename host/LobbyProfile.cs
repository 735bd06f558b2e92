// The Lobby's profile part: the panels DialogManager instantiates by Addressables key, each with its row templates:
// "Profile" (ProfileTable with the account's texts, statistics, balances, last transactions, referral counts, last games,
// the referral list and CastleDisplayManager's castle preview), "Referrer" (ReferralTable with its five step cards and
// TaskListManager with the referral steps' tasks), "Achievement" (AchievementsManager) and "MoreGames" (MoreLastGamesForm);
// and the lobby's "LobbyBackgroundObjects" that the profile fades out. Loaders turn a LoadingSpinner.
using System.Collections.Generic;
using Thirdweb.Examples;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Each factory registered in Make builds a new panel every time it is called, and none of the
    /// panels is cached.
    /// </summary>
    public static class LobbyProfile
    {
        /// <summary>
        /// The index order matters: ReferrerPanel casts index i to StepType and wires cards[0] to
        /// cards[4] by position, so "Basic" at 0 becomes (StepType)0 and basicStepImage.
        /// </summary>
        static readonly string[] Steps = { "Basic", "Agent", "Free", "Crypto", "Nft" };

        public static void Make(GameObject canvas, List<GameObject> roots)
        {
            Addressables.RegisterFactory("Profile", ProfilePanel);
            Addressables.RegisterFactory("Referrer", ReferrerPanel);
            Addressables.RegisterFactory("Achievement", AchievementPanel);
            Addressables.RegisterFactory("MoreGames", MoreGamesPanel);
            // The background root gets a CanvasGroup, the component through which the profile can
            // fade it.
            Bootstrap.Root("LobbyBackgroundObjects", roots).AddComponent<CanvasGroup>();
        }

        /// <summary>A panel made inactive, filled, then woken (Awake sees its wiring, as a prefab's does).</summary>
        static GameObject Panel(string name, System.Action<GameObject> fill)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<RectTransform>();
            // RectTransform and Canvas are added before fill runs, so every component fill adds
            // finds them already present.
            go.AddComponent<Canvas>();
            fill(go);
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Every child gets a RectTransform. Children passed false, such as Main, the More panels
        /// and Templates, stay hidden until code that is not part of these factories shows them.
        /// </summary>
        static GameObject Child(GameObject parent, string name, bool active = true)
        {
            var go = Bootstrap.Child(parent, name);
            go.AddComponent<RectTransform>();
            go.SetActive(active);
            return go;
        }

        static TextMeshProUGUI Text(GameObject parent, string name) => Prefabs.Text(parent.transform, name, "");

        /// <summary>
        /// Unlike LobbyMenus.Localized, no localizationKey is wired here; the CustomLocalizedText
        /// is only attached.
        /// </summary>
        static TextMeshProUGUI Localized(GameObject parent, string name)
        {
            var text = Text(parent, name);
            text.gameObject.AddComponent<CustomLocalizedText>();
            return text;
        }

        /// <summary>
        /// A separate child is made for each image, and the Image component is returned, not its
        /// object.
        /// </summary>
        static Image Image(GameObject parent, string name) => Child(parent, name).AddComponent<Image>();

        static GameObject Loader(GameObject parent, string name)
        {
            // Loaders start inactive, and the LoadingSpinner sits on the loader object itself.
            var loader = Child(parent, name, false);
            Wire(loader.AddComponent<LoadingSpinner>(), ("spinner", loader.GetComponent<Image>()));
            return loader;
        }

        /// <summary>
        /// Applies the pairs in the order given, one Prefabs.Wire call each.
        /// </summary>
        static void Wire(Component target, params (string field, object value)[] fields)
        {
            foreach (var (field, value) in fields) Prefabs.Wire(target, field, value);
        }

        static object ProfilePanel() => Panel("Profile", panel =>
        {
            var table = panel.AddComponent<ProfileTable>();
            // Hierarchy: Main (hidden) holds PlayerPanels, which holds DomainWallet (hidden), and
            // Profiles, which holds LastGames and the castle spawn point.
            var main = Child(panel, "Main", false);
            var player = Child(main, "PlayerPanels");
            var domain = Child(player, "DomainWallet", false);
            var profiles = Child(main, "Profiles");
            var history = Child(profiles, "LastGames");
            var castles = panel.AddComponent<CastleDisplayManager>();
            // LobbyCastles.Database rereads the JSON file and registers the castle factories again
            // on each profile panel built.
            Wire(castles, ("castleSkinDatabase", LobbyCastles.Database()), ("spawnPoint", Child(profiles, "Castle").transform));
            // The four texts are declared once, so each instance fills its own field and also
            // appears in textFields.
            TMP_Text wallet = Text(player, "Wallet"), domainName = Text(domain, "Domain"), email = Text(player, "Email"),
                referralCode = Text(player, "ReferralCode");
            // LastGames serves both as historyGamePanel and as the container that receives game
            // rows.
            Wire(table, ("walletNameText", wallet), ("domainNameText", domainName), ("emailText", email), ("referralCodeText", referralCode),
                ("textFields", new[] { wallet, domainName, email, referralCode }), ("toggleButtonImage", Image(player, "HideData")),
                ("registerDateText", Text(player, "RegisterDate")), ("totalGamesWinText", Text(profiles, "Wins")),
                ("totalDrawGamesText", Text(profiles, "Draws")), ("totalLoseGamesText", Text(profiles, "Losses")),
                ("totalAmberBalance", Text(profiles, "Amber")), ("totalPolBalance", Text(profiles, "POL")),
                ("totalPnlBalance", Text(profiles, "PnL")), ("referralRegisteredText", Text(profiles, "ReferralsRegistered")),
                ("referralCryptoText", Text(profiles, "ReferralsCrypto")), ("referralNftText", Text(profiles, "ReferralsNft")),
                ("mainPanel", main), ("domainWalletPanel", domain), ("playerPanels", player), ("profilesPanel", profiles),
                ("historyGamePanel", history), ("historyEmptyGamePanel", Child(profiles, "NoGames", false)),
                ("loaderPanel", Loader(panel, "Loader")),
                ("transactionsContainer", Child(profiles, "Transactions").transform),
                ("gameHistoryContainer", history.transform));

            var statistic = Child(main, "MoreStatistic", false);
            // The three option images are in the order Agent, Free, Crypto.
            Wire(table, ("moreStatisticPanel", statistic),
                ("statisticOptionImages", new[] { Image(statistic, "Agent"), Image(statistic, "Free"), Image(statistic, "Crypto") }),
                ("headerStatisticText", Text(statistic, "Header")), ("winsText", Text(statistic, "Wins")),
                ("drawsText", Text(statistic, "Draws")), ("losesText", Text(statistic, "Losses")));

            // Each sort header (RegisterDate, CompletedDate, Milestones) has a Desc and an Asc
            // image; only the first two are also wired as header objects.
            var referrals = Child(main, "MoreReferrals", false);
            var register = Child(referrals, "RegisterDate");
            var completed = Child(referrals, "CompletedDate");
            var milestone = Child(referrals, "Milestones");
            Wire(table, ("moreHistoryStatisticsPanel", referrals), ("loaderHistoryStatisticsPanel", Loader(referrals, "Loader")),
                ("searchInput", Child(referrals, "Search").AddComponent<TMP_InputField>()),
                ("countOfTotalPlayersText", Text(referrals, "Count")),
                ("registerDateHeaderObject", register), ("completedDateHeaderObject", completed),
                ("moreHistoryStatisticsContainer", Child(referrals, "List").transform));
            Wire(table, ("registerDescIcon", Image(register, "Desc")), ("registerAscIcon", Image(register, "Asc")),
                ("completedDescIcon", Image(completed, "Desc")), ("completedAscIcon", Image(completed, "Asc")),
                ("milestoneDescIcon", Image(milestone, "Desc")), ("milestoneAscIcon", Image(milestone, "Asc")));

            // The row templates sit in the panel under an inactive holder.
            var templates = Child(panel, "Templates", false);
            var transaction = Child(templates, "Transaction").AddComponent<TransactionHistoryItem>();
            Wire(transaction, ("statusText", Localized(transaction.gameObject, "Status")), ("amountText", Text(transaction.gameObject, "Amount")));
            var game = Child(templates, "Game").AddComponent<GameHistoryItem>();
            // The game status uses a SpriteRenderer, while the transaction row's status is a
            // localized text.
            Wire(game, ("statusIcon", Child(game.gameObject, "Status").AddComponent<SpriteRenderer>()),
                ("detailsText", Localized(game.gameObject, "Details")));
            var referral = Child(templates, "Referral").AddComponent<MoreReferralItem>();
            var row = referral.gameObject;
            Wire(referral, ("indexText", Text(row, "Index")), ("walletAddressText", Text(row, "Wallet")),
                ("registerDateText", Text(row, "Registered")), ("completedDateText", Text(row, "Completed")),
                ("trainingIcon", Image(row, "Training")), ("aiMatchesIcon", Image(row, "AiMatches")),
                ("freeMatchesIcon", Image(row, "FreeMatches")), ("cryptoMatchesIcon", Image(row, "CryptoMatches")),
                ("rareNftIcon", Image(row, "RareNft")), ("overlayImage", Image(row, "Overlay")));
            // The templates are wired as GameObjects; ProfileTable receives the row object, not
            // the item components.
            Wire(table, ("transactionHistoryItemPrefab", transaction.gameObject), ("gameHistoryItemPrefab", game.gameObject),
                ("moreHistoryStatisticsItemPrefab", row));
        });

        static object ReferrerPanel() => Panel("Referrer", panel =>
        {
            var table = panel.AddComponent<ReferralTable>();
            var tasks = panel.AddComponent<TaskListManager>();
            var main = Child(panel, "Main", false);
            Wire(table, ("mainPanel", main), ("loaderPanel", Loader(panel, "Loader")));
            // Both arrays have Steps.Length entries, five, matching the five explicit card indices
            // below.
            var cards = new SpriteRenderer[Steps.Length];
            tasks.stepHighlights = new StepHighlight[Steps.Length];
            for (int i = 0; i < Steps.Length; i++)
            {
                // One card per step. For i = 3 the card is "CryptoStep", with the particle child
                // "VFXHoverEffectCardCrypto" and a hidden Highlight tagged (StepType)3.
                var card = Child(main, Steps[i] + "Step");
                cards[i] = card.AddComponent<SpriteRenderer>();
                Child(card, "VFXHoverEffectCard" + Steps[i]).AddComponent<ParticleSystem>();
                tasks.stepHighlights[i] = new StepHighlight { stepType = (StepType)i, highlightObject = Child(card, "Highlight", false) };
            }
            Wire(table, ("basicStepImage", cards[0]), ("agentStepImage", cards[1]), ("freeStepImage", cards[2]),
                ("cryptoStepImage", cards[3]), ("nftStepImage", cards[4]));
            // StepTasks supplies the task data for the five steps; the loader sits inside Main,
            // unlike the table's loader, which sits on the panel.
            Wire(tasks, ("stepLogo", Child(main, "StepLogo").AddComponent<SpriteRenderer>()), ("taskListContainer", Child(main, "Tasks").transform),
                ("loadingPanel", Loader(main, "TaskLoader")), ("stepTaskGroups", StepTasks()));
            var templates = Child(panel, "Templates", false);
            // The task template holds a localized "Text", a "Counter" with its own "Text", a
            // NextButton labelled "Next", and a StatusIcon.
            var task = Child(templates, "Task");
            Localized(task, "Text");
            Text(Child(task, "Counter"), "Text");
            var next = Child(task, "NextButton");
            next.AddComponent<Button>();
            Prefabs.Text(next.transform, "Label", "Next");
            Child(task, "StatusIcon").AddComponent<SpriteRenderer>();
            Wire(tasks, ("taskPrefab", task));
        });

        /// <summary>The tasks of each referral step: what the player does, then the step's status with its claim button.</summary>
        static StepTaskGroup[] StepTasks()
        {
            // Each key gets the prefix "referral-task-"; for example, Task("win-agent-games",
            // PlayAgentGames, 3) gives taskText "referral-task-win-agent-games" and requiredValue
            // 3. Omitted arguments give 0 and no Next button.
            TaskItem Task(string key, TaskCompletionType type, int required = 0, bool next = false) =>
                new TaskItem { taskText = "referral-task-" + key, completionType = type, requiredValue = required, showNextButton = next };
            StepTaskGroup Group(StepType step, params TaskItem[] items) => new StepTaskGroup { stepType = step, tasks = items };
            // Groups follow StepType order, and in each group only the last task, the status,
            // shows the Next button; the Nft group consists of that status alone.
            return new[]
            {
                Group(StepType.Basic, Task("change-language", TaskCompletionType.ChangeLanguage),
                    Task("play-tutorial", TaskCompletionType.PlayTutorial), Task("basic-status", TaskCompletionType.BasicStatus, next: true)),
                Group(StepType.Agent, Task("win-agent-games", TaskCompletionType.PlayAgentGames, 3),
                    Task("agent-status", TaskCompletionType.AgentGamesStatus, next: true)),
                Group(StepType.Free, Task("win-free-games", TaskCompletionType.PlayFreeGames, 3),
                    Task("free-status", TaskCompletionType.FreeGamesStatus, next: true)),
                Group(StepType.Crypto, Task("play-crypto-games", TaskCompletionType.PlayCryptoGames, 5),
                    Task("crypto-status", TaskCompletionType.CryptoGamesStatus, next: true)),
                Group(StepType.Nft, Task("nft-status", TaskCompletionType.NftReceivedStatus, next: true))
            };
        }

        static object AchievementPanel() => Panel("Achievement", panel =>
        {
            var manager = panel.AddComponent<AchievementsManager>();
            var templates = Child(panel, "Templates", false);
            // The row template lives under hidden Templates, and the manager receives the
            // AchievementRow component as rowPrefab.
            var row = Child(templates, "Row").AddComponent<AchievementRow>();
            var go = row.gameObject;
            Wire(row, ("nameTxt", Text(go, "Name")), ("descriptionText", Text(go, "Description")), ("lvlTxt", Text(go, "Level")),
                ("progressAllTimeTxt", Text(go, "AllTime")), ("progressValueTxt", Text(go, "Progress")),
                ("progressAllTimeCircle", Image(go, "AllTimeCircle")), ("progressCurrentLevelBar", Image(go, "LevelBar")),
                ("panelBackground", go.AddComponent<Image>()));
            Wire(manager, ("contentRoot", Child(panel, "Content").transform), ("rowPrefab", row),
                ("standardButtonImage", Image(panel, "Standard")), ("extraButtonImage", Image(panel, "Extra")),
                ("loaderObject", Loader(panel, "Loader")));
        });

        static object MoreGamesPanel() => Panel("MoreGames", panel =>
        {
            var form = panel.AddComponent<MoreLastGamesForm>();
            var options = new[] { Image(panel, "Agent"), Image(panel, "Free"), Image(panel, "Crypto") };
            var date = Child(panel, "Date");
            Wire(form, ("loaderPanel", Loader(panel, "Loader")), ("shortWalletText", Text(panel, "Wallet")),
                ("optionImages", options), ("optionButtons", System.Array.ConvertAll(options, o => o.gameObject.AddComponent<Button>())),
                ("descIcon", Image(date, "Desc")), ("ascIcon", Image(date, "Asc")), ("container", Child(panel, "List").transform));
            var templates = Child(panel, "Templates", false);
            var item = Child(templates, "Game").AddComponent<MoreLastGameItem>();
            var go = item.gameObject;
            Wire(item, ("indexText", Text(go, "Index")), ("statusIcon", Image(go, "Status")), ("gameIdText", Text(go, "GameId")),
                ("dateText", Text(go, "Date")), ("stakeText", Text(go, "Stake")), ("creatorWalletText", Text(go, "Creator")),
                ("opponentWalletText", Text(go, "Opponent")));
            // itemPrefab receives the template's GameObject, while the item's fields point into
            // that same object.
            Wire(form, ("itemPrefab", go));
        });
    }
}

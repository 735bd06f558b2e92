// The tutorial and the card wiki (J34, J35) from the lobby's tutorial menu, through TutorialTable, TutorialManager,
// UICardTutorial and CardWikiManager as the host builds them, and the step rules the lesson rests on.
using System.Linq;
using System.Reflection;
using Model;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test drives the real lesson on the harness's game clock, and every wait is in game seconds
/// through Harness.Frames or Harness.Until. Lesson and Menu both begin from Harness.Start, so no
/// test depends on another's state.
/// </summary>
public class TutorialTests
{
    /// <summary>
    /// Only Menu uses Long, for reaching the lobby. Every other Until here keeps the harness's
    /// default limit.
    /// </summary>
    const float Long = 600f; // game seconds: the version check, the probe and the intro wait in real time

    /// <summary>
    /// The lobby counts as reached only when the scene is named Lobby and the networked local
    /// Player exists, so a test cannot go on while the scene is up but the player has not spawned.
    /// </summary>
    static bool InLobby() => SceneManager.GetActiveScene().name == "Lobby" && Player.LocalPlayer != null;

    /// <summary>The lobby's tutorial menu, as the menu opens it.</summary>
    static TutorialTable Menu()
    {
        // Menu waits for the lobby and its two-second fade, asks DialogManager for the tutorial
        // panel, then polls until a TutorialTable exists and returns the first one found.
        Harness.Until(InLobby, Long);
        Harness.Frames(2f); // the Lobby fades in
        DialogManager.Instance.ShowTutorialPanel();
        Harness.Until(() => Object.FindObjectOfType<TutorialTable>() != null);
        return Object.FindObjectOfType<TutorialTable>();
    }

    /// <summary>
    /// The full path from a fresh start to the Tutorial scene. It waits for both the scene name and
    /// TutorialManager.Instance, then runs 1.1 game seconds before handing back the instance, so
    /// every test begins at step 0.
    /// </summary>
    static TutorialManager Lesson()
    {
        Harness.Start();
        Menu().StartTutorial();
        Harness.Until(() => SceneManager.GetActiveScene().name == "Tutorial" && TutorialManager.Instance != null);
        Harness.Frames(1.1f);
        return TutorialManager.Instance;
    }

    /// <summary>Clicks a button; the step's fade-out, the step and the fade-in take two seconds.</summary>
    static void Click(Button button)
    {
        // onClick.Invoke runs the listeners even on an inactive button, so this assertion is what
        // makes a click on a hidden button fail, naming the button.
        Assert.True(button.gameObject.activeInHierarchy, button.name + " is shown");
        button.onClick.Invoke();
        // 2.1 game seconds cover the two-second fade, step and fade-in with a small margin. Tests
        // that call onClick.Invoke directly skip this wait so their clicks land inside a fade.
        Harness.Frames(2.1f);
    }

    /// <summary>
    /// GameObject.Find sees only active objects; if none has the name, GetComponent is called on
    /// null and throws.
    /// </summary>
    static Button Named(string name) => GameObject.Find(name).GetComponent<Button>();

    /// <summary>
    /// Returns null when no card with that id is left in the hand. The tests use this to tell that
    /// a card was played or discarded.
    /// </summary>
    static UICardTutorial Hand(string id) =>
        TutorialManager.Instance.handTransform.GetComponentsInChildren<UICardTutorial>().FirstOrDefault(c => c.card.id == id);

    /// <summary>The pointer drags the card onto the table (entering its drop zone) or down by 200 (to discard), and lets go.</summary>
    static void Drag(UICardTutorial card, bool ontoTable)
    {
        // One PointerEventData is fed through down, begin-drag, drag and end-drag in that order,
        // as the EventSystem would send them.
        var data = new PointerEventData(EventSystem.current);
        card.OnPointerDown(data);
        // Position and delta are the same vector: 1 unit up toward the table, or 200 down to
        // discard.
        data.position = data.delta = ontoTable ? new Vector2(0, 1) : new Vector2(0, -200);
        card.OnBeginDrag(data);
        card.OnDrag(data);
        // The card's non-public trigger handler is called by reflection with the table's
        // Collider2D, so the card counts as inside the drop zone before the drag ends.
        var table = TutorialManager.Instance.tableHandTransform.gameObject;
        if (ontoTable)
            typeof(UICardTutorial).GetMethod("OnTriggerEnter2D", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(card, new object[] { table.GetComponent<Collider2D>() });
        // pointerEnter names the table only on a drop onto it; a discard ends over nothing.
        data.pointerEnter = ontoTable ? table : null;
        card.OnEndDrag(data);
        Harness.Frames(0.5f);
    }

    /// <summary>From the start to the dealt hand (step 7): next, next, next, the turn timer, next x4.</summary>
    static void ToTheHand(TutorialManager lesson)
    {
        // Three nexts reach step 3, where next is hidden and only the turn timer moves on to 4.
        // Three more nexts make 4 + 3 = 7.
        for (int i = 0; i < 3; i++) Click(lesson.nextButton);
        Assert.Equal(3, lesson.currentStep);
        Click(Named("TurnTimer"));
        for (int i = 0; i < 3; i++) Click(lesson.nextButton);
        Assert.Equal(7, lesson.currentStep);
        Harness.Frames(1.2f); // the five cards fly in
    }

    [Fact]
    public void TutorialFromTheLobbyRunsItsStepsToVictoryMarksTrainingDoneAndGoesBack()
    {
        // Runs the scripted hand from step 7 to victory, asserting the deal order, each step
        // number and the opponent and mana values along the way.
        var lesson = Lesson();
        ToTheHand(lesson);
        Assert.Equal(new[] { "spell_book", "forest_arrow", "essence", "lost_magic", "bison" },
            lesson.handTransform.GetComponentsInChildren<UICardTutorial>().Select(c => c.card.id));

        // Step 8 is the first where a drag is accepted. Playing bison leaves the opponent at 3
        // health and 1 shield.
        Click(lesson.nextButton);
        Drag(Hand("bison"), ontoTable: true);
        Assert.Equal((3, 1), (lesson.healthOpponent, lesson.shieldOpponent));
        Click(lesson.nextButton);
        Click(lesson.nextButton);
        Assert.Equal(10, lesson.currentStep);
        // At step 10 lost_magic is discarded. The extra 2.1 seconds let the step change run, so
        // the lesson reaches 11 with no next click.
        Drag(Hand("lost_magic"), ontoTable: false);
        Harness.Frames(2.1f);
        Assert.Null(Hand("lost_magic"));
        Assert.Equal(11, lesson.currentStep);
        // Essence opens the colour choice. Red closes the panel, moves to step 12 and sets red
        // mana to "5".
        Drag(Hand("essence"), ontoTable: true);
        Assert.True(lesson.choosePanel.activeSelf);
        Click(lesson.choosePanel.transform.Find("Red").GetComponent<Button>());
        Assert.False(lesson.choosePanel.activeSelf);
        Assert.Equal((12, "5"), (lesson.currentStep, lesson.redPlayerMana.text));
        Click(lesson.nextButton);
        Click(lesson.nextButton);
        // Two nexts take the lesson to step 14, where spell_book ends it. 2.6 seconds pass before
        // the Victory object is checked.
        Drag(Hand("spell_book"), ontoTable: true);
        Harness.Frames(2.6f);

        Assert.True(GameObject.Find("Victory").activeInHierarchy);
        Assert.Equal(1, PlayerPrefs.GetInt("localTrainingCompleted"));
        // A bare TaskListManager's private CheckTaskCompletion is called with a PlayTutorial task
        // and an empty ProfileResponse. It returns true, so the tutorial task counts as done with
        // no profile data.
        var tasks = new GameObject("TaskList").AddComponent<TaskListManager>();
        var counted = typeof(TaskListManager).GetMethod("CheckTaskCompletion", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(tasks, new object[] { new TaskItem { completionType = TaskCompletionType.PlayTutorial }, new ProfileResponse() });
        Assert.Equal(true, counted);

        // BackToLobby is invoked directly because the Victory screen is already known to be shown;
        // the test ends once the lobby and local player are back.
        Named("BackToLobby").onClick.Invoke();
        Harness.Until(InLobby);
    }

    [Fact]
    public void OnlyTheStepsScriptedCardCanBeDraggedAndPlayed()
    {
        var lesson = Lesson();
        ToTheHand(lesson);
        // At step 7 no drag is accepted, so bison is still in the hand afterwards.
        Drag(Hand("bison"), ontoTable: true); // step 7: no card may be dragged yet
        Assert.NotNull(Hand("bison"));

        Click(lesson.nextButton);
        // From step 8 next stays hidden until the scripted card is played. Wrong cards, whether
        // played or discarded, leave five in the hand and none on the table.
        Assert.False(lesson.nextButton.gameObject.activeSelf);
        Drag(Hand("forest_arrow"), ontoTable: true);
        Drag(Hand("lost_magic"), ontoTable: false);
        Assert.Equal(5, lesson.handTransform.childCount);
        Assert.Equal(0, lesson.tableHandTransform.childCount);

        // The scripted bison is accepted: it leaves the hand, the table holds one card, green mana
        // reads "0" and next shows again.
        Drag(Hand("bison"), ontoTable: true);
        Assert.Null(Hand("bison"));
        Assert.Equal(1, lesson.tableHandTransform.childCount);
        Assert.Equal("0", lesson.greenPlayerMana.text);
        Assert.True(lesson.nextButton.gameObject.activeSelf);
    }

    [Fact]
    public void TheTurnTimerMovesOnlyFromItsStepAndClicksDuringAFadeAreDropped()
    {
        var lesson = Lesson();
        // At step 0 the turn timer does nothing.
        Click(Named("TurnTimer"));
        Assert.Equal(0, lesson.currentStep);

        // Two immediate invokes and one after 0.5 seconds all fall within the first two-second
        // fade, so only one step is counted and the lesson is at step 1.
        lesson.nextButton.onClick.Invoke();
        lesson.nextButton.onClick.Invoke();
        Harness.Frames(0.5f);
        lesson.nextButton.onClick.Invoke();
        Harness.Frames(2.1f);
        Assert.Equal(1, lesson.currentStep);

        // Two more nexts reach step 3 with next hidden. The timer moves to 4 and shows next, and a
        // second timer click at step 4 leaves the step unchanged.
        Click(lesson.nextButton);
        Click(lesson.nextButton);
        Assert.False(lesson.nextButton.gameObject.activeSelf);
        Click(Named("TurnTimer"));
        Assert.Equal(4, lesson.currentStep);
        Assert.True(lesson.nextButton.gameObject.activeSelf);
        Click(Named("TurnTimer"));
        Assert.Equal(4, lesson.currentStep);
    }

    [Fact]
    public void WikiShowsEveryCardOfTheDeckByColourZoomsOneClosesItAndHowToPlayOpens()
    {
        Harness.Start();
        Menu().StartWiki();
        Harness.Until(() => Object.FindObjectOfType<CardWikiManager>() != null);
        Harness.Frames(0.2f);
        var wiki = Object.FindObjectOfType<CardWikiManager>();

        // Titles are gathered across the three colour tabs; each tab refills scrollViewContent and
        // must list its cards by rising cost.
        var shown = new System.Collections.Generic.List<string>();
        foreach (var colour in new[] { "Red", "Green", "Blue" })
        {
            wiki.transform.Find(colour).GetComponent<Button>().onClick.Invoke();
            Harness.Frames(0.1f);
            var items = wiki.scrollViewContent.GetComponentsInChildren<UICardWiki>();
            var costs = items.Select(i => int.Parse(i.transform.Find("Cost").GetComponent<TMPro.TMP_Text>().text)).ToList();
            Assert.Equal(costs.OrderBy(c => c), costs);
            shown.AddRange(items.Select(i => i.transform.Find("Title").GetComponent<TMPro.TMP_Text>().text));
        }
        // Both sides are sorted before comparing, so the wiki must show exactly the deck's
        // localized titles across all colours, duplicates included, in any tab order.
        Assert.Equal(DeckService.Deck.cards.Select(c => LocalizationManager.Instance.GetLocalizedValue("card.title." + c.card.id)).OrderBy(s => s),
            shown.OrderBy(s => s));

        // The last card of the Blue tab is zoomed. The UIBigCard must carry its title and be gone
        // 0.1 seconds after CloseBigCard.
        var last = wiki.scrollViewContent.GetComponentsInChildren<UICardWiki>().Last();
        last.OnCardCLick();
        var big = Object.FindObjectOfType<UIBigCard>();
        Assert.Equal(last.transform.Find("Title").GetComponent<TMPro.TMP_Text>().text, big.transform.Find("Title").GetComponent<TMPro.TMP_Text>().text);
        big.CloseBigCard();
        Harness.Frames(0.1f);
        Assert.Null(Object.FindObjectOfType<UIBigCard>());

        // Menu is reopened from the lobby, and How to Play counts as open once an object named
        // HowToPlay has a Canvas.
        Menu().StartHowToPlay();
        Harness.Until(() => GameObject.Find("HowToPlay") != null && GameObject.Find("HowToPlay").GetComponent<Canvas>() != null);
    }
}

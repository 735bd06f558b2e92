/*
 * These tests drive the settings panel in the Lobby through the Harness. Open waits for the Lobby
 * and the local player, lets the music fade in, and opens the menu. Tab shows one page and returns
 * its component. Tests change controls, then save, cancel or press Esc. Some restart with keepData
 * after NewProcessDisplay to show that saved values come back at the next start. Sound checks read
 * the SoundManager's first AudioSource as music and its second as effects, along with the effects
 * source's record of one-shots.
 */
using System.Linq;
using Thirdweb.Examples.Scripts.UI.Menu.Settings;
using Thirdweb.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using AudioSettings = Thirdweb.Examples.Scripts.UI.Menu.Settings.AudioSettings;

public class SettingsTests
{
    const float Long = 600f; // game seconds: the version check, the probe and the intro wait in real time

    static bool InLobby() => SceneManager.GetActiveScene().name == "Lobby" && Player.LocalPlayer != null;

    /// <summary>The settings panel as the menu button (or Esc) opens it in the Lobby.</summary>
    static SettingsManager Open()
    {
        Harness.Until(InLobby, Long);
        Harness.Frames(1.2f); // the Lobby's music fades in
        // FindObjectOfType returns one instance, so this assumes a single MenuButton and a single
        // SettingsManager in the scene.
        Object.FindObjectOfType<MenuButton>().OnToggleMenuHandler();
        return Object.FindObjectOfType<SettingsManager>();
    }

    static T Tab<T>(SettingsManager panel, string name) where T : Component
    {
        // GetComponentInChildren skips inactive objects by default. The tab is shown first so its
        // component can be found.
        panel.ShowPanel(name);
        return panel.GetComponentInChildren<T>();
    }

    static AudioSource Music => SoundManager.Instance.GetComponents<AudioSource>()[0];
    static AudioSource Effects => SoundManager.Instance.GetComponents<AudioSource>()[1];
    /// <summary>
    /// Skipping the first since entries counts only sounds played after that point. The volume must
    /// match exactly.
    /// </summary>
    static bool Played(string clip, float volume, int since = 0) => Effects.oneShots.Skip(since).Any(p => p.clip.name == clip && p.volume == volume);

    /// <summary>What a new process starts with, before the game applies what it saved.</summary>
    static void NewProcessDisplay()
    {
        // This resets what the tests change. After a restart, 1280x720 windowed, quality 1 or 120
        // fps can only come from saved data. A targetFrameRate of -1 is Unity's platform default.
        Screen.SetResolution(1920, 1080, true);
        QualitySettings.SetQualityLevel(2);
        Application.targetFrameRate = -1;
    }

    [Fact]
    public void VideoChosenInThePanelIsAppliedSavedAndAppliedAgainAtTheNextStart()
    {
        Harness.Start();
        var panel = Open();
        Tab<GeneralSettings>(panel, "General").fullscreenToggle.isOn = false;
        var video = Tab<VideoSettings>(panel, "Video");
        // FindIndex gives -1 when no option has that text.
        video.resolutionDropdown.value = video.resolutionDropdown.options.FindIndex(o => o.text == "1280x720");
        video.qualityDropdown.value = 1;
        video.fpsDropdown.value = 2;

        // The dropdowns take effect as soon as their values change, before any save. Fps entry 2
        // gives 120.
        Assert.Equal((1280, 720, false), (Screen.width, Screen.height, Screen.fullScreen));
        Assert.Equal((1, 120), (QualitySettings.GetQualityLevel(), Application.targetFrameRate));

        panel.SaveSettings();
        NewProcessDisplay();
        // keepData keeps what SaveSettings wrote, so this start must apply it.
        Harness.Start(keepData: true);
        Harness.Until(InLobby, Long);

        Assert.Equal((1280, 720, false), (Screen.width, Screen.height, Screen.fullScreen));
        Assert.Equal((1, 120), (QualitySettings.GetQualityLevel(), Application.targetFrameRate));
    }

    [Fact]
    public void VolumesSetInThePanelDriveTheMusicAndEffectsSourcesAndAreKept()
    {
        Harness.Start();
        var panel = Open();
        var audio = Tab<AudioSettings>(panel, "Audio");
        audio.sliderSound.value = 0.3f;
        audio.sliderFx.value = 0.6f;

        // The sliders drive both sources live: the sound slider sets music, the fx slider sets
        // effects.
        Assert.Equal((0.3f, 0.6f), (Music.volume, Effects.volume));

        panel.SaveSettings();
        NewProcessDisplay();
        Harness.Start(keepData: true);
        Harness.Until(InLobby, Long);
        Harness.Frames(2);

        Assert.Equal((0.3f, 0.6f), (Music.volume, Effects.volume));
        Assert.True(Music.isPlaying, Music.clip?.name);
        Assert.StartsWith("Lobby", Music.clip.name);
        // Reopening the panel shows the saved values on the sliders.
        audio = Tab<AudioSettings>(Open(), "Audio");
        Assert.Equal((0.3f, 0.6f), (audio.sliderSound.value, audio.sliderFx.value));
    }

    [Fact]
    public void CancelRollsBackWhatThePanelAppliedAndKeepsTheSavedValues()
    {
        Harness.Start();
        var panel = Open();
        Assert.Equal(60, Application.targetFrameRate); // the start's default, which opening the panel keeps
        var audio = Tab<AudioSettings>(panel, "Audio");
        audio.sliderSound.value = 0.5f;
        panel.SaveSettings();
        Harness.Frames(0.1f);

        panel = Open();
        Tab<GeneralSettings>(panel, "General").cardPreviewClick.isOn = true;
        Tab<AudioSettings>(panel, "Audio").sliderSound.value = 0.1f;
        var video = Tab<VideoSettings>(panel, "Video");
        video.qualityDropdown.value = 5;
        // Cancel must undo every live change. Music returns to the saved 0.5, quality returns to 3
        // and the frame rate to 60. The unsaved toggle leaves UseClickToZoom at 0.
        panel.CancelSettings();
        Harness.Frames(0.1f);

        Assert.Null(Object.FindObjectOfType<SettingsManager>());
        Assert.Equal(0.5f, Music.volume);
        Assert.Equal(0.5f, PlayerPrefs.GetFloat("VolumeSound"));
        Assert.Equal(3, QualitySettings.GetQualityLevel());
        Assert.Equal(60, Application.targetFrameRate);
        Assert.Equal(0, PlayerPrefs.GetInt("UseClickToZoom"));
    }

    [Fact]
    public void EscClosesThePanelAndRollsBackLikeCancel()
    {
        Harness.Start();
        var panel = Open();
        var before = (Screen.width, Screen.height);
        Tab<AudioSettings>(panel, "Audio").sliderFx.value = 0.2f;
        var video = Tab<VideoSettings>(panel, "Video");
        video.resolutionDropdown.value = video.resolutionDropdown.options.FindIndex(o => o.text == "1024x768");

        InputAction.Press("<Keyboard>/escape");
        Harness.Frames(0.1f);

        Assert.Null(Object.FindObjectOfType<SettingsManager>());
        Assert.Equal(1f, Effects.volume);
        // The default of 1 is returned both when nothing was saved and when 1 was saved. In either
        // case the 0.2 was not written.
        Assert.Equal(1f, PlayerPrefs.GetFloat("VolumeFX", 1f));
        Assert.Equal(before, (Screen.width, Screen.height));
    }

    [Fact]
    public void SaveWritesTheClickToZoomAndPushTogglesThatTheNextPanelShows()
    {
        Harness.Start();
        var panel = Open();
        var general = Tab<GeneralSettings>(panel, "General");
        general.cardPreviewClick.isOn = true;
        general.amberGamePushToggle.isOn = false;
        panel.SaveSettings();
        Harness.Frames(0.1f);

        general = Tab<GeneralSettings>(Open(), "General");
        Assert.True(general.cardPreviewClick.isOn);
        Assert.False(general.amberGamePushToggle.isOn);
        Assert.Equal(1, PlayerPrefs.GetInt("UseClickToZoom"));
    }

    [Fact]
    public void InAMatchThePanelOffersSurrenderWhichEndsTheMatch()
    {
        Harness.Start();
        Harness.Until(InLobby, Long);
        // A wallet name is set before the agent match is requested.
        Player.LocalPlayer.NetworkwalletName = "0xaaaa000000000000000000000000000000000001";
        Player.LocalPlayer.CmdCreateAgentMatch();
        Harness.Until(() => SceneManager.GetActiveScene().name == "Game" && Player.LocalPlayer.currentMatch?.inMatch == true, 60);
        var match = Player.LocalPlayer.currentMatch;
        Object.FindObjectOfType<MenuButton>().OnToggleMenuHandler();
        var panel = Object.FindObjectOfType<SettingsManager>();
        Harness.Frames(0.1f);

        // In a match the panel offers surrender and hides the exit button.
        Assert.True(panel.surrenderButtonObject.activeSelf);
        Assert.False(panel.exitGameButtonObject.activeSelf);
        panel.Surrender();
        Harness.Until(() => match.matchFinished, 30);

        Assert.Null(Object.FindObjectOfType<SettingsManager>());
    }

    [Fact]
    public void LoggedInThePanelOffersLogOutWhichDisconnectsTheWalletAndClosesThePanel()
    {
        Harness.Start();
        Harness.Until(InLobby, Long);
        LoginWalletManager.Instance.ConnectGuest();
        Harness.Until(() => ThirdwebManager.Instance.GetActiveWallet() != null, 60);
        var panel = Open();

        // The log-out button is shown only while a wallet is connected. The closing assertion
        // shows it hidden once disconnected.
        Assert.True(panel.exitWalletButtonObject.activeSelf);
        panel.OnExitFromAccountClick();
        Harness.Until(() => ThirdwebManager.Instance.GetActiveWallet() == null, 30);
        Harness.Frames(0.1f);

        Assert.Null(Object.FindObjectOfType<SettingsManager>());
        Assert.False(Open().exitWalletButtonObject.activeSelf);
    }

    [Fact]
    public void MutedMusicPlaysSilentAndStoppedMusicStaysStopped()
    {
        Harness.Start();
        // The mute flag is set before the Lobby loads. Its music therefore starts silent yet still
        // plays.
        PlayerPrefs.SetInt("IsVolumeSoundMute", 1);
        Harness.Until(InLobby, Long);
        Harness.Frames(1.2f);

        Assert.True(Music.isPlaying);
        Assert.Equal(0f, Music.volume);
        SoundManager.Instance.StopMusic();
        Harness.Frames(0.5f);
        Assert.False(Music.isPlaying);
    }

    [Fact]
    public void ASoundManagerWhoseObjectHasItsAudioSourcePlaysEffects()
    {
        Harness.Start();
        Harness.Frames(0.1f);
        Object.Destroy(SoundManager.Instance.gameObject);
        Harness.Frames(0.1f);
        var go = new GameObject("SoundManager");
        // The object stays inactive while components are added. Unity runs the SoundManager's
        // Awake only on SetActive(true), when its AudioSource is already there.
        go.SetActive(false);
        go.AddComponent<AudioSource>();
        go.AddComponent<SoundManager>();
        go.SetActive(true);
        Harness.Frames(0.1f);
        var click = Harness.Run(Addressables.LoadAssetAsync<AudioClip>("click").Task);

        SoundManager.Instance.SetFXSound(click);

        // With no saved volume, the effect plays at 1.
        Assert.True(Played("click", 1f));
    }

    [Fact]
    public void TheTurnAndADiscardedCardPlayTheirSoundsAtTheEffectsVolume()
    {
        Harness.Start();
        Harness.Until(InLobby, Long);
        var me = Player.LocalPlayer;
        var panel = Open();
        Tab<AudioSettings>(panel, "Audio").sliderFx.value = 0.4f;
        panel.SaveSettings();
        me.NetworkwalletName = "0xaaaa000000000000000000000000000000000001";
        me.CmdCreateAgentMatch();
        Harness.Until(() => StoneGame.Instance != null, 60);
        // Choosing paper settles the stone game. The turn sound is then expected at the saved 0.4.
        StoneGame.Instance.OnPaperPanelClick();
        Harness.Until(() => Played("turnSound", 0.4f), 120);

        Harness.Until(() => me.MyTurn && GameCardUIManager.Instance.handTransform.childCount == 5, 120);
        // Only one-shots after this count is read are checked, so the earlier turn sound cannot
        // satisfy the discard check. A right click on the first hand card discards it.
        int before = Effects.oneShots.Count;
        var card = GameCardUIManager.Instance.handTransform.GetChild(0).GetComponent<UICard>();
        card.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Right });
        Harness.Until(() => Played("discardSound", 0.4f, before), 5);
    }
}

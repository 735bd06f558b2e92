// The host's typed commands (J20, J34, J36, J37) through Host.Commands as the host runs a typed line: a key, a button
// pressed by its object's name, a hidden button refused, a dropdown option picked by its text, a slider set.
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class CommandTests
{
    static Host.Commands Lobby()
    {
        AccountTests.Lobby();
        Harness.Frames(1.5f); // the Lobby fades in
        return new Host.Commands();
    }

    [Fact]
    public void EscapeOpensTheSettingsMenuWhereALanguagePickedByItsTextIsAppliedAnUnknownOneRefusedAndASliderSet()
    {
        var commands = Lobby();
        commands.Run("key <Keyboard>/escape");
        Assert.NotNull(Object.FindObjectOfType<SettingsManager>());

        commands.Run("type GeneralSettings.languageDropdown Deutsch");
        Assert.Equal("de", LocalizationManager.Instance.GetLanguageKey());
        commands.Run("type GeneralSettings.languageDropdown Klingon");
        Assert.Equal("de", LocalizationManager.Instance.GetLanguageKey());

        commands.Run("press AudioButton");
        commands.Run("type AudioSettings.sliderSound 0.3"); // a slider's value, kept by SAVE
        commands.Run("press SaveButton");
        Assert.Equal(0.3f, PlayerPrefs.GetFloat("VolumeSound"));
    }

    [Fact]
    public void APressByObjectNameClicksItsButtonAndAHiddenButtonIsNotClicked()
    {
        var commands = Lobby();
        commands.Run("press DialogManager.ShowTutorialPanel");
        Harness.Until(() => Object.FindObjectOfType<TutorialTable>() != null);
        commands.Run("press TutorialTable.StartTutorial");
        Harness.Until(() => SceneManager.GetActiveScene().name == "Tutorial" && TutorialManager.Instance != null);
        Harness.Frames(1.1f);
        var lesson = TutorialManager.Instance;
        for (int i = 0; i < 3; i++) { commands.Run("press TutorialManager.nextButton"); Harness.Frames(2.1f); }

        commands.Run("press TutorialManager.nextButton"); // hidden at step 3: the turn timer goes on
        Harness.Frames(2.1f);
        Assert.Equal(3, lesson.currentStep);
        commands.Run("press TurnTimer");
        Harness.Frames(2.1f);
        Assert.Equal(4, lesson.currentStep);
    }
}

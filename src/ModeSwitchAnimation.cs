/*
 * Shows and saves the player's chosen game mode (Crypto, Free or Agent) on this screen, and starts
 * match creation in that mode. On Start, the mode saved under SelectedMode is restored; if none is
 * saved, Agent is chosen and saved. SpawnPrefabAndSetupMode opens the mode dialog, and
 * HandleModeSelection applies the player's pick. Each Setup method shows exactly one of the three
 * buttons, sets the localized title and saves the mode. OnCreateGameHandler checks the local
 * player's match and wallet before passing selectedMode to CreateMatchLogic.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Model;

    public class ModeSwitchAnimation : MonoBehaviour
    {
        [SerializeField] private GameObject cryptoButton;
        [SerializeField] private GameObject freeButton;
        [SerializeField] private GameObject agentButton;
    
        [SerializeField] private TextMeshProUGUI modeText;

        private const string ModeKey = "SelectedMode";
    
        private Mode selectedMode;
        private void Start()
        {
            // Restore mode 
            if (PlayerPrefs.HasKey(ModeKey))
            {
                // The stored int is cast directly to Mode. A value that matches no member leaves
                // all three buttons hidden in SetupModeUI.
                selectedMode = (Mode)PlayerPrefs.GetInt(ModeKey);
                SetupModeUI(selectedMode);
            }
            else
            {
                // On first launch Agent is written to PlayerPrefs, so every later start takes the
                // restore branch above.
                SetupAgentMode();
                SetupModeUI(Mode.Agent);
            }
        }

        public void SpawnPrefabAndSetupMode()
        {
            // If no DialogManager exists, the null-conditional makes this call do nothing.
            // HandleModeSelection is passed in as the callback that receives the chosen mode.
            DialogManager.Instance?.ShowChangeModePanel(HandleModeSelection);
        }
    
        private void HandleModeSelection(Mode mode)
        {
            switch (mode)
            {
                case Mode.Crypto:
                    SetupCryptoMode();
                    break;
                case Mode.Free:
                    SetupFreeMode();
                    break;
                case Mode.Agent:
                    SetupAgentMode();
                    break;
            }
        }

        /// <summary>
        /// Hides all three buttons first so that at most one is visible afterwards. Unlike the
        /// Setup methods, it neither changes selectedMode nor writes PlayerPrefs, which is why
        /// Start uses it to restore a saved mode.
        /// </summary>
        private void SetupModeUI(Mode mode)
        {
            cryptoButton.SetActive(false);
            freeButton.SetActive(false);
            agentButton.SetActive(false);

            switch (mode)
            {
                case Mode.Crypto:
                    cryptoButton.SetActive(true);
                    SetupTextMode("modes-crypto-title");
                    break;
                case Mode.Free:
                    freeButton.SetActive(true);
                    SetupTextMode("modes-free-title");
                    break;
                case Mode.Agent:
                    agentButton.SetActive(true);
                    SetupTextMode("modes-agent-title");
                    break;
            }
        }

        /// <summary>
        /// Besides updating the UI, each Setup method records the mode in selectedMode and saves
        /// it, so the choice survives a restart.
        /// </summary>
        private void SetupCryptoMode()
        {
            cryptoButton.SetActive(true);
            freeButton.SetActive(false);
            agentButton.SetActive(false);
            SetupTextMode("modes-crypto-title");
            
            selectedMode = Mode.Crypto;

            PlayerPrefs.SetInt(ModeKey, (int)selectedMode);
            PlayerPrefs.Save();
        }

        private void SetupFreeMode()
        {
            cryptoButton.SetActive(false);
            freeButton.SetActive(true);
            agentButton.SetActive(false);
            SetupTextMode("modes-free-title");
            
            selectedMode = Mode.Free;
            
            PlayerPrefs.SetInt(ModeKey, (int)selectedMode);
            PlayerPrefs.Save();
        }
        
        private void SetupAgentMode()
        {
            cryptoButton.SetActive(false);
            freeButton.SetActive(false);
            agentButton.SetActive(true);
            SetupTextMode("modes-agent-title");
            
            selectedMode = Mode.Agent;

            PlayerPrefs.SetInt(ModeKey, (int)selectedMode);
            PlayerPrefs.Save();
        }
        
        private void SetupTextMode(string localizationKey)
        {
            // If modeText has no CustomLocalizedText component, the title is simply left
            // unchanged.
            var localizedText = modeText.GetComponent<CustomLocalizedText>();
            if (localizedText != null)
            {
                localizedText.SetLocalizationKey(localizationKey);
            }
        }
        
        public void OnCreateGameHandler()
        {
            // A player already in a non-Free match is stopped with a notification. Being in a Free
            // match is allowed through to CreateMatchLogic.
            if (Player.LocalPlayer.currentMatch != null && Player.LocalPlayer.currentMatch.matchType != MatchType.Free)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-already-joined"));
                return;
            }

            // An empty walletName counts as no wallet connected. The match check runs first, so a
            // player who fails both checks sees only the match notice.
            if (Player.LocalPlayer.walletName == string.Empty)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-connect-wallet"));
                return;
            }
            CreateMatchLogic.Instance?.CheckCreateOrCancelFreeMatch(selectedMode);
        }
    }

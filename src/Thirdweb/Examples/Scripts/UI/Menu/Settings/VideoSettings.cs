/*
 * Builds the resolution, quality and frame-rate dropdowns from the platform's lists and saved
 * PlayerPrefs values, and applies the saved choices. An auto-detect toggle picks quality and frame
 * rate from GPU memory and core count. Awake sets up the toggle last, so a saved auto-detect state
 * overrides the quality and frame rate just applied. While auto-detect writes the dropdowns,
 * _isApplyingAutoDetect keeps their change handlers inert; a manual change afterwards unticks the
 * toggle silently.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Thirdweb.Examples.Scripts.UI.Menu.Settings
{
    public class VideoSettings : MonoBehaviour
    {
        public TMP_Dropdown resolutionDropdown;
        public TMP_Dropdown qualityDropdown;
        public TMP_Dropdown fpsDropdown;
        public Toggle autoDetectToggle;
        public GameObject resolutionHeaderText;

        private Resolution[] _resolutions;
        private bool _isApplyingAutoDetect;

        private void Awake()
        {
            SetupResolutionDropdown();
            resolutionHeaderText.SetActive(true);
            SetupQualityDropdown();
            SetupFpsDropdown();
            SetupAutoDetectToggle();
        }

        private void OnDestroy()
        {
            resolutionDropdown.onValueChanged.RemoveListener(SetResolution);
            qualityDropdown.onValueChanged.RemoveListener(ChangeQuality);
            fpsDropdown.onValueChanged.RemoveListener(OnFPSChange);
            autoDetectToggle.onValueChanged.RemoveListener(OnAutoDetectToggleChanged);
        }

        private void SetupResolutionDropdown()
        {
            resolutionDropdown.ClearOptions();

            // Keeps widths of at least 800, merges entries that share width and height (such as
            // different refresh rates), and sorts largest first; _resolutions indexes match the
            // dropdown options.
            _resolutions = Screen.resolutions
                .Where(r => r.width >= 800)
                .Distinct(new ResolutionComparer())
                .OrderByDescending(r => r.width)
                .ThenByDescending(r => r.height)
                .ToArray();

            resolutionDropdown.AddOptions(_resolutions.Select(r => $"{r.width}x{r.height}").ToList());
            resolutionDropdown.onValueChanged.AddListener(SetResolution);

            // Without a saved index, picks the smallest listed size that covers the current
            // screen.
            int savedResIndex = PlayerPrefs.GetInt("ResolutionPreference", FindBestResolutionIndex());
            resolutionDropdown.value = savedResIndex;
        }

        private void SetupQualityDropdown()
        {
            qualityDropdown.ClearOptions();
            qualityDropdown.AddOptions(QualitySettings.names.ToList());
            qualityDropdown.onValueChanged.AddListener(ChangeQuality);

            // Quality level 3 is the default when nothing is saved, and the level is applied
            // directly as well as shown.
            int savedQuality = PlayerPrefs.GetInt("QualityLevel", 3);
            qualityDropdown.value = savedQuality;
            QualitySettings.SetQualityLevel(savedQuality);
        }

        private void SetupFpsDropdown()
        {
            fpsDropdown.ClearOptions();
            fpsDropdown.AddOptions(new List<string> { "30 FPS", "60 FPS", "120 FPS" });
            fpsDropdown.onValueChanged.AddListener(OnFPSChange);

            int savedFps = PlayerPrefs.GetInt("FPSPreference", 1);
            fpsDropdown.value = savedFps;
            ApplyFPS(savedFps);
        }

        private void SetupAutoDetectToggle()
        {
            var savedAutoDetect = PlayerPrefs.GetInt("AutoDetectSettings", 0) == 1;
            // The listener is detached while isOn is set, so restoring a saved on state does not
            // run auto-detection twice.
            autoDetectToggle.onValueChanged.RemoveListener(OnAutoDetectToggleChanged);
            autoDetectToggle.isOn = savedAutoDetect;
            autoDetectToggle.onValueChanged.AddListener(OnAutoDetectToggleChanged);

            if (savedAutoDetect)
            {
                AutoDetectSettings();
            }
        }

        private void OnAutoDetectToggleChanged(bool isOn)
        {
            // Turning the toggle off does nothing, and the current quality and frame rate stay.
            if (isOn)
            {
                AutoDetectSettings();
            }
        }

        private void ChangeQuality(int level)
        {
            // Returns early while AutoDetectSettings assigns the dropdowns, so its own writes do
            // not untick the toggle.
            if (_isApplyingAutoDetect) return;
            QualitySettings.SetQualityLevel(level);
            DisableAutoDetect();
        }

        private void OnFPSChange(int index)
        {
            if (_isApplyingAutoDetect) return;
            ApplyFPS(index);
            DisableAutoDetect();
        }

        private void SetResolution(int index)
        {
            var resolution = _resolutions[index];
            Screen.SetResolution(resolution.width, resolution.height, Screen.fullScreen);
        }

        private void AutoDetectSettings()
        {
            _isApplyingAutoDetect = true;

            var processorCount = SystemInfo.processorCount;
            var gpuMemory = SystemInfo.graphicsMemorySize;
            int quality;
            int fps;

            // Cases are tried in order, and both limits must hold. For example, 8192 MB of
            // graphics memory with 4 cores fails the first two cases and lands in the third, which
            // gives the third-highest quality level and 60 FPS.
            switch (gpuMemory)
            {
                case >= 8000 when processorCount >= 8:
                    quality = QualitySettings.names.Length - 1;
                    fps = 2;
                    break;
                case >= 6000 when processorCount >= 6:
                    quality = QualitySettings.names.Length - 2;
                    fps = 1;
                    break;
                case >= 4000 when processorCount >= 4:
                    quality = QualitySettings.names.Length - 3;
                    fps = 1;
                    break;
                case >= 2000 when processorCount >= 2:
                    quality = QualitySettings.names.Length - 4;
                    fps = 0;
                    break;
                default:
                    quality = 0;
                    fps = 0;
                    break;
            }

            // Setting these values may fire the dropdown handlers, which return early on the flag;
            // the level and frame rate are then applied directly.
            qualityDropdown.value = quality;
            fpsDropdown.value = fps;

            QualitySettings.SetQualityLevel(quality);
            ApplyFPS(fps);

            _isApplyingAutoDetect = false;
        }

        private void DisableAutoDetect()
        {
            if (_isApplyingAutoDetect || !autoDetectToggle.isOn) return;

            autoDetectToggle.onValueChanged.RemoveListener(OnAutoDetectToggleChanged);
            // Unticks the toggle without notifying, so OnAutoDetectToggleChanged does not run.
            autoDetectToggle.SetIsOnWithoutNotify(false);
            autoDetectToggle.onValueChanged.AddListener(OnAutoDetectToggleChanged);
        }

        private void ApplyFPS(int index)
        {
            // Indexes outside 0–2 fall back to 60 FPS.
            var fps = index switch
            {
                0 => 30,
                1 => 60,
                2 => 120,
                _ => 60
            };
            Application.targetFrameRate = fps;
        }

        private int FindBestResolutionIndex()
        {
            var bestIndex = 0;
            // The list is sorted largest first, so the last match is the smallest size still at
            // least as wide and tall as the current screen. For example, with 2560x1440, 1920x1080
            // and 1280x720 and a 1920x1080 screen, it returns 1. With no match it stays 0, the
            // largest.
            for (var i = 0; i < _resolutions.Length; i++)
            {
                if (_resolutions[i].width >= Screen.currentResolution.width &&
                    _resolutions[i].height >= Screen.currentResolution.height)
                {
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Treats resolutions as equal by width and height alone; 1920x1080 and 1080x1920 share a
        /// hash, but Equals still tells them apart.
        /// </summary>
        private class ResolutionComparer : IEqualityComparer<Resolution>
        {
            public bool Equals(Resolution a, Resolution b) => a.width == b.width && a.height == b.height;

            public int GetHashCode(Resolution r) => r.width ^ r.height;
        }
    }
}

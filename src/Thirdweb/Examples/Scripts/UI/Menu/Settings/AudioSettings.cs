/*
 * Binds two sliders to SoundManager. Each slider starts at the manager's current volume, set
 * without notification so nothing is written back, and then forwards later changes to the matching
 * setter. SoundManager.Instance must exist before this Awake runs.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Thirdweb.Examples.Scripts.UI.Menu.Settings
{
    public class AudioSettings : MonoBehaviour
    {
        public Slider sliderSound;
        public Slider sliderFx;

        void Awake()
        {
            sliderSound.SetValueWithoutNotify(SoundManager.Instance.GetCurrentVolumeSound());
            sliderSound.onValueChanged.AddListener(delegate(float volume)
            {
                SoundManager.Instance.SetSliderVolumeSound(volume);
            });

            sliderFx.SetValueWithoutNotify(SoundManager.Instance.GetCurrentVolumeFX());
            sliderFx.onValueChanged.AddListener(delegate(float volume)
            {
                SoundManager.Instance.SetSliderVolumeFX(volume);
            });
        }
    }
}

/*
 * Animates a radial fill on an Image. fillAmount grows by frame time until full, then shrinks back
 * to empty, so each sweep takes about one second; the fill direction flag doubles as the phase
 * state.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Thirdweb.Examples
{
    [RequireComponent(typeof(Image))]
    public class LoadingSpinner : MonoBehaviour
    {
        public Image spinner;

        void Awake()
        {
            // Awake forces these fill settings, so inspector values for them are overridden.
            spinner.type = Image.Type.Filled;
            spinner.fillMethod = Image.FillMethod.Radial360;
            spinner.fillAmount = 0f;
            spinner.fillClockwise = true;
        }

        void Update()
        {
            if (spinner.fillClockwise)
            {
                spinner.fillAmount += Time.deltaTime;
                if (spinner.fillAmount >= 1f)
                {
                    spinner.fillClockwise = false;
                }
            }
            else
            {
                spinner.fillAmount -= Time.deltaTime;
                if (spinner.fillAmount <= 0f)
                {
                    spinner.fillClockwise = true;
                }
            }
        }
    }
}

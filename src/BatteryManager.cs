/*
 * Shows the device battery percentage and a charging icon, and hides both when the system reports
 * no battery. Start checks once for a battery and, if one is found, starts a coroutine that
 * rewrites the text every updateInterval seconds. Update re-reads the charge status each frame to
 * toggle the icon.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class BatteryManager : MonoBehaviour
{
    public TextMeshProUGUI batteryText;
    private bool isCharging;
    public float updateInterval = 60f; // Update every 60 seconds

    public GameObject chargingIcon;
    #region UnityEngine Methods

    private void Start()
    {
        // Check if the device has a system battery
        if (Mathf.Approximately(SystemInfo.batteryLevel, -1f))
        {
            // No battery detected, disable UI elements
            batteryText.gameObject.SetActive(false);
            chargingIcon.gameObject.SetActive(false);
        }
        else
        {
            batteryText.gameObject.SetActive(true);
            chargingIcon.gameObject.SetActive(true);
            StartCoroutine(UpdateBatteryLevel());
        }
    }

    private void Update()
    {
        if (Mathf.Approximately(SystemInfo.batteryLevel, -1f))
        {
            chargingIcon.SetActive(false);
            return;
        }

        // A status not listed here, such as Unknown, leaves isCharging at its last value, so the
        // icon keeps its previous state.
        switch (SystemInfo.batteryStatus)
        {
            case BatteryStatus.Charging:
            case BatteryStatus.Full:
                isCharging = true;
                break;
            case BatteryStatus.Discharging:
            case BatteryStatus.NotCharging:
                isCharging = false;
                break;
        }

        chargingIcon.SetActive(isCharging);
    }

    #endregion

    #region Private Methods

    private IEnumerator UpdateBatteryLevel()
    {
        while (true)
        {
            // batteryLevel runs from 0 to 1 and F0 rounds, so 0.456 becomes 45.6 and shows as 46%.
            var batteryLevel = SystemInfo.batteryLevel * 100f;
            batteryText.text = $"{batteryLevel:F0}%";
            yield return new WaitForSeconds(updateInterval);
        }
    }
    #endregion
}

/*
 * Hides its panel on Start, then shows or hides it when ShowTooltip or HideTooltip is called.
 */
using UnityEngine;

public class Tooltip : MonoBehaviour
{
    public GameObject tooltipPanel;
    
    void Start()
    {
        tooltipPanel.SetActive(false);
    }
    
    public void ShowTooltip()
    {
        tooltipPanel.SetActive(true);
    }

    public void HideTooltip()
    {
        tooltipPanel.SetActive(false);
    }
}

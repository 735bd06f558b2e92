/*
 * Holds a private method that deactivates this component's own GameObject.
 */
using UnityEngine;

public class HideElementsForAndroid : MonoBehaviour
{
    private void Start()
    {
    }

    private void HideElements()
    {
        gameObject.SetActive(false);
    }
}

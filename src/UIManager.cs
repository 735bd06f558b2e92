/*
 * Keeps the first UIManager as Instance and destroys the GameObject of any later one.
 */
using UnityEngine;

public class UIManager : MonoBehaviour
{
    // Singleton instance.
	public static UIManager Instance { get; private set; }

    [SerializeField] public Transform PanelUITransform;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            return;
        }
        Destroy(gameObject);
    }
}

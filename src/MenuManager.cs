/*
 * Keeps one menu object alive across scene loads; the first instance persists and any later copy
 * destroys itself.
 */
using UnityEngine;

public class MenuManager : MonoBehaviour
{
    private static MenuManager _instance;

    #region UnityEngine Methods

    private void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
    #endregion
}

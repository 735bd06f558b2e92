/*
 * Keeps a single instance that listens for Escape through an Input System action it creates
 * itself, and toggles a menu panel under the active scene's root object named PanelUI. Later
 * duplicates destroy themselves in Awake. Each toggle destroys an open panel, or otherwise
 * instantiates the prefab under PanelUI.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public class MenuButton : MonoBehaviour
{
    private static MenuButton _instance;

    [Header("Menu Panel Prefab")]
    public GameObject menuPanelPrefab; 

    private GameObject _menuPanelInstance;
    private InputAction _menuAction;

    private void Awake() {
        if (_instance != null && _instance != this) {
            // The duplicate is destroyed before it creates an action, so only the kept instance
            // reacts to Escape.
            Destroy(gameObject);
            return;
        }

        _instance = this;

        // Each performed event on this Escape binding calls the same toggle that UI code can call
        // directly.
        _menuAction = new InputAction("Menu", InputActionType.Value, "<Keyboard>/escape");
        _menuAction.performed += ctx => OnToggleMenuHandler();
        _menuAction.Enable();
    }

    private void OnDestroy() {
        _menuAction?.Disable();
        _menuAction?.Dispose();
    }

    public void OnToggleMenuHandler() {
        if (menuPanelPrefab == null) {
            Debug.LogWarning("MenuPanelPrefab is not assigned in the inspector!");
            return;
        }

        // A panel this component created is closed by destroying it, and that call ends there.
        if (_menuPanelInstance != null) {
            Destroy(_menuPanelInstance);
            _menuPanelInstance = null;
            return;
        }

        var activeScene = SceneManager.GetActiveScene();
        
        // No menu can be opened while the LoadingMatch scene is active.
        if (activeScene.name == "LoadingMatch") return;

        GameObject panelUI = null;

        var rootObjects = activeScene.GetRootGameObjects();

        foreach (var obj in rootObjects)
            if (obj.name == "PanelUI") {
                panelUI = obj;
                break;
            }

        if (panelUI == null) {
            return;
        }

        // Instantiate names its copies with a "(Clone)" suffix, so this only matches a child whose
        // name equals the prefab's exactly; that child is destroyed instead of opening a new
        // panel.
        foreach (Transform child in panelUI.transform)
            if (child.gameObject.name == menuPanelPrefab.name) {
                Destroy(child.gameObject);
                _menuPanelInstance = null;
                return;
            }

        _menuPanelInstance = Instantiate(menuPanelPrefab, panelUI.transform, false);
        _menuPanelInstance.SetActive(true);

        var canvasGroup = _menuPanelInstance.GetComponent<CanvasGroup>();
        if (canvasGroup != null) canvasGroup.blocksRaycasts = true;
    }
}

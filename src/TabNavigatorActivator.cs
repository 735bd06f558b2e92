/*
 * Makes the Tab key move focus between TMP input fields. OnEnable creates and enables a Tab-bound
 * input action, and disable or destroy tears it down. On each press with an input field selected,
 * the next field in sibling-index order is selected, wrapping from the last field to the first.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class TabNavigatorActivator : MonoBehaviour
{
    private InputAction _tabAction;

    void OnEnable()
    {
        // A new action is built on every enable, because OnDisable disposes the previous one.
        _tabAction = new InputAction("TabNavigation", InputActionType.Value, "<Keyboard>/tab");
        _tabAction.performed +=  ctx => ProcessTabKeyNavigation();
        _tabAction.Enable();
    }
    
    void OnDisable()
    {
        _tabAction.Disable();
        _tabAction.Dispose();
    }

    void OnDestroy()
    {
        _tabAction.Disable();
        _tabAction.Dispose();
    }
    
    void ProcessTabKeyNavigation()
    {
        GameObject selectedGameObject = EventSystem.current?.currentSelectedGameObject;
        if (selectedGameObject != null && selectedGameObject.GetComponent<TMP_InputField>() != null)
        {
            SelectNextInputField();
        }
    }
    
    void SelectNextInputField()
    {
        TMP_InputField[] inputFields = FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None);
            
        if (inputFields.Length == 0 || EventSystem.current == null)
            return;
            
        // Sibling index is each field's position under its own parent.
        Array.Sort(inputFields, (a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));
            
        TMP_InputField currentInputField = EventSystem.current.currentSelectedGameObject?.GetComponent<TMP_InputField>();
        if (currentInputField == null)
            return;
            
        int currentIndex = Array.IndexOf(inputFields, currentInputField);
        // The modulo wraps around: with 3 fields and the current one at index 2, the next index is
        // 0. A current field missing from the array gives -1, which selects the first field.
        int nextIndex = (currentIndex + 1) % inputFields.Length;
            
        EventSystem.current.SetSelectedGameObject(inputFields[nextIndex].gameObject);
    }

}

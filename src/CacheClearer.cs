/*
 * Editor context-menu action that empties Unity's asset-bundle cache and logs whether it
 * succeeded.
 */
using UnityEngine;

public class CacheClearer : MonoBehaviour
{
    [ContextMenu("Clear Addressables Cache")]
    public void ClearCache()
    {
        Debug.Log(Caching.ClearCache()
            ? "[CacheClearer] Cache cleared"
            : "[CacheClearer] Cache not cleared");
    }
}

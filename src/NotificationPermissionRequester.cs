/*
 * On Start, runs RequestNotificationPermission once, a method that contains no statements.
 */
using UnityEngine;

public class NotificationPermissionRequester : MonoBehaviour
{
    private void Start()
    {
        RequestNotificationPermission();
    }

    private void RequestNotificationPermission()
    {
    }
}

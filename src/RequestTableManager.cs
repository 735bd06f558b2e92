/*
 * Keeps a static handle to the request table and rebuilds its rows from a list of join requests,
 * one RequestRow per request.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Model;

public class RequestTableManager : MonoBehaviour
{
    public static RequestTableManager Instance;

    [SerializeField] private Transform requestContainer;
    [SerializeField] private GameObject requestRowPrefab;

    [SerializeField] private AudioClip _battleAudio;

    private void Awake()
    {
        // Each Awake overwrites Instance, so the last table to wake is the one reached.
        Instance = this;
    }

    public void UpdateRequestTable(List<PlayerRequest> playerRequests)
    {
        // Sound and haptics fire on every update, even for an empty list. Destroy is deferred to
        // the end of the frame, so old rows remain in the container while the new ones are added.
        SoundManager.Instance.SetFXSound(_battleAudio);
        HapticManager.Play(HapticStrength.Long);
        foreach (Transform child in requestContainer)
        {
            Destroy(child.gameObject);
        }

        foreach (var playerRequest in playerRequests)
        {
            var newRow = Instantiate(requestRowPrefab, requestContainer, false);
            newRow.GetComponent<RequestRow>().InitialRequestPlayer(playerRequest);
        }
    }

    public void ClosePanel()
    {
        DialogManager.Instance.HideRequestGamePanel();
    }
}

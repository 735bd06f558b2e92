/*
 * Saves the chosen castle skin to the profile service first. Only then does it preview the skin
 * through CastleDisplayManager. Only after a successful preview does it send the skin to the
 * networked local player and close the panel. The NFT castle option appears only when the NFT
 * manager reports ownership.
 */
using Thirdweb;
using UnityEngine;

public class CastleSelectionController : MonoBehaviour
{
    [SerializeField]
    private GameObject nftCastleObject;

    private void OnEnable()
    {
        // A missing NFT manager counts as not owned, so the NFT option stays hidden.
        var isOwned =
            CastleNftManager.Instance != null && CastleNftManager.Instance.HasNftCastle;

        if (nftCastleObject != null)
            nftCastleObject.SetActive(isOwned);
    }

    public async void SelectCastle(int castleId)
    {
        var profileResponse = await ProfileService.SetCastleSkinAsync(castleId);

        if (profileResponse != null)
        {
            var isSuccess = await CastleDisplayManager.Instance.ShowCastleAsync(castleId);

            // A failed preview after a successful profile save leaves the panel open and skips the
            // network command.
            if (isSuccess)
            {
                Player.LocalPlayer.CmdSetCastleSkin(castleId);

                Destroy(gameObject);
            }else
                Debug.LogWarning("Castle instantiation failed, panel not closed.");
        }
        else
            Debug.LogWarning("Failed to update selected castle.");
    }

    public void ClosePrefab() => DialogManager.Instance?.HideChangeCastlePanel();
}

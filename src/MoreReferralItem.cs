/*
 * Fills one row of a referral list from a ReferralStatisticsItem. Setup writes the 1-based
 * position, the shortened wallet, two dates and five active-or-inactive icons, and keeps the full
 * wallet and the text color. The pointer handlers then use that saved state. Hover shows the
 * overlay and grays the four texts, and exit puts them back. A click asks the ProfileTable given
 * to Setup to open the last games of the full wallet, so Setup must run before the row can be
 * clicked.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using Model;


public class MoreReferralItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    [Header("UI Text Fields")]
    public TMP_Text indexText;
    public TMP_Text walletAddressText;
    public TMP_Text registerDateText;
    public TMP_Text completedDateText;

    [Header("Training Completed Icons")]
    public Image trainingIcon;
    public Sprite trainingActiveSprite;
    public Sprite trainingInactiveSprite;

    [Header("Ai Matches Completed Icons")]
    public Image aiMatchesIcon;
    public Sprite aiMatchesActiveSprite;
    public Sprite aiMatchesInactiveSprite;
    
    [Header("Free Matches Completed Icons")]
    public Image freeMatchesIcon;
    public Sprite freMatchesActiveSprite;
    public Sprite freeMatchesInactiveSprite;
    
    [Header("Crypto Matches Completed Icons")]
    public Image cryptoMatchesIcon;
    public Sprite cryptoMatchesActiveSprite;
    public Sprite cryptoMatchesInactiveSprite;
    
    [Header("Rare NFT Received Icons")]
    public Image rareNftIcon;
    public Sprite rareNftActiveSprite;
    public Sprite rareNftInactiveSprite;
    
    private string _fullWalletAddress;
    private Color _originalColor;
    private ProfileTable _profileTable;
    [SerializeField] private Image overlayImage;

    private void Awake()
    {
        // The overlay starts hidden, so a row shows no hover tint until the pointer enters it.
        if (overlayImage)
            SetOverlayAlpha(0f);
    }

    private void SetOverlayAlpha(float alpha)
    {
        if (overlayImage)
        {
            // Color is a struct, so it is copied, its alpha changed and the copy assigned back;
            // the RGB values stay as set in the inspector.
            var col = overlayImage.color;
            col.a = alpha;
            overlayImage.color = col;
        }
    }
    
    public void Setup(ReferralStatisticsItem referral, int position, ProfileTable profileTable)
    {
        _profileTable = profileTable;
        // The full address is kept for the click handler, while the text shows only the shortened
        // form.
        _fullWalletAddress = referral.walletAddress;
        // The position is 0-based: the first row, position 0, shows "1.".
        indexText.text = $"{position + 1}.";

        walletAddressText.text = ShortenAddress.Format(_fullWalletAddress);
        // Read after Setup has filled the row; OnPointerExit gives all four texts this one color,
        // the wallet text's.
        _originalColor = walletAddressText.color;

        // DateTime.Parse throws a FormatException when registerDate cannot be parsed, so a bad
        // value stops Setup before the icons are set.
        var regDt = DateTime.Parse(referral.registerDate);
        registerDateText.text = regDt.ToString("yyyy-MM-dd");

        // An empty or unparseable completion date leaves the field blank instead of throwing.
        if (!string.IsNullOrEmpty(referral.completedAt) &&
            DateTime.TryParse(referral.completedAt, out var compDt))
        {
            completedDateText.text = compDt.ToString("yyyy-MM-dd");
        }
        else
        {
            completedDateText.text = "";
        }

        // Each flag picks the active or the inactive sprite of its own icon.
        trainingIcon.sprite = referral.trainingCompleted  ? trainingActiveSprite  : trainingInactiveSprite;
        aiMatchesIcon.sprite = referral.aiMatchesCompleted ? aiMatchesActiveSprite : aiMatchesInactiveSprite;
        freeMatchesIcon.sprite = referral.freeMatchesCompleted ? freMatchesActiveSprite : freeMatchesInactiveSprite;
        cryptoMatchesIcon.sprite = referral.cryptoMatchesCompleted ? cryptoMatchesActiveSprite : cryptoMatchesInactiveSprite;
        rareNftIcon.sprite = referral.rareNftReceived ? rareNftActiveSprite : rareNftInactiveSprite;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // The overlay is shown at 80% alpha behind the grayed texts.
        SetOverlayAlpha(0.8f);
        indexText.color = Color.gray;
        walletAddressText.color = Color.gray;
        registerDateText.color = Color.gray;
        completedDateText.color = Color.gray;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        SetOverlayAlpha(0f);
        indexText.color = _originalColor;
        walletAddressText.color = _originalColor;
        registerDateText.color = _originalColor;
        completedDateText.color = _originalColor;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Uses the full wallet saved in Setup, not the shortened text.
        _profileTable.ShowMoreLastGamesPanelForWallet(_fullWalletAddress);
    }
}

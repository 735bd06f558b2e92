/*
 * Drives an emote picker: OpenPanel swaps the main smile button for the emote buttons and tints
 * them by availability, and SelectEmote sends the chosen index through the local player, collapses
 * the panel and greys the main icon. A coroutine then waits CooldownTime seconds, restores sending
 * and the colour icon, and re-tints the buttons if the panel was reopened meanwhile. The isOpen
 * and canSendEmote flags are the shared state that gates selection. A separate helper spawns a
 * prefab copy of an emote that rises and fades with DOTween before being destroyed.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
public class EmotePanel : MonoBehaviour
{
    [Header("Main icon")]
    [SerializeField] private GameObject defaultSmileButton;      
    [SerializeField] private SpriteRenderer defaultSmileSprite;  

    [Header("Default sprites")]
    [SerializeField] private Sprite defaultGraySprite;          
    [SerializeField] private Sprite defaultColorSprite;          

    [Header("Container with the 5 emote buttons")]
    [SerializeField] private GameObject buttonsRoot;             

    [Header("Flying emote prefab")]
    [SerializeField] private GameObject flyingEmotePrefab;       

    [Header("Emote buttons")]
    [SerializeField] private GameObject[] emoteButtons; 
    [Header("Emote data")]
    [SerializeField] private EmoteData[] emotes = new EmoteData[5];


    [Header("Select animation")]
    [SerializeField] private float emoteFlyDistance = 1f;
    [SerializeField] private float emoteFlyDuration = 0.6f;

    private int currentIndex = -1;
    /// <summary>
    /// Cleared on each send and set back only by StartCooldown, so at most one emote goes out per
    /// cooldown.
    /// </summary>
    private bool canSendEmote = true;
    private bool isOpen = false;
    private const float CooldownTime = 5f;

    public void OpenPanel()
    {
        isOpen = true;
        
        defaultSmileButton.SetActive(false);
        buttonsRoot.SetActive(true);

        
        UpdateEmoteButtonsState();
    }
    
    private void UpdateEmoteButtonsState()
    {
        if (emoteButtons == null) 
            return;
        
        for (int i = 0; i < emoteButtons.Length; i++)
        {
            // Null slots are skipped, but index i also reads emotes[i], so emotes needs at least
            // as many entries as emoteButtons.
            if (emoteButtons[i] == null) continue;
            
            var sr = emoteButtons[i].GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                sr.sprite = canSendEmote ? emotes[i].colorSprite : emotes[i].graySprite;
            }
        }
    }

    public void SelectEmote(int index)
    {
        // Clicks are ignored while closed or cooling down, so a second click cannot start a second
        // cooldown coroutine.
        if (!isOpen || !canSendEmote) 
            return;

        currentIndex = index;
        canSendEmote = false;
        
        Player.LocalPlayer.CmdSendSmile(index);

        
        buttonsRoot.SetActive(false);
        defaultSmileButton.SetActive(true);
        defaultSmileSprite.sprite = defaultGraySprite; 
        isOpen = false;

        StartCoroutine(StartCooldown());
    }

    IEnumerator StartCooldown()
    {
        yield return new WaitForSeconds(CooldownTime);

        canSendEmote = true;
        defaultSmileSprite.sprite = defaultColorSprite;

        // A panel reopened during the cooldown still shows gray buttons, so they are repainted
        // here; a closed panel is repainted by the next OpenPanel.
        if (isOpen)
        {
            UpdateEmoteButtonsState();
        }
    }

    private void PlaySmileFlyAnimation(int index)
    {
        GameObject fly = Instantiate(flyingEmotePrefab, transform);

        fly.transform.localPosition = defaultSmileButton.transform.localPosition;

        var img = fly.GetComponent<Image>();
        if (img != null)
        {
            img.sprite = emotes[index].colorSprite;
        }

        var cg = fly.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.alpha = 1f;
        }


        fly.transform.DOLocalMoveY(
            fly.transform.localPosition.y + emoteFlyDistance,
            emoteFlyDuration
        ).SetEase(Ease.OutQuad);

        if (cg != null)
        {
            // Destroying on fade completion ties the copy's lifetime to emoteFlyDuration; without
            // a CanvasGroup, a delayed call keeps that timing.
            DOTween.To(() => cg.alpha, a => cg.alpha = a, 0f, emoteFlyDuration)
                .OnComplete(() => Destroy(fly));
        }
        else
        {
            DOVirtual.DelayedCall(emoteFlyDuration, () => Destroy(fly));
        }
    }

    public void ClosePanel()
    {
        isOpen = false;
        buttonsRoot.SetActive(false);
        defaultSmileButton.SetActive(true);
    }
}

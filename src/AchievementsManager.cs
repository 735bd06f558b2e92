/*
 * Shows the achievement list for one type at a time, either "standard" or "extra", loading
 * "standard" on Awake and switching when a tab button is clicked. Each load shows the optional
 * loader, fetches the list from ProfileService, destroys the old rows under contentRoot and
 * creates one AchievementRow per DTO. It then rebuilds the layout, swaps the tab sprites and hides
 * the loader. currentType holds the type last requested, so requesting the active type again
 * returns at once.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Threading.Tasks;
using UnityEngine.UI;
using Model;

public class AchievementsManager : MonoBehaviour
{
    [SerializeField] private Transform contentRoot;
    [SerializeField] private AchievementRow rowPrefab;
    [SerializeField] private Image standardButtonImage;
    [SerializeField] private Image extraButtonImage;
    [Header("Sprites for buttons")]
    [SerializeField] private Sprite standardButtonColored;
    [SerializeField] private Sprite standardButtonGray;
    [SerializeField] private Sprite extraButtonColored;
    [SerializeField] private Sprite extraButtonGray;
    [SerializeField] GameObject loaderObject;

    /// <summary>
    /// It starts empty, so the first load never matches it.
    /// </summary>
    private string currentType = "";


    private void Awake()
    {
        LoadAchievementsByType("standard");
    }
    /// <summary>
    /// This is async void and is called fire-and-forget from Awake and the button handlers, so the
    /// steps after each await run in later frames.
    /// </summary>
    async void LoadAchievementsByType(string type)
    {
        if (type == currentType)
        {
            return;
        }

        if (loaderObject != null)
        {
            loaderObject.SetActive(true);
            // The forced canvas update and the 200 ms wait let the loader appear before the fetch
            // and the row rebuild start.
            Canvas.ForceUpdateCanvases();
            await Task.Delay(200);
        }

        currentType = type;
        List<AchievementDTO> achievements = await ProfileService.GetAchievementsAsync(type);
        
        // Old rows are removed before the new ones are added. Destroy defers the actual removal to
        // the end of the frame.
        foreach (Transform child in contentRoot)
        {
            Destroy(child.gameObject);
        }

        if (achievements != null)
        {
            foreach (AchievementDTO achievement in achievements)
            {
                AchievementRow row = Instantiate(rowPrefab, contentRoot);
                // This forces each row's local scale to one regardless of the prefab's stored
                // scale.
                row.transform.localScale = Vector3.one;
                row.Init(achievement);
            }

            // The layout is rebuilt at once so the rows are positioned before the loader is
            // hidden.
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentRoot.GetComponent<RectTransform>());

            UpdateButtonSprites(type);

            if (loaderObject != null)
            {
                loaderObject.SetActive(false);
                Canvas.ForceUpdateCanvases();
            }
        }
        // On a null result the old rows are already destroyed and the button sprites keep their
        // previous state, and only the loader is hidden.
        if (achievements == null && loaderObject != null)
        {
            loaderObject.SetActive(false);
            Canvas.ForceUpdateCanvases();
        }
    }
    
    /// <summary>
    /// Only the button matching activeType gets its colored sprite, and any other value grays both
    /// buttons.
    /// </summary>
    private void UpdateButtonSprites(string activeType)
    {
        if (standardButtonImage != null)
        {
            standardButtonImage.sprite =
                activeType == "standard"
                    ? standardButtonColored
                    : standardButtonGray;
        }

        if (extraButtonImage != null)
        {
            extraButtonImage.sprite =
                activeType == "extra"
                    ? extraButtonColored
                    : extraButtonGray;
        }
    }
    public void OnStandardButtonClicked()
    {
        LoadAchievementsByType("standard");
    }

    public void OnExtraButtonClicked()
    {
        LoadAchievementsByType("extra");
    }
}

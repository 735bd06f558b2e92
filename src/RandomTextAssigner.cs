/*
 * Fills a text block on start with the localized text of one tip key, picked at random from
 * nineteen keys.
 */
using UnityEngine;
using TMPro;

public class RandomTextAssigner : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI textBlock;

    private readonly string[] texts = {
        "tips.part1",  "tips.part2", "tips.part3", "tips.part4",  "tips.part5",
        "tips.part6",  "tips.part7", "tips.part8", "tips.part9", 
        "tips.part10", "tips.part11", "tips.part12", "tips.part13", "tips.part14",
        "tips.part15", "tips.part16", "tips.part17", "tips.part18","tips.part19"
    };

    void Start()
    {
        AssignRandomText();
    }

    private void AssignRandomText()
    {
        // The integer overload of Random.Range excludes its upper bound, so the index runs from 0
        // to 18 and covers every key.
        int randomIndex = Random.Range(0, texts.Length);
        
        textBlock.text = LocalizationManager.Instance.GetLocalizedValue(texts[randomIndex]);
    }
}

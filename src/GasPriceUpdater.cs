using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GasPriceUpdater : MonoBehaviour
{
    [Tooltip("TextMeshProUGUI для вывода цены газа")]
    [SerializeField]
    private TextMeshProUGUI gasPriceText;
    [SerializeField]
    private Image gasPriceIcon;

    private void Start()
    {
        gasPriceIcon.gameObject.SetActive(false);
        StartCoroutine(PollGasPriceCoroutine());
    }

    /// <summary>
    /// Коррутина, которая каждые 60 секунд запрашивает цену газа и обновляет текст.
    /// </summary>
    private IEnumerator PollGasPriceCoroutine()
    {
        while (true)
        {
            var task = PolygonGasStationService.GetRecommendedGasPriceAsync();

            // Ждём, пока задача завершится
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception == null)
            {
                // Цена газа в Gwei (округляем до двух знаков).
                decimal gasPrice = task.Result;
                
                gasPriceText.text = $"{gasPrice:F2} GWei";
                gasPriceIcon.gameObject.SetActive(true);
            }

            // Ждём ровно 60 секунд перед следующим запросом
            yield return new WaitForSeconds(60f);
        }
    }

    private void OnDestroy()
    {
        StopAllCoroutines();
    }
}

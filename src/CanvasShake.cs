using System.Collections;
using UnityEngine;

/// <summary>
/// Shakes the object it sits on (the match canvas): a short light shake when a damage card hits,
/// a longer strong one when the match result is shown. The object returns to its place after.
/// </summary>
public class CanvasShake : MonoBehaviour
{
    public static CanvasShake Instance { get; private set; }

    [SerializeField] private float cardShakeDuration = 0.2f;
    [SerializeField] private float cardShakeStrength = 8f;
    [SerializeField] private float shakeDuration = 0.5f;
    [SerializeField] private float shakeStrength = 20f;

    private Vector3 _originalPosition;
    private Coroutine _shakeCoroutine;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _originalPosition = transform.localPosition;
    }

    public void StartCardShaker()
    {
        Shake(cardShakeDuration, cardShakeStrength);
    }

    public void StartShake()
    {
        Shake(shakeDuration, shakeStrength);
    }

    private void Shake(float duration, float strength)
    {
        // A new shake replaces the running one and starts from the resting place.
        if (_shakeCoroutine != null)
        {
            StopCoroutine(_shakeCoroutine);
        }

        transform.localPosition = _originalPosition;
        _shakeCoroutine = StartCoroutine(ShakeRoutine(duration, strength));
    }

    private IEnumerator ShakeRoutine(float duration, float strength)
    {
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;

            // The offset fades out towards the end of the shake
            float power = strength * (1f - Mathf.Clamp01(elapsed / duration));
            transform.localPosition = _originalPosition + new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0) * power;

            yield return null;
        }

        transform.localPosition = _originalPosition;
        _shakeCoroutine = null;
    }
}

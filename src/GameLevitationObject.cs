/*
 * Bobs the object up and down on a sine wave around a stored base position. When the screen size
 * changes, it works out the base again from where the object now sits.
 */
using UnityEngine;

public class GameLevitationObject : MonoBehaviour
{
    public float amplitude = 5f;
    public float frequency = 1f;
    
    private Vector3 _startPosition;
    private Vector2 _lastScreenSize;

    void Start()
    {
        _startPosition =  transform.position;
        _lastScreenSize = new Vector2(Screen.width, Screen.height);
    }

    void Update()
    {
        if (Screen.width != _lastScreenSize.x || Screen.height != _lastScreenSize.y)
        {
            _startPosition = transform.position;
            // Subtracting last frame's offset from the current position gives back the base
            // without the bob; with amplitude 5 and a previous sine of 0.2, the base is the
            // current y minus 1.
            _startPosition.y -= Mathf.Sin((Time.time - Time.deltaTime) * frequency) * amplitude; // last frame's offset
            _lastScreenSize = new Vector2(Screen.width, Screen.height);
        }

        Vector3 pos = _startPosition;
        pos.y += Mathf.Sin(Time.time * frequency) * amplitude;
        
        transform.position = pos;
    }
}

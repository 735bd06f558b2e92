/*
 * Once Start runs, glides each object from its paired start transform to its paired end transform
 * over moveDuration seconds, then snaps it to the end. The three arrays are paired by index, and
 * an index with any null entry is skipped.
 */
using System.Collections;
using UnityEngine;

public class ObjectMover : MonoBehaviour
{
    public Transform[] objects;
    public Transform[] startPositions;
    public Transform[] endPositions;
    public float moveDuration = 2.0f;

    void Start()
    {
        StartCoroutine(MoveObjectsToPositions());
    }

    IEnumerator MoveObjectsToPositions()
    {
        float elapsedTime = 0f;

        while (elapsedTime < moveDuration)
        {
            for (int i = 0; i < objects.Length; i++)
            {
                if (objects[i] != null && startPositions[i] != null && endPositions[i] != null)
                {
                    // Progress is elapsedTime / moveDuration: with a duration of 2 and 1 second
                    // elapsed, the object sits halfway. Start and end positions are re-read each
                    // frame, so moving targets are followed.
                    objects[i].position = Vector3.Lerp(startPositions[i].position, endPositions[i].position, elapsedTime / moveDuration);
                }
            }

            elapsedTime += Time.deltaTime;
            yield return null;
        }

        // The loop usually ends with progress just under 1, so this pass lands every object
        // exactly on its end. A duration of 0 or less skips the loop and jumps straight here.
        for (int i = 0; i < objects.Length; i++)
        {
            if (objects[i] != null && startPositions[i] != null && endPositions[i] != null)
            {
                objects[i].position = endPositions[i].position;
            }
        }
    }
}

/*
 * Pairs a StepType with a GameObject; Serializable exposes it in Unity's Inspector.
 */
using System;
using UnityEngine;

[Serializable]
public class StepHighlight
{
    public StepType stepType;
    public GameObject highlightObject;
}

/*
 * Inspector entry pairing one referral step with the tasks listed for it.
 */
using System;

[Serializable]
public class StepTaskGroup
{
    public StepType stepType;
    public TaskItem[] tasks;
}

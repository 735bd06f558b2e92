/*
 * Inspector entry for one task: localization key, next-button flag, completion rule and required
 * count.
 */
using System;

[Serializable]
public class TaskItem
{
    public string taskText;
    public bool showNextButton;
    public TaskCompletionType completionType;
    public int requiredValue;
}

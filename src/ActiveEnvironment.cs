using UnityEngine;

[CreateAssetMenu(menuName="Configs/Active Environment")]
public class ActiveEnvironment : ScriptableObject
{
    public EnvironmentProfile profile;   // drag-drop staging / production / etc.
}

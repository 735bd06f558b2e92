/*
 * Before the first scene loads, reads the ActiveEnvironment asset from Resources and publishes its
 * selected profile as a global, read-only setting.
 */
using UnityEngine;

public static class EnvironmentManager
{
    public static EnvironmentProfile Current {get;private set;}

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Init() {
        Current = Resources.Load<ActiveEnvironment>("ActiveEnvironment").profile;
        Debug.Log($"[ENV] Active profile: {Current.name}");
    }
}

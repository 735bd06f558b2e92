// Stand-in for the UnityEngine.SocialPlatforms namespace: the engine is not served here. A game file imports the
// namespace and uses nothing from it, so it holds only the platform interface.
namespace UnityEngine.SocialPlatforms
{
    public interface ISocialPlatform { }
}

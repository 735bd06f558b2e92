// The host's scene factories: each makes a scene's root objects with the game's real components, nothing more
// (the engine's scene files are not written here).
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Scenes
    {
        public static readonly string[] Names = { "Bootstrap", "Lobby", "Game", "GameSpectator", "Tutorial", "Switch" };

        public static void Register()
        {
            foreach (var name in Names) SceneManager.Register(name, scene => { });
            SceneManager.Register("Bootstrap", Bootstrap.Make);
            SceneManager.Register("Lobby", Lobby.Make);
            SceneManager.Register("Switch", Switch.Make);
            SceneManager.Register("Game", GameScene.Make);
            SceneManager.Register("Tutorial", TutorialScene.Make);
            SceneManager.Register("GameSpectator", SpectatorScene.Make);
        }
    }
}

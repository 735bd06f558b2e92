// Stand-in for UnityEngine.U2D.SpriteAtlas: no art here, so the atlas hands out, for each name asked, a blank
// sprite of that name (a new copy on each call, as Unity's GetSprite clones).
namespace UnityEngine.U2D
{
    public sealed class SpriteAtlas : Object
    {
        internal SpriteAtlas() { }

        public Sprite GetSprite(string name) => string.IsNullOrEmpty(name) ? null : new Sprite { name = name };
    }
}

// The host's emote objects: the match screen's emote panel (EmotePanel: the smile button, the five emote buttons and
// the emotes' colour and grey art), with the count of spectators beside it, and the smile that pops up over a side
// (SmileReceiver, a template shared by the match screen and the spectator view). No art here: each sprite and material
// is a blank one named after its emote.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Emotes
    {
        static readonly string[] Names = { "Smile", "Laugh", "Angry", "Cry", "ThumbUp" };
        static GameObject receiver;

        /// <summary>The emote panel on the match screen, and the smile template and both sides' anchors wired to the cards' manager.</summary>
        public static void Make(GameObject canvas, GameCardUIManager cards)
        {
            var go = Bootstrap.Child(canvas, "EmotePanel");
            var panel = go.AddComponent<EmotePanel>();
            var smile = Bootstrap.Child(go, "SmileButton");
            Prefabs.Wire(panel, "defaultSmileButton", smile);
            Prefabs.Wire(panel, "defaultSmileSprite", smile.AddComponent<SpriteRenderer>());
            Prefabs.Wire(panel, "defaultColorSprite", Art<Sprite>("Smile color"));
            Prefabs.Wire(panel, "defaultGraySprite", Art<Sprite>("Smile gray"));
            var buttons = Bootstrap.Child(go, "Emotes");
            buttons.SetActive(false);
            Prefabs.Wire(panel, "buttonsRoot", buttons);
            Prefabs.Wire(panel, "emoteButtons", Names.Select(name =>
            {
                var button = Bootstrap.Child(buttons, name);
                button.AddComponent<SpriteRenderer>();
                return button;
            }).ToArray());
            Prefabs.Wire(panel, "emotes", Names.Select(name => new EmoteData { colorSprite = Art<Sprite>(name + " color"), graySprite = Art<Sprite>(name + " gray") }).ToArray());

            Prefabs.Wire(cards, "smileReceiverPrefab", Receiver());
            Prefabs.Wire(cards, "smileReceiverPlayerAnchor", Anchor(cards.gameObject, "PlayerSmile"));
            Prefabs.Wire(cards, "smileReceiverOpponentAnchor", Anchor(cards.gameObject, "OpponentSmile"));

            // Beside the emotes, the count of those watching the match (shown while there are any).
            var watching = Bootstrap.Child(cards.gameObject, "SpectatorCount");
            Prefabs.Wire(cards, "spectatorCount", Prefabs.Text(watching.transform, "Count", ""));
            watching.SetActive(false);
            Prefabs.Wire(cards, "spectatorCountObject", watching);
        }

        /// <summary>A side's place where its smile pops up.</summary>
        public static RectTransform Anchor(GameObject parent, string name) => Bootstrap.Child(parent, name).AddComponent<RectTransform>();

        /// <summary>The smile that pops up: its image, the five emotes' sprites and the particles' materials.</summary>
        public static GameObject Receiver()
        {
            if (receiver != null) return receiver;
            receiver = Prefabs.Template("SmileReceiver");
            receiver.AddComponent<RectTransform>();
            var smile = receiver.AddComponent<SmileReceiver>();
            Prefabs.Wire(smile, "smileImage", Bootstrap.Child(receiver, "Image").AddComponent<Image>());
            Prefabs.Wire(smile, "smileSprites", Names.Select(name => Art<Sprite>(name)).ToArray());
            var particles = Bootstrap.Child(receiver, "Particles");
            particles.AddComponent<ParticleSystemRenderer>();
            Prefabs.Wire(smile, "particles", particles.AddComponent<ParticleSystem>());
            Prefabs.Wire(smile, "smileMaterials", Names.Select(name => Art<Material>(name)).ToArray());
            return receiver;
        }

        /// <summary>A blank piece of art with its name.</summary>
        static T Art<T>(string name) where T : Object
        {
            var art = (T)Activator.CreateInstance(typeof(T), true);
            art.name = name;
            return art;
        }
    }
}

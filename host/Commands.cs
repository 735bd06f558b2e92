// The typed commands of the host, the way a person acts on the screen:
//   show                                 the active scene, its active objects with their texts, the last log lines
//   type <Component>[#n].<field> <text>  types text into that input field (or text field) of the n-th such component;
//                                        into a dropdown: picks the option with that text; into a slider: sets its value
//   press <Component>[#n].<method> [args] what a button wired to that method does (or <button field>: what its listeners do)
//   press <object>                       clicks the Button on the active object of that name; a hidden button is refused
//   key <control path>                   presses that key, e.g. key <Keyboard>/escape
//   drag <Component>[#n] <object>|<x> <y>  drags that object onto the named one (or by x, y) and lets go
//   connect                              one more client (another player): its Player is Player#2, #3, ...
//   disconnect [n]                       this client's link to the server drops (as a lost connection does); with n, Player#n's
//   wait <seconds>                       lets the game run
//   quit
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public class Commands
    {
        readonly Queue<string> lastLines = new Queue<string>();
        float waitUntil;

        public bool Quit { get; private set; }
        public bool Idle => Time.time >= waitUntil;

        public Commands()
        {
            var write = Debug.sink;
            Debug.sink = (type, text) =>
            {
                write(type, text);
                lastLines.Enqueue(text);
                while (lastLines.Count > 8) lastLines.Dequeue();
            };
        }

        public void Frame() { }

        public void Run(string line)
        {
            line = line.Trim();
            if (line == "") return;
            var verb = line.Split(' ')[0];
            var rest = line.Substring(verb.Length).Trim();
            try
            {
                switch (verb)
                {
                    case "show": Console.WriteLine(Show()); break;
                    case "type": Type(rest); break;
                    case "press": Press(rest); break;
                    case "drag": Drag(rest); break;
                    case "key": Console.WriteLine(UnityEngine.InputSystem.InputAction.Press(rest) > 0 ? $"> pressed {rest}" : $"> nothing listens to {rest}"); break;
                    case "connect": Connect(); break;
                    case "disconnect": (rest == "" ? Mirror.NetworkClient.connection : ((Mirror.NetworkBehaviour)Find("Player#" + rest)).connectionToClient)?.Disconnect(); break;
                    case "wait": waitUntil = Time.time + float.Parse(rest, CultureInfo.InvariantCulture); break;
                    case "quit": Quit = true; break;
                    default: Console.WriteLine($"> unknown command '{verb}' (show, type, press, drag, key, connect, disconnect, wait, quit)"); break;
                }
            }
            catch (Exception e) { Console.WriteLine($"> {verb} failed: {(e is TargetInvocationException t ? t.InnerException : e).Message}"); }
        }

        public string Show()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== scene {SceneManager.GetActiveScene().name}");
            foreach (var root in GameObject.FindObjectsOfType<Transform>().Where(t => t.parent == null))
                Describe(root, 0, sb);
            sb.AppendLine("== last lines");
            foreach (var l in lastLines) sb.AppendLine("  " + l);
            return sb.ToString().TrimEnd();
        }

        static void Describe(Transform t, int depth, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var comps = t.gameObject.GetComponents<Component>();
            var own = comps.Where(c => c.GetType().Assembly != typeof(Component).Assembly).Select(c => c.GetType().Name);
            var texts = comps.Select(c => c.GetType().GetProperty("text", typeof(string))?.GetValue(c) as string)
                             .Where(s => !string.IsNullOrEmpty(s));
            var detail = string.Join(" ", own.Concat(texts.Select(s => $"\"{s}\"")));
            sb.AppendLine($"{new string(' ', depth * 2)}{t.gameObject.name}{(detail == "" ? "" : " : " + detail)}");
            foreach (Transform child in t) Describe(child, depth + 1, sb);
        }

        /// <summary>Finds the n-th (1-based) active component whose type is named <paramref name="spec"/> ("Name" or "Name#n").</summary>
        public static Component Find(string spec)
        {
            var parts = spec.Split('#');
            int n = parts.Length > 1 ? int.Parse(parts[1]) : 1;
            var all = GameObject.FindObjectsOfType<Component>().Where(c => c.GetType().Name == parts[0]).ToArray();
            if (all.Length < n) throw new ArgumentException($"no active {spec}");
            return all[n - 1];
        }

        static (Component target, string member) Target(string spec)
        {
            int dot = spec.LastIndexOf('.');
            if (dot < 0) throw new ArgumentException("expected <Component>[#n].<member>");
            return (Find(spec.Substring(0, dot)), spec.Substring(dot + 1));
        }

        void Type(string rest)
        {
            int space = rest.IndexOf(' ');
            var (target, member) = Target(space < 0 ? rest : rest.Substring(0, space));
            var text = space < 0 ? "" : rest.Substring(space + 1);
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            var field = target.GetType().GetField(member, all);
            object value = field != null ? field.GetValue(target) : target.GetType().GetProperty(member, all)?.GetValue(target);
            if (value == null && field?.FieldType != typeof(string)) throw new ArgumentException($"{target.GetType().Name} has no {member}");
            if (value is TMPro.TMP_Dropdown dropdown)
            {
                if (!dropdown.gameObject.activeInHierarchy) throw new ArgumentException($"{member} is hidden");
                int pick = dropdown.options.FindIndex(o => o.text == text);
                if (pick < 0) throw new ArgumentException($"{member} has no option '{text}' ({string.Join(", ", dropdown.options.Select(o => o.text))})");
                dropdown.value = pick; // as a user's pick: onValueChanged runs on a change
                Console.WriteLine($"> picked {text} in {target.GetType().Name}.{member}");
                return;
            }
            if (value is UnityEngine.UI.Slider slider)
            {
                if (!slider.gameObject.activeInHierarchy) throw new ArgumentException($"{member} is hidden");
                slider.value = float.Parse(text, CultureInfo.InvariantCulture); // as a user's drag: onValueChanged runs on a change
                Console.WriteLine($"> set {target.GetType().Name}.{member} to {slider.value.ToString(CultureInfo.InvariantCulture)}");
                return;
            }
            var textProperty = value?.GetType().GetProperty("text", typeof(string));
            if (textProperty != null) textProperty.SetValue(value, text);
            else field.SetValue(target, text);
            Console.WriteLine($"> typed into {target.GetType().Name}.{member}");
        }

        void Press(string rest)
        {
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 1 && !words[0].Contains('.'))
            {
                Click(GameObject.FindObjectsOfType<UnityEngine.UI.Button>().FirstOrDefault(b => b.gameObject.name == words[0])
                    ?? throw new ArgumentException($"no active button {words[0]}"), words[0]);
                return;
            }
            var (target, member) = Target(words[0]);
            var args = words.Skip(1).ToArray();
            if (args.Length == 0 && target.GetType().GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target) is UnityEngine.UI.Button button)
            {
                Click(button, $"{target.GetType().Name}.{member}"); // a button field: what its listeners do
                return;
            }
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == member && m.GetParameters().Length == args.Length)
                ?? throw new ArgumentException($"{target.GetType().Name} has no {member} with {args.Length} arguments");
            var values = method.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray();
            method.Invoke(target, values);
            Console.WriteLine($"> pressed {target.GetType().Name}.{member}");
        }

        static void Click(UnityEngine.UI.Button button, string name)
        {
            if (!button.gameObject.activeInHierarchy) throw new ArgumentException($"{name} is hidden");
            button.onClick.Invoke();
            Console.WriteLine($"> pressed {name}");
        }

        /// <summary>drag <Component>[#n] <object> | <x> <y>: the pointer drags that component's object onto the named object
        /// (which it enters as a 2D trigger when it has a collider) or by (x, y), and lets go.</summary>
        static void Drag(string rest)
        {
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var dragged = Find(words[0]).gameObject;
            var drop = words.Length == 2 ? GameObject.Find(words[1]) ?? throw new ArgumentException($"no {words[1]}") : null;
            var delta = drop != null ? new Vector2(0, 1) : new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
            var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
            foreach (var h in dragged.GetComponents<UnityEngine.EventSystems.IPointerDownHandler>()) h.OnPointerDown(data);
            data.position = delta;
            data.delta = delta;
            foreach (var h in dragged.GetComponents<UnityEngine.EventSystems.IBeginDragHandler>()) h.OnBeginDrag(data);
            foreach (var h in dragged.GetComponents<UnityEngine.EventSystems.IDragHandler>()) h.OnDrag(data);
            var collider = drop != null ? drop.GetComponent<Collider2D>() : null;
            if (collider != null)
                foreach (var c in dragged.GetComponents<MonoBehaviour>())
                    c.GetType().GetMethod("OnTriggerEnter2D", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, new object[] { collider });
            data.pointerEnter = drop;
            foreach (var h in dragged.GetComponents<UnityEngine.EventSystems.IEndDragHandler>()) h.OnEndDrag(data);
            Console.WriteLine($"> dragged {dragged.name}{(drop != null ? " onto " + drop.name : "")}");
        }

        static void Connect()
        {
            var conn = Mirror.NetworkClient.ConnectAnother();
            if (conn?.identity == null) { Console.WriteLine("> no server to connect to"); return; }
            int n = GameObject.FindObjectsOfType<Player>().ToList().IndexOf(conn.identity.GetComponent<Player>()) + 1;
            Console.WriteLine($"> connected another client: Player#{n}");
        }

        static object Convert(string s, System.Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, s, true);
            return System.Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        }
    }
}

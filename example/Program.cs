// The host's part: loads the plug-in as BepInEx does, then plays a game session from the commands
// on standard input, one a line, calling Update, FixedUpdate and OnGUI the way the engine does.
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

// Invariant culture makes float.Parse read "1.1" with a dot, and it keeps printed numbers in the
// same form on any machine.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// The first type in the ComfortCalc assembly that carries BepInPlugin is the plug-in. Adding it to
// a fresh, active GameObject runs the BaseUnityPlugin constructor, which reads the config file,
// and then runs its Awake at once.
var pluginType = Assembly.Load("ComfortCalc").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
var plugin = (BaseUnityPlugin)new GameObject(pluginType.Name).AddComponent(pluginType);
// Prefabs gather here until "world" copies them into the scene, so a prefab declared after "world"
// is unknown to GetPrefab.
var prefabs = new List<GameObject>();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        var player = Player.m_localPlayer;
        switch (words[0])
        {
            case "prefab":
                // NameFrom(3) joins the words from the fourth on, so "prefab 2 Bed bed" gives
                // comfort 2, group Bed and name "bed", and a name may hold spaces.
                var prefab = new GameObject(NameFrom(3));
                // The prefab is kept inactive so FindObjectsOfType skips it, and only placed
                // copies count as pieces in the world.
                prefab.SetActive(false);
                var piece = prefab.AddComponent<Piece>();
                piece.m_name = prefab.name;
                piece.m_comfort = int.Parse(words[1]);
                piece.m_comfortGroup = Enum.Parse<Piece.ComfortGroup>(words[2]);
                prefabs.Add(prefab);
                break;
            case "world":
                var scene = new GameObject("_NetScene");
                // The scene stays inactive until its prefab list is set. That way ZNetScene.Awake,
                // which indexes the prefabs by name and sets instance, runs on SetActive(true)
                // with the full list rather than on AddComponent with an empty one.
                scene.SetActive(false);
                scene.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(prefabs);
                scene.SetActive(true);
                new GameObject("_EnvMan").AddComponent<EnvMan>();
                // Player.m_localPlayer is null until this line, so "shelter", "know" and "rest"
                // before "world" print an error line.
                Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
                break;
            case "build":
            case "ghost":
                // An unknown name makes GetPrefab throw, and the catch below prints it. The placed
                // piece copies the prefab's name, comfort and group and stands at x and z from
                // words 1 and 2, so "build 1 2 cot" puts a cot at (1, 0, 2).
                var source = ZNetScene.instance.GetPrefab(NameFrom(3)).GetComponent<Piece>();
                var placed = new GameObject(source.name).AddComponent<Piece>();
                placed.m_name = source.m_name;
                placed.m_comfort = source.m_comfort;
                placed.m_comfortGroup = source.m_comfortGroup;
                placed.transform.localPosition = new Vector3(float.Parse(words[1]), 0, float.Parse(words[2]));
                if (words[0] == "ghost") placed.gameObject.layer = LayerMask.NameToLayer("ghost");
                break;
            case "shelter":
                player.m_inShelter = words[1] switch { "on" => true, "off" => false, _ => throw new FormatException("shelter is on or off") };
                break;
            case "know":
                player.m_knownRecipes.Add(NameFrom(1));
                break;
            case "key":
                Input.keysDown.Add(Enum.Parse<KeyCode>(words[1]));
                break;
            case "wait":
                // The step count is the seconds divided by the fixed step, rounded: "wait 1.1"
                // gives 55 steps of 0.02, "wait 0.02" gives one, and a wait under 0.01 gives none.
                for (var step = (int)Math.Round(float.Parse(words[1]) / Time.fixedDeltaTime); step > 0; step--)
                {
                    Call("Update");
                    // Clearing after the first Update means a key from "key" is seen by one Update
                    // only; a key given before a zero-step wait stays down for the next wait.
                    Input.keysDown.Clear();
                    Call("FixedUpdate");
                }
                break;
            case "gui":
                Call("OnGUI");
                break;
            case "set":
                // The key is matched lazily up to the first " = ", so "set [2. Options] Comfort
                // Range = 20" gives section "2. Options", key "Comfort Range" and value "20". A
                // key that is not bound makes the indexer throw.
                var setting = Regex.Match(line, @"^set \[(.+)\] (.+?) = (.*)$");
                if (!setting.Success) throw new FormatException("set [SECTION] KEY = VALUE");
                plugin.Config[setting.Groups[1].Value, setting.Groups[2].Value].SetSerializedValue(setting.Groups[3].Value);
                break;
            case "rest":
                var effects = player.GetSEMan().GetStatusEffects();
                // Each effect is added once and then reused by later "rest" commands. Setup runs
                // only on new ones, so a second rest shows whether a changed setting reaches an
                // effect that already exists.
                foreach (var type in new[] { typeof(SE_Cozy), typeof(SE_Rested) }.Where(t => !effects.Any(e => e.GetType() == t)))
                {
                    var effect = (StatusEffect)Activator.CreateInstance(type);
                    effects.Add(effect);
                    effect.Setup(player);
                }
                var comfort = SE_Rested.CalculateComfortLevel(player);
                var rested = effects.OfType<SE_Rested>().First();
                Console.WriteLine($"comfort level {comfort}");
                Console.WriteLine($"cozy delay {effects.OfType<SE_Cozy>().First().m_delay}");
                Console.WriteLine($"rested base {rested.m_baseTTL} per level {rested.m_TTLPerComfortLevel}");
                Console.WriteLine($"rested time {rested.GetRestedTime(comfort)}");
                break;
            default:
                throw new FormatException("unknown command");
        }
    }
    catch (Exception e)
    {
        // GetBaseException unwraps the TargetInvocationException of a reflected call so the inner
        // message is printed; the loop then goes on with the next line.
        Console.WriteLine($"error: {line}: {e.GetBaseException().Message}");
    }

    string NameFrom(int index) => string.Join(' ', words.Skip(index));
}

static void Call(string method)
{
    // Update, FixedUpdate and OnGUI reach every MonoBehaviour whose GameObject is active, the
    // plug-in included; a type without the method is skipped.
    foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
    {
        behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
    }
}

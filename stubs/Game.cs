// Stand-in for the game's classes that the plug-in uses, in the global namespace as the game has
// them. Only the members that the plug-in and the example call; the host sets the shelter and the
// known recipes. Methods that the plug-in patches are never inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup
    {
        None, Fire, Bed, Banner, Chair, Table, Carpet
    }

    public string m_name = "";
    public bool m_enabled = true;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    /// Adds the placed pieces, ghosts too, within the radius of the point.
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        pieces.AddRange(FindObjectsOfType<Piece>().Where(piece => Vector3.Distance(p, piece.transform.localPosition) < radius));
    }
}

public class Player : MonoBehaviour
{
    public enum RequirementMode
    {
        IsKnown
    }

    public static Player m_localPlayer;
    public bool m_inShelter;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly SEMan m_seman = new SEMan();

    public bool InShelter()
    {
        return m_inShelter;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        return m_knownRecipes.Contains(piece.m_name);
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return null;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared;

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    private void Awake()
    {
        instance = this;
    }
}

public class Localization
{
    public static readonly Localization instance = new Localization();

    public string Localize(string text)
    {
        return text;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        return m_namedPrefabs[name];
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }
}

public class StatusEffect : Object
{
    public virtual void Setup(Player player)
    {
    }
}

public class SE_Cozy : StatusEffect
{
    public float m_delay = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Player player)
    {
        base.Setup(player);
    }
}

public class SE_Rested : StatusEffect
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Player player)
    {
        base.Setup(player);
    }

    public float GetRestedTime(int comfortLevel)
    {
        return m_baseTTL + m_TTLPerComfortLevel * (comfortLevel - 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Piece> GetNearbyPieces(Vector3 point)
    {
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(point, 10f, pieces);
        return pieces;
    }

    /// Comfort starts at 1. Only in shelter it gets 1 for the shelter, the highest piece of each
    /// comfort group and each distinct name of group None once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(Player player)
    {
        var nearbyPieces = GetNearbyPieces(player.transform.localPosition);
        var comfort = 1;
        if (player.InShelter())
        {
            comfort++;
            comfort += nearbyPieces.Where(p => p.m_comfortGroup != Piece.ComfortGroup.None).GroupBy(p => p.m_comfortGroup).Sum(g => g.Max(p => p.m_comfort));
            comfort += nearbyPieces.Where(p => p.m_comfortGroup == Piece.ComfortGroup.None).GroupBy(p => p.m_name).Sum(g => g.First().m_comfort);
        }
        return comfort;
    }
}

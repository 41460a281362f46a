// Stand-in for the game's ZNetView and ZNetScene: a networked game object gets a ZDO when it wakes
// (owned by this peer) and is listed in ZNetScene.m_instances until the scene destroys it. The
// scene knows the prefabs by name hash, and an area is ready once it lies near ZNet's reference
// position.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, a waking view gets no ZDO (an object made for show only).</summary>
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO(ZNet.GetUID(), Utils.StableHash(Utils.GetPrefabName(gameObject)));
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
}

public class ZNetScene : MonoBehaviour
{
    /// <summary>How far from the reference position the zones are loaded.</summary>
    private const float LoadedRadius = 200f;

    public static ZNetScene instance;

    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        RemoveObjects();
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab = m_prefabs.FirstOrDefault(p => p != null && Utils.StableHash(p.name) == hash);
        return prefab != null || ObjectDB.instance == null ? prefab : ObjectDB.instance.GetItemPrefab(hash);
    }

    public bool IsAreaReady(Vector3 point)
    {
        if (ZNet.instance == null) return false;
        Vector3 delta = point - ZNet.instance.GetReferencePosition();
        delta.y = 0f;
        return delta.magnitude <= LoadedRadius;
    }

    /// <summary>The object with this id, if it is loaded here.</summary>
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = m_instances.Values.FirstOrDefault(v => v != null && v.GetZDO() != null && v.GetZDO().m_uid == id);
        return view != null ? view.gameObject : null;
    }

    /// <summary>Destroys a networked object: its ZDO ends and it leaves m_instances.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            zdo.m_valid = false;
            m_instances.Remove(zdo);
        }
        // Unity destroys at the end of the frame, so the callers of this frame still see it.
        if (go != null) Object.Destroy(go, 0.0001f);
    }

    /// <summary>
    /// Each frame: unloads the objects whose ZDO has ended. A view destroyed by other means than
    /// Destroy has no ZDO any more, and reading it throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
        {
            if (pair.Value.GetZDO().IsValid()) continue;
            m_instances.Remove(pair.Key);
            Object.Destroy(pair.Value.gameObject);
        }
    }
}

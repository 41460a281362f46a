// Stand-in for the game's ZDO and ZDOID: a networked object's id (the creating peer and a number),
// its owner, its prefab and its named values. Other peers' objects exist here only when the host
// program creates them (see GameStandIn).
using System.Collections.Generic;

public struct ZDOID
{
    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public long UserID => m_userID;

    public uint ID => m_id;

    public bool IsNone() => m_userID == 0L && m_id == 0U;

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public override bool Equals(object obj) => obj is ZDOID other && other == this;
    public override int GetHashCode() => m_userID.GetHashCode() ^ m_id.GetHashCode();
    public override string ToString() => m_userID + ":" + m_id;
}

public class ZDO
{
    private static uint _nextId;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner;
    private readonly int m_prefab;
    internal bool m_valid = true;

    /// <summary>A new object created by <paramref name="creator"/>, who owns it.</summary>
    public ZDO(long creator, int prefab)
    {
        m_uid = new ZDOID(creator, ++_nextId);
        m_owner = creator;
        m_prefab = prefab;
    }

    public ZDOID m_uid;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public int GetPrefab() => m_prefab;

    public bool IsValid() => m_valid;

    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;

    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out object v) && v is long l ? l : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;
}

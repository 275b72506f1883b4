// Stand-in for the game's network layer: the session with its world, and the network view and
// data object (ZDO) that keep an object's state. There is one peer, so it owns whatever it holds.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public World m_world;
    void Awake() { instance = this; }
    public World GetWorld() { return m_world; }
    public long GetWorldUID() { return m_world.m_uid; }
}

public class World
{
    public long m_uid;
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return IsValid(); }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZDO
{
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public void Set(string name, object value) { m_values[name] = value; }
    public string GetString(string name, string defaultValue = "") { return m_values.TryGetValue(name, out object value) ? (string)value : defaultValue; }
    public int GetInt(string name) { return (int)m_values[name]; }
}

/*
 * Defines a level tile asset. It holds a name and prefab, plus, for each of four sides, the list
 * of tile assets allowed next to it on that side.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
[CreateAssetMenu(fileName = "WFCNode", menuName = "WFC/Node")]
public class WFCNode : ScriptableObject
{
    public string Name;
    public GameObject Prefab;

    public WFC_Connection Up;
    public WFC_Connection Down;
    public WFC_Connection Left;
    public WFC_Connection Right;
}

[System.Serializable]
public class WFC_Connection
{
    public List<WFCNode> CompatibleNodes = new List<WFCNode>();
}

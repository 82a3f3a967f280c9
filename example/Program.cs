// The host's part: starts the stand-in game, adds the plug-in to a GameObject the way BepInEx
// loads one, makes the vanilla prefabs available, and lists the pieces it registered.
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using TelvaTia;
using UnityEngine;

Game.StartWorld();
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<TelvaTiaPlugin>();
PrefabManager.InvokeOnVanillaPrefabsAvailable();

PieceTable hammer = PrefabManager.Instance.GetPrefab(PieceTables.Hammer).GetComponent<PieceTable>();
foreach (Piece piece in hammer.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p.m_category == "TelvaTia"))
{
    string cost = string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
    string station = piece.m_craftingStation != null ? piece.m_craftingStation.name : "no station";
    Console.WriteLine($"{piece.name}: {piece.m_name} ({cost}; {station})");
}

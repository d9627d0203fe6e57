/*
 * Serializable record of one generated map's chosen type, weather and monster-style indices and
 * levels.
 */
using System;
using UnityEngine;

[Serializable]
public class MapGeneratedData
{
    public int mapTypeIndex;
    public int weatherIndex;
    public int weatherLevel;
    public int monsterStyleIndex;
    public int monsterStyleLevel;
    public string debugName;
}

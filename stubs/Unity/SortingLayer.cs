// Stand-in for Unity's SortingLayer, written from ForgeCore's callers: only the default layer exists, at value 0.
namespace UnityEngine;

public static class SortingLayer
{
    public static int GetLayerValueFromID(int id) => 0;
}

// Stand-in for the game's ItemModel (the model an item is built from), written from ForgeCore's callers.
using UnityEngine;

public class ItemModel : MonoBehaviour
{
    public ItemModel(nint pointer) : base(pointer) { }
    public ItemModel() : base(0) { }

    public GameObject Prefab;
}

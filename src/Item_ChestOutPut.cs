/*
 * Adds no members of its own and behaves exactly like Throw_Basic under its own type name.
 */
using UnityEngine;

public class Item_ChestOutPut : Throw_Basic
{
}

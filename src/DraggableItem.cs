/*
 * An Item subtype that adds no members or behaviour of its own.
 */
using UnityEngine;

public class DraggableItem : Item
{
}

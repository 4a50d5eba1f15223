/*
 * Base for list rows, which expose the panel that list code moves.
 */
#region using

using UnityEngine;

#endregion

public abstract class IListItem : MonoBehaviour
{
    public abstract GameObject GetMovablePanel();
}

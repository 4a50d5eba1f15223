/*
 * Base for components notified when a pooled instance enters or leaves use.
 */
using UnityEngine;

public abstract class PoolableMonoBehaviour : MonoBehaviour
{
    public abstract void BeginService();
    public abstract void EndService();
}

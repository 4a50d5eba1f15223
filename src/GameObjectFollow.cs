/*
 * Each frame, moves this object to a target's position plus an offset, and stops following while
 * the target is inactive or its linked enemy is dead.
 */
using UnityEngine;

public class GameObjectFollow : MonoBehaviour
{
    public Vector3 Offset;
    public GameObject Target;
    public EnnemyScript EnnemyTarget;

    public void Update()
    {
        if (Target != null && Target.activeInHierarchy && (EnnemyTarget == null || !EnnemyTarget.IsDead))
            transform.position = Target.transform.position + Offset;
    }

    public void SetPosition(Vector3 offset, GameObject target, EnnemyScript ennemy = null)
    {
        EnnemyTarget = ennemy;
        Offset = offset;
        Target = target;
        // Applies the new position at once instead of waiting for the next frame.
        Update();
    }
}

using UnityEngine;
using DG.Tweening;

/// <summary>
/// The lid of a chest (on "ChestRoot/ChestAnim"): Open swings it up on its hinge.
/// </summary>
public class FCLid : MonoBehaviour
{
    /// <summary>
    /// The lid's local rotation once open.
    /// </summary>
    public Vector3 OpenedAngles = new Vector3(-110f, 0f, 0f);
    public float OpenDuration = 0.4f;

    private bool _opened;

    public void Open()
    {
        if (_opened)
        {
            return;
        }
        _opened = true;
        transform.DOLocalRotate(OpenedAngles, OpenDuration).SetEase(Ease.OutBack);
    }
}

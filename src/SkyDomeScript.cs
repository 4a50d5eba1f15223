using UnityEngine;

/// <summary>
/// Keeps the arena's sky dome centred on the camera (ReferenceObject), so the sky never gets
/// nearer.
/// </summary>
public class SkyDomeScript : MonoBehaviour
{
    public GameObject ReferenceObject;

    void LateUpdate()
    {
        if (ReferenceObject != null)
        {
            transform.position = ReferenceObject.transform.position;
        }
    }
}

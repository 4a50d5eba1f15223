/*
 * Declares a MonoBehaviour with an empty Awake and no other members.
 */
using UnityEngine;

public class AnalyticsObjectScript : MonoBehaviour
{
    private void Awake()
    {
    }
}

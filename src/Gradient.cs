using UnityEngine;

/// <summary>
/// A two-colour gradient over a UI text's vertices, from vertex1 at the top to vertex2 at the bottom.
/// Headless, it keeps the colours that the menus set.
/// </summary>
public class Gradient : MonoBehaviour
{
    public Color vertex1 = Color.white;
    public Color vertex2 = Color.black;
}

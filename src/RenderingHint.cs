/*
 * Raises the render queue of this GameObject's material, and optionally its direct children's, by
 * renderingOrder above the shader's default.
 */
using UnityEngine;

public class RenderingHint : MonoBehaviour
{
  void Start()
  {
    InitRendering(gameObject);
    if (Recursive)
    {
      for (int idx = 0; idx < transform.childCount; idx++)
      {      
        InitRendering(transform.GetChild(idx).gameObject);
      }
    }
  }

  public int renderingOrder = 0;
  public bool Recursive = true;

  void InitRendering(GameObject gameObject)
  {
    Renderer renderer = gameObject.GetComponent<Renderer>();
    if (renderer != null)
    {
      // Reading renderer.material gives this renderer its own material instance, so objects
      // sharing the original material are unaffected.
      Material mat = renderer.material;
      if (mat != null)
      {
        InitRendering(mat);
      }
    }
  }

  void InitRendering(Material mat)
  {
    // set the renderQueue to the shader's original value + the rendering order
    mat.renderQueue = mat.shader.renderQueue + renderingOrder;
  }
}

using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// calculates dragthreshold (min movement distance) dependent on device resolution and pixel density.
/// Reason: make touch events work on slower touchscreens (without ATTACKING when trying to press 'exit' ;))
/// </summary>
[RequireComponent(typeof(EventSystem))]
public class ResolutionDependantDragThreshold : MonoBehaviour
{
  [SerializeField]
  float thresholdInMillimeter = 2.5f;

  private void Start()
  {
    float dpi = Screen.dpi;
    // 0.03937008 inches per millimetre. 2.5 mm is about 0.098 in, which is about 32 px at 326 dpi.
    float thresholdInInch = thresholdInMillimeter * 0.03937008f;
    
    EventSystem system = GetComponent<EventSystem>();
    // Screen.dpi is 0 when unknown, and then the 5 px floor applies. The cast truncates.
    system.pixelDragThreshold = (int)Mathf.Max(5, thresholdInInch * dpi);
  }

  // Update is called once per frame
  void Update()
  {

  }
}

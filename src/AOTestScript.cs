using UnityEngine;

/// <summary>
/// Empty component; Start and Update do nothing when attached.
/// </summary>
public class AOTestScript : MonoBehaviour {
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}

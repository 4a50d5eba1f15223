/*
 * Destroys the whole GameObject as soon as this component is disabled.
 */
using UnityEngine;

public class KillOnDisableBehaviour : MenuMonoBehaviour {
	
	public void OnDisable() {
		Destroy(this.gameObject);
	}
}

using UnityEngine;

public class FrameRateController : MonoBehaviour {
	public enum FrameRateMode {
		Constant,
		Progressive
	}
	
	private static FrameRateController 	_instance;
	
	public global::FrameRateMode Mode = global::FrameRateMode.Fixed;
	
	public int FrameRateTarget = 30;
	
	public int HighActivityFPS = 60;
	public int LowActivityFPS = 30;
	
	/// <summary>
	/// Starting at MinValue keeps Automatic mode at the low rate until DeclareActivity is called.
	/// </summary>
	private float _activityEnds = float.MinValue;
	private int _lastValueSet = -1;
	
	/// <summary>
	/// Only has an effect in Fixed mode. Automatic mode ignores FrameRateTarget.
	/// </summary>
	public void SetHighTarget() {
		FrameRateTarget = HighActivityFPS;
	}

	// Get the current instance, create it if necessary
	public static FrameRateController Instance {
		get {
			// no instance so we create one
			if(_instance == null) {
				// Created on first access and kept across scene loads.
				GameObject container = new GameObject();
				container.name = "FrameRateController";
				
				DontDestroyOnLoad(container);
				
				_instance = container.AddComponent<FrameRateController>();
			}

			return _instance;
		}

	}
	
	public void Update() {

		if(Mode == global::FrameRateMode.Fixed) {
			LazyFrameRate = FrameRateTarget;
		} else {
			if(Time.time < _activityEnds) {
				LazyFrameRate = HighActivityFPS;
			} else {
				LazyFrameRate = LowActivityFPS;
			}
		}
	}

	/// <summary>
	/// Application.targetFrameRate is written only when the value changes, not on every frame.
	/// </summary>
	int LazyFrameRate {
		set { 
			if(_lastValueSet != value) { 
				Application.targetFrameRate = value; 
				_lastValueSet = value;
			}
		}
	}

	/// <summary>
	/// Only ever extends the window. At time 10 with an end of 15, DeclareActivity(2) keeps 15.
	/// </summary>
	public void DeclareActivity(float durationInSeconds = 1f) {
		_activityEnds = Mathf.Max(_activityEnds, Time.time + durationInSeconds);
	}
}

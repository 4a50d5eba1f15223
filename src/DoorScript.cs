/*
 * Maze door whose state comes from a generated DoorDefinition. Assigning Definition copies its
 * open flag and removes the "Wall" child right away for doors already open. Open spends a gold key
 * (saved to player data and recorded in the progression) or a silver key from the HUD, slides the
 * wall up 10 units, disables the collider and marks the door and its definition open, destroying
 * the wall when the tween ends. OpenDemo plays the same animation without spending keys or
 * changing state.
 */
using UnityEngine;
using DG.Tweening;
using Maze_Generator = Amazing.Maze_Generator;

public class DoorScript : MonoBehaviour
{
	private bool _isOpen = false;
	private bool _isGoldenDoor;
	
	private Maze_Generator.DoorDefinition _definition;

  void Start()
  { }

	public bool IsGoldenDoor
	{
		get
		{
			return _isGoldenDoor;
		}
		set
		{
			_isGoldenDoor = value;
		}
	}
	
	public bool IsOpen
	{
		get
		{
			return _isOpen;
		}
	}

  public bool CanOpen
  {
    get
    {
      // Gold keys come from saved player data, silver keys from the HUD counter.
      if (_isGoldenDoor)
      {
        return ProgressionManager.Instance.PlayerData.GetSpecialItemCount(ChestSpecialItem.GoldKey) > 0;
      }
      return InGameHudView.Instance.SilverKeys > 0;
    }
  }

	public Maze_Generator.DoorDefinition Definition
	{
		get
		{
			return _definition;
		}
		set
		{
			_definition = value;
			_isOpen = _definition.isOpen;
			if(_isOpen)
			{
				DestroyDoor();
			}
		}
	}
	
	private void DestroyDoor()
	{
		var wall = transform.FindChild("Wall");
		// The collider is only disabled when a wall was found; a later call does nothing.
		if(wall != null)
		{
			Destroy(wall.gameObject);
			
			var collider = gameObject.GetComponent<Collider>();
			if(collider != null)
			{
				collider.enabled = false;
			}
		}
	}
	
	public void OpenDemo()
	{
		var wall = transform.FindChild("Wall");
		wall.DOLocalMove(new Vector3(0, 10, 0), 0.55f).SetEase(DG.Tweening.Ease.InQuad).OnComplete(OnDoorOpenComplete);
	}

  /// <summary>
  /// Does not check CanOpen itself, so callers check it first.
  /// </summary>
  public void Open(MazeProgression _progression)
	{
    if (_isGoldenDoor)
	  {
      InGameHudView.Instance.GoldKeys--;
      ProgressionManager.Instance.PlayerData.AddSpecialItem(ChestSpecialItem.GoldKey, -1);
	    // Only golden doors are recorded by name and saved to disk.
	    _progression.OpenedDoors.Add(Definition.Name);
      ProgressionManager.Instance.SaveProgressionToDisk(false);

      // The challenge counts only after the tutorial is complete.
      if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
      {
        ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("OpenGoldenDoor");
      }
	  }
	  else
	  {
	    InGameHudView.Instance.SilverKeys--;
	  }

	  SoundManager.instance.PlaySound("Sound/SoundFX/open_door");
		var wall = transform.FindChild("Wall");
		wall.DOLocalMove(new Vector3(0, 10, 0), 0.55f).SetEase(DG.Tweening.Ease.InQuad).OnComplete(OnDoorOpenComplete);
		
		var collider = gameObject.GetComponent<Collider>();
		if(collider != null)
		{
			collider.enabled = false;
		}
		
		_isOpen = true;
		_definition.isOpen = true;
	}

	private void OnDoorOpenComplete()
	{
		DestroyDoor();
	}
}

/*
 * Keeps the walker's floor, cell and facing as shared state: StartAnimation places it at the
 * entrance and schedules Step, and each Step picks a side, moves, eases the camera and schedules
 * the next one, so the walk is a chain of delayed calls that StopAnimation cuts.
 */
using System.Collections.Generic;
using Amazing.Maze_Generator;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Walks the home screen's demo dungeon (MazeScript.StartAttractMode): from its entrance, one cell
/// every StepDuration seconds, going on ahead when it can, else turning to an open side (doors open
/// for the demo), moving the attract camera along. StopAnimation ends the walk.
/// </summary>
public class AttractModeController
{
	public const float StepDuration = 2f;

	private Maze _maze;
	private MazeFloor _floor;
	private MazeCell _cell;
	private int _direction;
	private Transform _camera;
	private Tween _step;

	public bool IsAnimating { get; private set; }

	public MazeCell CurrentCell
	{
		get { return _cell; }
	}

	public int ViewDirection
	{
		get { return _direction; }
	}

	public void StartAnimation(Maze maze, GameObject camera)
	{
		StopAnimation();
		_maze = maze;
		_camera = camera != null ? camera.transform : null;
		// With no Entrance room, the walk starts at cell (0, 0) of the first floor, facing Up.
		if (!_maze.FindRoom(RoomDefinition.EntranceName, out _floor, out _cell))
		{
			_floor = _maze.Floors[0];
			_cell = _floor.Cells[0][0];
			_direction = 0;
		}
		else
		{
			_direction = (int)_cell.room.Direction;
		}
		PlaceCamera(0f);
		IsAnimating = true;
		_step = DOVirtual.DelayedCall(StepDuration, Step);
	}

	public void StopAnimation()
	{
		IsAnimating = false;
		if (_step != null)
			_step.Kill();
		_step = null;
	}

	void Step()
	{
		// Ends the chain once StopAnimation has cleared the flag.
		if (!IsAnimating)
			return;
		// Turns are added to the facing modulo 4: 0 is ahead, 1 right, 3 left. For example, facing
		// Left (3), a right turn gives (3+1)%4 = 0, Up.
		int[] order = { 0, 1, 3 };
		List<int> open = new List<int>();
		foreach (int turn in order)
		{
			int direction = (_direction + turn) % 4;
			if (CanGo(direction))
			{
				open.Add(direction);
				// Ahead wins whenever it is open.
				if (turn == 0)
					break;
			}
		}
		int next;
		// At a dead end it turns around; if that side is walled too, CanGo fails below and it only
		// turns in place this step.
		if (open.Count == 0)
			next = (_direction + 2) % 4;
		else if (open[0] == _direction)
			next = _direction;
		else
			next = open[Random.Range(0, open.Count)];

		_direction = next;
		if (CanGo(next))
		{
			// Door edges carry no wall bits, so CanGo lets the walk through, and the door is
			// flagged open on the maze itself.
			DoorDefinition door = _floor.GetDoor(_cell, (Direction)next);
			if (door != null)
				door.isOpen = true;
			_cell = _floor.GetNeighbour(_cell, (Direction)next);
		}
		// The camera takes half the step time, so it rests before the next step.
		PlaceCamera(StepDuration * 0.5f);
		_step = DOVirtual.DelayedCall(StepDuration, Step);
	}

	bool CanGo(int direction)
	{
		Direction side = (Direction)direction;
		if (_floor.GetNeighbour(_cell, side) == null)
			return false;
		return !_cell.HasWall(side);
	}

	void PlaceCamera(float duration)
	{
		if (_camera == null)
			return;
		Vector3 position = new Vector3(MazeScript.CellSize * _cell.X, _camera.position.y, MazeScript.CellSize * _cell.Y);
		// The yaw grows 90 degrees per clockwise turn, so Up (0) looks toward +z and Right (1)
		// toward +x, matching the floor's cell layout.
		Vector3 angles = new Vector3(0, _direction * 90f, 0);
		if (duration <= 0f)
		{
			_camera.position = position;
			_camera.eulerAngles = angles;
		}
		else
		{
			_camera.DOMove(position, duration);
			_camera.DOLocalRotate(angles, duration);
		}
	}
}

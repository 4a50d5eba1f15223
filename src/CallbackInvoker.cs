using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs callbacks on the player loop, after an optional delay. Any thread may hand it a callback
/// (server answers, file reads); they run in the order given, on the first frame past their
/// delay. It lives on its own object, kept across scenes.
/// </summary>
public class CallbackInvoker : MonoBehaviour
{
	public delegate void EventCallback(object param);

	private class PendingCall
	{
		public EventCallback Callback;
		public object Param;
		public float Delay;
		public float DueTime;
	}

	private static CallbackInvoker _instance;

	// Calls handed over from any thread, not yet timed.
	private readonly ConcurrentQueue<PendingCall> _incoming = new ConcurrentQueue<PendingCall>();
	// Calls timed on the player loop, in the order they came.
	private readonly List<PendingCall> _scheduled = new List<PendingCall>();

	/// <summary>
	/// Made on first use, which must be on the player loop.
	/// </summary>
	public static CallbackInvoker Instance
	{
		get
		{
			if (_instance == null)
			{
				GameObject go = new GameObject("CallbackInvoker");
				DontDestroyOnLoad(go);
				_instance = go.AddComponent<CallbackInvoker>();
			}
			return _instance;
		}
	}

	/// <summary>
	/// Runs callback(param) on the player loop once delay seconds (game time) have passed from the
	/// frame that takes it in.
	/// </summary>
	public void InvokeCallback(EventCallback callback, object param, float delay = 0f)
	{
		_incoming.Enqueue(new PendingCall { Callback = callback, Param = param, Delay = delay });
	}

	void Update()
	{
		PendingCall call;
		while (_incoming.TryDequeue(out call))
		{
			call.DueTime = Time.time + call.Delay;
			_scheduled.Add(call);
		}

		List<PendingCall> due = _scheduled.FindAll(c => c.DueTime <= Time.time);
		if (due.Count == 0)
		{
			return;
		}
		_scheduled.RemoveAll(c => c.DueTime <= Time.time);
		foreach (PendingCall c in due)
		{
			try
			{
				c.Callback(c.Param);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}

	void OnDestroy()
	{
		if (_instance == this)
		{
			_instance = null;
		}
	}
}

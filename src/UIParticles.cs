/*
 * Emits UI particles at random points inside this object's rect, one every DelayBetweenParticles
 * seconds while IsEmitting is set. Update counts time and takes a particle from the pool,
 * instantiating only when the pool is empty. ResetParticle starts DOTween colour, scale and rise
 * tweens, and the rise's completion deactivates the particle and returns it to the pool.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable 1591

public class UIParticles : MonoBehaviour
{

	public GameObject[] ParticleObjects;
	private int instanciateIdx;

	public float ParticleLife = 1f;
	public float ParticleMidLife = .1f;

	public float DelayBetweenParticles = 0.125f;
	/// <summary>
	/// Starting at MaxValue makes the first emitting frame spawn immediately.
	/// </summary>
	private float _lastSpawn = float.MaxValue;

	public float ParticleRise = 30f;

	public Ease RiseEaseType = Ease.InQuad;

	public bool IsEmitting;

	List<GameObject> _particles = new List<GameObject>();

	public Color Color1 = new Color(1f, 1f, 1f, 0f);
	public Color Color2 = new Color(1f, 1f, 1f, 1f);
	public Color Color3 = new Color(1f, 1f, 1f, 0f);

	void Start()
	{

	}

	// Update is called once per frame
	void Update()
	{
		// The timer resets on a spawn frame and keeps growing while not emitting, so resuming
		// spawns at once.
		if (_lastSpawn > DelayBetweenParticles && IsEmitting)
		{
			_lastSpawn = 0f;
			GameObject newParticle;
			if (_particles.Count == 0)
			{
				// Index advances before use; with three prefabs new particles use 1, then 2, then
				// 0.
				instanciateIdx = (instanciateIdx + 1) % ParticleObjects.Length;
				newParticle = GameObject.Instantiate(ParticleObjects[instanciateIdx]) as GameObject;
				newParticle.transform.SetParent(transform);
			}
			else
			{
				newParticle = _particles[0];
				_particles.RemoveAt(0);
			}

			newParticle.SetActive(true);
			ResetParticle(newParticle);
		}
		else
		{
			_lastSpawn += Time.deltaTime;
		}
	}

	void ResetParticle(GameObject go)
	{
		if (go != null)
		{
			var rectTransform = transform as RectTransform;
			// Half the rect's width and height from its offsets bound the random start position.
			var halfWidth = Mathf.Abs(rectTransform.offsetMin.x - rectTransform.offsetMax.x) / 2f;
			var halfHeight = Mathf.Abs(rectTransform.offsetMin.y - rectTransform.offsetMax.y) / 2f;
			var rndPos = new Vector2(UnityEngine.Random.Range(-halfWidth, halfWidth), UnityEngine.Random.Range(-halfHeight, halfHeight));
			go.transform.localPosition = rndPos;
			go.transform.localScale = new Vector3(.5f, .5f, 1f);
			// Euler angles are degrees, so the random tilt is at most about 3.14 degrees.
			go.transform.localEulerAngles = new Vector3(0f, 0f, UnityEngine.Random.Range(0f, 3.14f));

			var targetScale = UnityEngine.Random.Range(.8f, 1.5f);
			var img = go.GetComponent<Image>();
			img.color = Color1;
			// With defaults, 1 × 0.1 = 0.1 s to reach Color2 and target scale, then 0.9 s to
			// Color3 and zero scale.
			var midLife = ParticleLife * ParticleMidLife;

			img.DOColor(Color2, midLife);
			img.DOColor(Color3, ParticleLife - midLife).SetEase(Ease.Linear).SetDelay(midLife);

			go.transform.DOScale(new Vector3(targetScale, targetScale, 1f), midLife);
			go.transform.DOScale(new Vector3(0f, 0f, 1f), ParticleLife - midLife).SetEase(Ease.Linear).SetDelay(midLife);

			// Rises ParticleRise units relative to its start over the whole life; completion
			// returns it to the pool.
			go.transform.DOLocalMove(new Vector3(0f, ParticleRise, 0f), ParticleLife).SetEase(Ease.InQuad).SetRelative(true).OnComplete(() => OnParticleLifeComplete(go));
		}
	}

	void OnParticleLifeComplete(GameObject obj)
	{
		_particles.Add(obj);
		obj.SetActive(false);
	}
}

/*
 * Spawns the monsters of one fight as children of this object and turns their attack and death
 * events into player damage, camera shake, floating damage text, loot and ability triggers. Init
 * must run before StartFight, which subscribes to each enemy's events. HandleOnHit counts kills.
 * When the count reaches the number of spawned enemies, it drops the fight's HP and torch rewards
 * and schedules CompleteFight half a second later. CompleteFight marks the definition complete and
 * raises OnFightComplete.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Amazing.Maze_Generator;
using Amazing;
using DG.Tweening;

namespace AssemblyCSharp
{
	public class FightNode : MonoBehaviour
	{ 
		/// <summary>
		/// Static, so every FightNode shares one prefab, loaded from Resources on the first Init.
		/// </summary>
		private static UnityEngine.Object ennemyPrefab;
		private int _numKilled = 0;
		private GameObject _camShaker;
		private FightDefinition _fight;
		
		public List<EnnemyScript> ennemies = new List<EnnemyScript>();
		
		public int ParamForTween;
		public int ConcurrentAttacks;

		public event FightCompleteDelegate OnFightComplete;
		
		// Use this for initialization
		void Start ()
		{
			_camShaker = GameObject.Find("CharacterRoot/CamRoot");
		}

		public FightDefinition Fight
		{
			get { return _fight; }
		}
		
		public void Init(FightDefinition def)
		{
			_fight = def;
			
			if (FightNode.ennemyPrefab == null)
				FightNode.ennemyPrefab = Resources.Load("Ennemy");
			
			int count = def.Monsters.Count;
			float spawnDepth = 2.5f;
			if (count == 2)
				spawnDepth = 3.2f;
			// Centers the row on this node. For example, three monsters at 2.5 spacing sit at
			// -2.5, 0 and 2.5, and two monsters at 3.2 spacing sit at -1.6 and 1.6.
			float x = -(count-1) * spawnDepth * 0.5f;
			for(int i = 0; i < count; i++)
			{
				GameObject lGO = (GameObject) UnityEngine.Object.Instantiate(ennemyPrefab);
				EnnemyScript lScript = lGO.GetComponent<EnnemyScript>();
				
				this.ennemies.Add(lScript);
				
				lScript.Monster = def.Monsters[i];
				lGO.transform.parent = transform;
				float nextX = x + i * spawnDepth;
				// Odd indices go back to z -3 and even ones to z -1, which staggers the row in
				// depth.
				lGO.transform.localPosition = new Vector3(nextX, 0, i % 2 != 0 ? -3 : -1);
				
				lScript.NominalX = nextX;
			}
		}

		// Update is called once per frame
		void Update ()
		{
			Transform lCamTransform = Utils.GetMazeCameraGameObject().transform;
			// Copies only the camera's yaw, so the group turns with the camera without tilting.
			transform.eulerAngles = new Vector3(0, lCamTransform.eulerAngles.y, 0);
		}

		public void StartFight()
		{
			foreach(EnnemyScript lScript in this.ennemies)
			{
				lScript.clickEnabled = true;
				lScript.StartFight();
				lScript.OnHit += HandleOnHit;
				lScript.OnAttack += HandleOnAttack;
			}
			FightManager.Instance.InferAbilities(AbilityTriggerOpportunity.FightStart, null, null, 0);
		}

		void HandleOnAttack (EnnemyScript sender)
		{
			if (sender != null)
			{
				int damageTaken = FightManager.Instance.MonsterAttackDamage(sender.Monster);
				
				InGameHudView.Instance.HpLeft -= damageTaken;
				ConcurrentAttacks++;
				
				// Each axis gets a random magnitude of 2 to 5 degrees with a random sign.
				Vector3 v = new Vector3(UnityEngine.Random.Range(2f, 5f) * (UnityEngine.Random.value > 0.5f ? -1f : 1f), UnityEngine.Random.Range(2f, 5f) * (UnityEngine.Random.value > 0.5f ? -1f : 1f), UnityEngine.Random.Range(2f, 5f) * (UnityEngine.Random.value > 0.5f ? -1f : 1f));
				// The tilt runs from 0.3 s to 0.4 s. The return to zero starts at 0.4 s, just as
				// the tilt ends, and lasts 0.2 s.
				_camShaker.transform.DOLocalRotate(v, 0.1f).SetEase(Ease.OutQuad).SetDelay(0.3f);
				_camShaker.transform.DOLocalRotate(Vector3.zero, 0.2f).SetEase(Ease.InQuad).SetDelay(0.4f);
				
				MonsterElement element = FightManager.Instance.ComputeMonsterElement(sender.Monster);
				int damageTaken_tmp = damageTaken;
				EnnemyScript sender_tmp = sender;
				MonsterElement elem_tmp = element;
				// Damage text appears at 0.25 s, and AfterEnemyAttack abilities fire later, at
				// 0.75 s.
				DOVirtual.DelayedCall(0.25f, () => DisplayDamageWithDelay(damageTaken_tmp, sender_tmp, elem_tmp));
				DOVirtual.DelayedCall(0.75f, () => InferAbilitiesAfterAttack(damageTaken, sender));

			}
		}

		void InferAbilitiesAfterAttack (int damageTaken, EnnemyScript sender)
		{
			if (sender != null)
			{
				FightManager.Instance.InferAbilities(AbilityTriggerOpportunity.AfterEnemyAttack, sender.Monster, null, damageTaken);
			}
		}

		void DisplayDamageWithDelay (int dmg, EnnemyScript sender, MonsterElement element)
		{
			// A grey overlay fades from opaque to transparent over 0.25 s as a hit flash.
			UIComponentManager.Instance.AddFading.FadeFromTo(new Color(0.4f, 0.4f, 0.4f, 1.0f), new Color(0.4f, 0.4f, 0f, 0f), 0.25f);
			Vector3 src = sender.transform.position;
			Color c = new Color(1, 0, 0);
			// A random lift of 0.2 to 0.7 keeps repeated damage numbers from stacking exactly.
			src.y += UnityEngine.Random.Range(0.2f, 0.7f);
			LootFactory.Instance.PopText("-" + dmg, 1.0f, c, src, true, null, 0.6f);
		}

		void HandleOnHit(EnnemyScript sender, bool killed)
		{
			if (killed)
			{
				_numKilled++;
				// This counts killed events against the spawned total, not which enemies died.
				if(_numKilled >= this.ennemies.Count)
				{
					int hpGain = _fight.HpGain;
					if(hpGain > 0)
					{
						LootFactory.Instance.SpawnHP(hpGain, sender.transform, 1, 10, 2);
					}
					int torchGain = _fight.TorchGain;
					if(torchGain > 0)
					{
						LootFactory.Instance.SpawnTorchs(torchGain,sender.transform, 1, 10, 2);
					}
					
					FightManager.Instance.InferAbilities(AbilityTriggerOpportunity.FightComplete, null, sender.Monster, 0);
					
					// Invoke resolves the method by name, so renaming CompleteFight needs this
					// string changed too.
					Invoke("CompleteFight", 0.5f);
				}
			}
		}
		
		void CompleteFight()
		{
			_fight.Complete = true;
			// Complete is set in every case. The handlers are removed and the event is raised only
			// when a listener is attached.
			if(this.OnFightComplete != null)
			{
				foreach(EnnemyScript lScript in this.ennemies)
				{
					lScript.OnHit -= HandleOnHit;
					lScript.OnAttack -= HandleOnAttack;
				}
				this.OnFightComplete();
			}
		}
		
		public void CharacterSpeak(string character)
		{
			foreach(EnnemyScript lScript in this.ennemies)
			{
				// Only the first living monster whose id matches bounces, because break ends the
				// search.
				if(!lScript.IsDead && lScript.Monster.MonsterId == character)
				{
					lScript.Bounce(1.3f, 0.7f, 0.2f, 1.0f, 0.2f, 1);
					break;
				}
			}
		}
		
		public delegate void FightCompleteDelegate();

	}
}

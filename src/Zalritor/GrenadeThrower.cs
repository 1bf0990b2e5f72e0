/*
 * Handles grenade throws for the soldier found in the parents. Awake defers setup to
 * OnPlayerInserted, and init runs once to read client status, fill ammo and hook revive refills.
 * On the client, G either throws at once or first switches to the last gun slot and throws 0.9 s
 * later. A throw stamps the throw time, plays the sound and spawns the grenade after ejectdelay.
 * The client side also spends ammo and runs the arm animation.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor
{
	public class GrenadeThrower : MonoBehaviour
	{
		public GameObject throwerArmsObj;
		Animation throwerAnimation;
		public float throwStrength = 10;
		public float ejectdelay = 0.29f;
		public GameObject grenadePrefab;
		public AudioClip throwSound;
		public AudioSource myAudioSource;
		public int maxAmmo = 5;
		int _ammo;
		int ammo
		{
			get { return _ammo; }
			set
			{
				// Ammo is clamped to the range 0..maxAmmo, and the client's ammo text is updated
				// on every set.
				_ammo = Mathf.Clamp(value, 0, maxAmmo);
				if (gunventoryClient)
				{
					gunventoryClient.grenadeAmmoTxt.text = _ammo.ToString();
				}
			}
		}
		mgSoldier soldier;

		bool isClient;
		GunventoryClient gunventoryClient;
		[System.NonSerialized]
		public bool isGrenadeReloading;
		public bool preparingToThrow { get; private set; }
		public bool canThrowGrenade
		{
			get
			{
				// Non-client instances always allow a throw; the limits are checked only on the
				// client.
				if (isClient)
				{

					var curGun = soldier.gun.curGunController;
					if (isGrenadeReloading) { return false; }
					if (!throwerAnimation.isPlaying
						&& curGun.CanThrowGrenade()
						&& ammo > 0
						&& Time.timeSinceLevelLoad > soldier.realWeaponSelector.lastGrenadeThrowTime + 1)
					{
						return true;
					}
					return false;
				}
				else
				{
					return true;
				}
			}
		}
		private void Awake()
		{
			soldier = transform.GetComponentInParents<mgSoldier>();
			soldier.OnPlayerInserted.AddListener(init);
		}
		bool inited;
		public void init()
		{
			// Repeated OnPlayerInserted events would otherwise add duplicate revive listeners and
			// refill ammo again.
			if (inited)
			{
				return;
			}
			inited = true;

			isClient = soldier.player.isClient;
			if (isClient) { gunventoryClient = soldier.gunventory as GunventoryClient; }
			ammo = maxAmmo;
			soldier.player.OnRevive.AddListener(playerRevived);
			throwerAnimation = throwerArmsObj.GetComponent<Animation>();
			soldier.grenadeThrower = this;
		}

		private void playerRevived()
		{
			ammo = maxAmmo;
		}

		public void tryThrowGrenade()
		{
			// The flag is cleared before the check, so a queued throw ends the preparing state
			// even when it is refused.
			preparingToThrow = false;
			if (canThrowGrenade)
			{
				StartCoroutine(startThrowGrenade());
			}
		}
		IEnumerator startThrowGrenade()
		{
			// The flag is set first so canThrowGrenade rejects new throws until the arm animation
			// finishes.
			isGrenadeReloading = true;
			soldier.realWeaponSelector.lastGrenadeThrowTime = Time.timeSinceLevelLoad;
			myAudioSource.clip = throwSound;
			myAudioSource.pitch = 1 + 0.2f * Random.value;
			myAudioSource.Play();
			// Grenade spawning runs as a separate coroutine, so it overlaps the animation instead
			// of waiting for it.
			StartCoroutine(GrenadeThrow());
			if (isClient)
			{
				ammo--;
				if (soldier.player.netPlayer)
				{
					soldier.player.netPlayer.clientShowThrowGrenade();
				}
				throwerAnimation.Play("throwAnim");
				soldier.gun.curGunController.SetMeleeMode(true);
				throwerArmsObj.SetActive(true);
				// Melee mode and the visible arms last exactly one play of the throw clip.
				yield return new WaitForSeconds(throwerAnimation.clip.length);
				throwerArmsObj.SetActive(false);
				soldier.gun.curGunController.SetMeleeMode(false);
				isGrenadeReloading = false;
			}
		}
		IEnumerator GrenadeThrow()
		{
			yield return new WaitForSeconds(ejectdelay);
			// The grenade spawns at the arms' position and rotation and is launched with the
			// soldier's gun and throwStrength.
			Instantiate( grenadePrefab, throwerArmsObj.transform.position, throwerArmsObj.transform.rotation ).GetComponent<GrenadeScript>().launch( soldier.gun,throwStrength);
		}
		
		private void Update()
		{
			if (!isClient) return;

			if (!Zalritor.UI.Modal.GameplayInputGate.IsBlockedForCurrentGame && Input.GetKeyDown(KeyCode.G))
			{
				if (!gunventoryClient.switchWeaponOnGrenadeThrow)
				{
					tryThrowGrenade();
				}
				else
				{
					if (!preparingToThrow && !isGrenadeReloading)
					{
						preparingToThrow = true;

						var curGunID = gunventoryClient.currentGunID;
						// The last entry in gunContainer.guns is treated as the throwing slot.
						var throwGunID = gunventoryClient.gunContainer.guns.Length - 1;
						float delay = 0;
						if (curGunID != throwGunID)
						{
							// When a switch is needed, the throw waits 0.9 s, and startRevertGun
							// receives the gun that was held before.
							delay = 0.9f;
							gunventoryClient.changeGun(throwGunID);
							gunventoryClient.startRevertGun(curGunID);
						}
						Invoke("tryThrowGrenade", delay);
					}
				}
			}
		}
	}
}

/*
 * Checks the tank's driving, speed changes, shooting, death and notifications in the scene Host
 * builds, advanced in 0.02-second steps by Host.Run. xUnit creates a new instance for each test,
 * so the field initializer rebuilds the scene, resets Time.time and makes a fresh tank every time.
 * Because NotificationCenter is static, listeners added by earlier tests stay registered. Tests
 * post notifications, call the tank's public methods, and read its fields, its Rigidbody and the
 * names left in GameObject.scene.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// One class, so the tests share the static scene and NotificationCenter one at a time.
public class EnemyTests
{
	readonly EnemyBehaviour tank = Host.BuildScene();

	Rigidbody Body => tank.GetComponent<Rigidbody>();

	/// <summary>
	/// Collects every note of one type into the returned list; the cast throws if such a note isn't
	/// a T.
	/// </summary>
	static List<T> Listen<T>(NotificationType type) where T : Notification
	{
		var heard = new List<T>();
		NotificationCenter.defaultCenter.addListener(note => heard.Add((T)note), type);
		return heard;
	}

	static void Post(Notification note) => NotificationCenter.defaultCenter.postNotification(note);

	static bool InScene(string name) => GameObject.scene.Any(g => g.name == name);

	[Fact]
	public void ExplosionIsRemovedAfterItsTime()
	{
		Object.Instantiate(tank.ExplosionPrefab, Vector3.zero, Quaternion.identity);
		// 4.9 s is 245 steps: the clone must last that long and be gone by 5.1 s.
		Host.Run(4.9f);
		Assert.True(InScene("ExplosionPrefab(Clone)"));
		Host.Run(0.2f);
		Assert.False(InScene("ExplosionPrefab(Clone)"));
	}

	[Fact]
	public void DrivesAlongMinusZAtFinalSpeed()
	{
		Host.Run(5f);
		Assert.Equal(10f, tank.FinalSpeed);
		// From rest, after 250 steps the speed is within 0.5 of FinalSpeed 10 and the tank has
		// come 35 to 45 units from z = 100.
		Assert.InRange(Body.velocity.z, -10f, -9.5f);
		Assert.InRange(tank.transform.position.z, 55f, 65f);
	}

	[Fact]
	public void SpeedUpRampsOverOneSecondOrAtOnceWhileTouched()
	{
		Host.Run(0.1f);
		Post(new FloatNotification(NotificationType.OnSpeedUp, 5f));
		Host.Run(0.5f);
		// Posted at 0.1 s: halfway through the one-second ramp, FinalSpeed is between 12 and 13
		// while Speed is still 10, and by 1.2 s Speed is 15.
		Assert.InRange(tank.FinalSpeed, 12f, 13f);
		Assert.Equal(10f, tank.Speed);
		Host.Run(0.6f);
		Assert.Equal(15f, tank.Speed);
		Assert.Equal(15f, tank.FinalSpeed, 0.01f);

		Post(new BoolNotification(NotificationType.OnTouchedScreenAccel, true));
		Post(new FloatNotification(NotificationType.OnSpeedUp, 5f));
		Host.Run(0.02f);
		// While touched, the increment lands within one step: Speed goes from 15 to 20.
		Assert.Equal(20f, tank.Speed);
		Assert.Equal(20f, tank.EditableSpeed, 0.01f);
		tank.HitPlayer();
		Host.Run(0.9f);
		Assert.InRange(tank.FinalSpeed, 14.9f, 15.3f);
	}

	[Fact]
	public void TouchBlendsToMaxSpeedLimiterAndReleaseFallsBack()
	{
		Host.Run(1f);
		Post(new BoolNotification(NotificationType.OnTouchedScreenAccel, true));
		Host.Run(0.1f);
		Assert.InRange(tank.FinalSpeed, 11f, 20f);
		Host.Run(1f);
		// With Speed 10 the touched speed tops out at 25, release drops it to Speed within one
		// step, and with Speed 25 it tops out at 30.
		Assert.InRange(tank.FinalSpeed, 24.9f, 25f);
		Post(new BoolNotification(NotificationType.OnTouchedScreenAccel, false));
		Host.Run(0.02f);
		Assert.Equal(10f, tank.FinalSpeed);
		tank.Speed = 25f;
		Post(new BoolNotification(NotificationType.OnTouchedScreenAccel, true));
		Host.Run(1.1f);
		Assert.InRange(tank.FinalSpeed, 29.9f, 30f);
	}

	[Fact]
	public void HitPlayerSlowsThenRecoversAndIsIgnoredMeanwhile()
	{
		Host.Run(1f);
		tank.HitPlayer();
		Host.Run(0.9f);
		// Hit at 1 s, the tank is down to about half of 10 after 0.9 s, and its z velocity follows
		// -FinalSpeed within 0.5.
		Assert.InRange(tank.FinalSpeed, 5f, 5.2f);
		Assert.Equal(-tank.FinalSpeed, Body.velocity.z, 0.5f);
		Host.Run(0.4f);
		tank.EnemyDieWhenHitPlayer = true;
		// A second hit 1.3 s after the first neither kills nor slows again, even with
		// EnemyDieWhenHitPlayer; once back near 10, a hit kills.
		tank.HitPlayer();
		Assert.False(tank.Dead);
		Host.Run(1f);
		Assert.InRange(tank.FinalSpeed, 9.9f, 10f);
		tank.HitPlayer();
		Assert.True(tank.Dead);
	}

	[Fact]
	public void PlayerHitFromBackSlowsTheTank()
	{
		Host.Run(1f);
		Post(new Notification(NotificationType.OnPlayerHitFromBack));
		Host.Run(0.9f);
		Assert.InRange(tank.FinalSpeed, 5f, 5.2f);
	}

	[Fact]
	public void PlayerDestroyedIdlesHoldsAndSlowsWithoutShooting()
	{
		var shots = Listen<BulletNotification>(NotificationType.OnSpawnBullets);
		tank.EnemyStopWhenPlayerDead = true;
		tank.IdleAnimationSpeed = 0.5f;
		Host.Run(1f);
		Post(new Notification(NotificationType.OnPlayerDestroyed));
		Host.Run(0.02f);
		var animation = tank.EnemyAnimationComponent[0];
		Assert.True(animation.IsPlaying("Idle"));
		Assert.Equal(0.5f, animation["Idle"].speed);
		// -9.8 is -10 × 0.98, what one step of drag leaves when no force is added.
		Assert.Equal(-9.8f, Body.velocity.z, 0.01f);
		Host.Run(1f);
		Assert.InRange(tank.FinalSpeed, 1f, 9f);
		Host.Run(5f);
		// Five more seconds run past the roughly 3 s at which a volley otherwise comes, yet
		// nothing is fired, and a hit can't kill.
		Assert.Empty(shots);
		tank.HitPlayer();
		Assert.False(tank.Dead);
	}

	[Fact]
	public void ShootsVolleysWithCooldownWhileBulletsLast()
	{
		var shots = new List<(string tag, float damage, float speed, Vector3 left, Vector3 right)>();
		NotificationCenter.defaultCenter.addListener(note =>
		{
			var b = (BulletNotification)note;
			shots.Add((b.tag, b.damage, b.speed, b.firstPoint, b.secondPoint));
		}, NotificationType.OnSpawnBullets);
		Host.Run(2.9f);
		Assert.Empty(shots);
		Host.Run(0.3f);
		var shot = Assert.Single(shots);
		Assert.True(tank.LeftFire.enableEmission && tank.RightFire.enableEmission);
		Assert.Equal(("Enemy", 1.5f), (shot.tag, shot.damage));
		// Points are the gun positions, x ±0.5 from the tank and z about 20 units short of the
		// start.
		Assert.Equal(new Vector3(-0.5f, 0, shot.left.z), shot.left);
		Assert.Equal(new Vector3(0.5f, 0, shot.left.z), shot.right);
		Assert.InRange(shot.left.z, 79f, 80f);
		Assert.InRange(shot.speed, 14f, 14.5f);
		Host.Run(4.8f);
		// Six bullets make three volleys of two, after which both gun emissions are off.
		Assert.Equal(3, shots.Count);
		Assert.False(tank.LeftFire.enableEmission || tank.RightFire.enableEmission);
	}

	[Fact]
	public void NoShotOffLineOutOfRangeOrWithOneBullet()
	{
		var shots = Listen<BulletNotification>(NotificationType.OnSpawnBullets);
		// At x = 1.6 it is off the line and at z = 10 too near, so neither fires; three bullets
		// later allow one volley of two and no more.
		tank.transform.position = new Vector3(1.6f, 0, 60);
		Host.Run(1f);
		tank.transform.position = new Vector3(0, 0, 10);
		Host.Run(0.5f);
		Assert.Empty(shots);
		tank.Bullets = 3;
		tank.transform.position = new Vector3(0, 0, 60);
		Host.Run(3f);
		Assert.Single(shots);
	}

	[Fact]
	public void DamageKillsOnceAndPostsOneNotice()
	{
		var notices = Listen<Vector3Notification>(NotificationType.OnEnemyDestroyed);
		Host.Run(1f);
		// HP 3: damage 2 leaves 1, damage 1 kills, and later damage posts no second notice.
		tank.ReceiveDamage(2f);
		Assert.False(tank.Dead);
		tank.ReceiveDamage(1f);
		Assert.True(tank.Dead);
		tank.ReceiveDamage(5f);
		Assert.Equal(tank.transform.position, Assert.Single(notices).varVector3);
	}

	[Fact]
	public void DeathExplodesOrHidesOrPlaysDeadClip()
	{
		tank.EnemyExplodeWhenDead = true;
		Host.Run(1f);
		tank.Destroyed();
		Assert.True(tank.Dead && tank.Fire.emit && Body.useGravity);
		Assert.True(InScene("ExplosionPrefab(Clone)"));
		Assert.False(tank.ShadowTexture.activeSelf || tank.LeftFire.enableEmission);
		Assert.Equal(RigidbodyConstraints.None, Body.constraints);
		// The wreck is thrown upward at 6 or more, with no spin about x.
		Assert.True(Body.velocity.y >= 6f);
		Assert.Equal(0f, Body.angularVelocity.x);
		var animation = tank.EnemyAnimationComponent[0];
		Assert.True(animation.IsPlaying("Dead"));
		Assert.InRange(animation["Dead"].speed, 0.5f, 1.5f);

		var hidden = Host.BuildScene();
		hidden.EnemyDisappearWhenDead = true;
		hidden.Destroyed();
		Assert.False(hidden.LeftGun.gameObject.activeSelf || hidden.ShadowTexture.activeSelf);
		Assert.False(hidden.EnemyAnimationComponent[0].IsPlaying("Dead"));
	}

	[Fact]
	public void WreckIsPushedSplashesOnceOrIsDisabledAfterTenSeconds()
	{
		tank.EnemyExplodeWhenDead = true;
		Host.Run(1f);
		tank.Destroyed();
		Host.Run(3f);
		Assert.True(Body.velocity.z < 0);
		Host.Run(6f);
		// Ten seconds after death, the exploded wreck has splashed exactly once and been disabled.
		Assert.Single(GameObject.scene, g => g.name == "WaterSplashPrefab(Clone)");
		Assert.False(tank.gameObject.activeSelf);

		var wreck = Host.BuildScene();
		Host.Run(1f);
		wreck.Destroyed();
		// Without the explosion, the wreck stays active through 9.9 s and is disabled by 10.1 s,
		// with no splash.
		Host.Run(9.9f);
		Assert.True(wreck.gameObject.activeSelf);
		Host.Run(0.2f);
		Assert.False(wreck.gameObject.activeSelf);
		Assert.False(InScene("WaterSplashPrefab(Clone)"));
		wreck.Dead = false;
		wreck.gameObject.SetActive(true);
		wreck.Destroyed();
		Host.Run(1f);
		Assert.True(wreck.gameObject.activeSelf);
	}

	[Fact]
	public void LeavingThePlayAreaStopsAndDisables()
	{
		Host.Run(1f);
		tank.transform.position = new Vector3(0, 0, -19.9f);
		// Five steps at about 10 units per second carry it roughly one unit further along minus z,
		// out of the play area.
		Host.Run(0.1f);
		Assert.False(tank.gameObject.activeSelf);
		Assert.Equal(Vector3.zero, Body.velocity);
	}

	[Fact]
	public void ReenabledTankShowsItsChildrenAndListensAgain()
	{
		tank.EnemyDisappearWhenDead = true;
		tank.Destroyed();
		tank.gameObject.SetActive(false);
		Post(new FloatNotification(NotificationType.OnSpeedUp, 7f));
		// While disabled, the tank ignores OnSpeedUp and keeps increment 5; enabled again, it
		// takes 7.
		Assert.Equal(5f, tank.SpeedIncrement);
		tank.gameObject.SetActive(true);
		Assert.True(tank.ShadowTexture.activeSelf && tank.LeftGun.gameObject.activeSelf);
		Post(new FloatNotification(NotificationType.OnSpeedUp, 7f));
		Assert.Equal(7f, tank.SpeedIncrement);
	}

	[Fact]
	public void ForceSidePushesAlongX()
	{
		tank.ForceSide();
		// No step has run, so the velocity is exactly the push, because the Rigidbody has unit
		// mass.
		Assert.Equal(new Vector3(0.8f, 0, 0), Body.velocity);
	}

	[Fact]
	public void NotificationCenterHandsNotesToTheirOwnListenersOnly()
	{
		var speedUps = Listen<Notification>(NotificationType.OnSpeedUp);
		var destroyed = Listen<Notification>(NotificationType.OnPlayerDestroyed);
		System.Action<Notification> removed = note => Assert.Fail("a removed listener was called");
		// The same delegate instance is added and then removed; a new lambda would not match it.
		NotificationCenter.defaultCenter.addListener(removed, NotificationType.OnSpeedUp);
		NotificationCenter.defaultCenter.removeListener(removed, NotificationType.OnSpeedUp);
		var note = new FloatNotification(NotificationType.OnSpeedUp, 1f);
		Post(note);
		Assert.Same(note, Assert.Single(speedUps));
		Assert.Empty(destroyed);
	}
}

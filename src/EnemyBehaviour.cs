/*
 * Drives a pooled enemy tank that runs toward negative z by applying a Rigidbody acceleration each
 * physics step, with its speed shaped by notifications for screen touch, speed-up, a hit from
 * behind and the player's destruction. FinalSpeed is the value all those paths write, and the end
 * of each alive step copies it into enemyDir.z for the next force. Listeners are added in OnEnable
 * and removed in OnDisable. Damage, contact with the player or leaving the play area ends the run,
 * and the object is then deactivated rather than destroyed, so OnEnable re-shows what Destroyed
 * hid.
 */
using UnityEngine;

public class EnemyBehaviour : MonoBehaviour {

	private RaycastHit hit;
	private Vector3 enemyDir;
	private float timeForStop;
	private float timeForNormalize;
	private float timeForSpeed;
	private float timeForMaxSpeed;

	public float EditableTouchSpeed;
	public float MaxSpeed;
	public float FinalSpeed;

	/// <summary>
	/// Enemy tank Bools
	/// </summary>

	public bool EnemyCanShootBulletsToPlayer;
	public bool EnemyDieWhenHitPlayer;
	public bool EnemyExplodeWhenDead;
	public bool EnemyDisappearWhenDead;
	public bool EnemyStopWhenPlayerDead;
	private bool touchedScreen;
	private bool CanIncrementSpeed;
	private bool playerDestroyed;
	private bool playerHitBack;
	private bool returnToNormal;

	/// <summary>
	/// Enemy tank Animations and Objects
	/// </summary>

	public Animation[] EnemyAnimationComponent;
	public string DeathAnimationName = "Dead";
	public string RunAnimationName = "Gallop";
	public string IdleAnimationName = "Idle";
	public float DeathAnimSpeed=1f;
	public float RunAnimationSpeed=1f;
	public float IdleAnimationSpeed=1f;
	public GameObject ExplosionPrefab;
	public GameObject WaterSplashPrefab;
	public GameObject ShadowTexture;
	public ParticleEmitter Fire;
	public Transform RightGun;
	public Transform LeftGun;
	public ParticleSystem LeftFire;
	public ParticleSystem RightFire;


	/// <summary>
	/// Enemy Stats Floats
	/// </summary>
	public float EditableSpeed = 10f;
	public float Speed=10f;
	public float SpeedIncrement = 5f;
	public float MaxSpeedLimiter = 25f;
	public float BulletDamage = 1.5f;
	private float backHitSpeed = 5f;
	private float sideHitSpeed = 10f;
	private float hitPoints;

	/// <summary>
	/// Enemy Tank Private Bools
	/// </summary>
	private bool dead;

	/// <summary>
	/// Enemy Tank Private Floats
	/// </summary>
	public const float SMOOTH_STOP = 0.02f;
	public const float TIME_THRESHOLD = 1.0f;
	public const float TIME_TO_STOP = 0.5f;
	private float deadTimeCounter;
	private GameObject player;
	private int bullets;
	private bool CanShoot=true;
	private float rateOfFire=0.8f;
	private float fireCooldownTime;

	private BulletNotification bulletMessageBullets;
	private Vector3Notification destroyMessage;
	public bool WaterSplash;

	// Use this for initialization
	void Start () {
		// The player is looked up once; if nothing is tagged "Player", the shooting block is
		// skipped for this enemy's lifetime.
		player = GameObject.FindGameObjectWithTag("Player");
		dead = false;
		// MaxSpeed starts equal to the limiter, so touch acceleration only moves it once the
		// limiter is raised.
		MaxSpeed = MaxSpeedLimiter;
		timeForSpeed = 0f;
		timeForMaxSpeed = 0f;
		// This uses whatever FinalSpeed holds at Start, and each alive FixedUpdate rebuilds
		// enemyDir.z from FinalSpeed.
		enemyDir = new Vector3 (0, 0, -FinalSpeed); 
		CanIncrementSpeed = false;
		if (LeftGun != null && RightGun != null) {
			// The bullet message is built once and reused: FixedUpdate overwrites its gun points
			// and speed before each post.
			bulletMessageBullets = new BulletNotification(NotificationType.OnSpawnBullets, "Enemy", FinalSpeed, BulletDamage, LeftGun.position, RightGun.position);
		}
		// Also reused; ReceiveDamage fills in the current position before posting it.
		destroyMessage = new Vector3Notification (NotificationType.OnEnemyDestroyed, transform.position);
	}
	void OnEnable()
	{
		if (ShadowTexture) {
			ShadowTexture.SetActive (true);		
		}
		if (EnemyDisappearWhenDead) {
			for (int i = 0; i < gameObject.transform.childCount; i++) {
				Transform child = gameObject.transform.GetChild (i);
				if (child != null) {
					child.gameObject.SetActive (true);
				}
			}
		}

		// Each listener has a matching removal in OnDisable, so a deactivated pooled enemy reacts
		// to none of these events.
		NotificationCenter.defaultCenter.addListener (OnTouchedScreenAccel, NotificationType.OnTouchedScreenAccel);
		NotificationCenter.defaultCenter.addListener (OnSpeedUp, NotificationType.OnSpeedUp);
		NotificationCenter.defaultCenter.addListener (OnPlayerDestroyed, NotificationType.OnPlayerDestroyed);
		NotificationCenter.defaultCenter.addListener (OnPlayerHitFromBack, NotificationType.OnPlayerHitFromBack);
	}
	void OnDisable()
	{
		NotificationCenter.defaultCenter.removeListener (OnTouchedScreenAccel, NotificationType.OnTouchedScreenAccel);
		NotificationCenter.defaultCenter.removeListener (OnSpeedUp, NotificationType.OnSpeedUp);
		NotificationCenter.defaultCenter.removeListener (OnPlayerDestroyed, NotificationType.OnPlayerDestroyed);
		NotificationCenter.defaultCenter.removeListener (OnPlayerHitFromBack, NotificationType.OnPlayerHitFromBack);
	}
	void LateUpdate()
	{
	}
	void FixedUpdate () 
	{
		if (!dead) {
			if(!playerDestroyed)
			{
				transform.GetComponent<Rigidbody> ().AddForce (enemyDir, ForceMode.Acceleration);
				if (!playerHitBack && !returnToNormal)
				{
					#region MaxSpeedLimiter
					// Touch acceleration raises the limiter once Speed reaches it, e.g. Speed 25
					// with limiter 25 and increment 5 gives limiter 30, which also lifts MaxSpeed
					// and restarts the one-second ease.
					if (touchedScreen)
					{
						if (Speed >= MaxSpeedLimiter)
						{
							MaxSpeedLimiter=Speed+SpeedIncrement;
						}
						if (MaxSpeedLimiter>MaxSpeed)
						{
							MaxSpeed=MaxSpeedLimiter;
							timeForMaxSpeed = 0f;
						}
						timeForMaxSpeed += Time.deltaTime;
						if (timeForMaxSpeed < TIME_THRESHOLD)
						{
							// FinalSpeed takes this value each step, so the Lerp compounds: from
							// 10 toward 25 with the timer at 0.02 it gives 10.3, then eases on
							// from there.
							EditableTouchSpeed = Mathf.Lerp(FinalSpeed, MaxSpeedLimiter, timeForMaxSpeed);
						}
						else
						{
							MaxSpeed= EditableTouchSpeed;
						}
					}
					else
					{
						// Releasing the touch zeroes the touch speed, and FinalSpeed falls back to
						// EditableSpeed below.
						timeForMaxSpeed = 0;
						EditableTouchSpeed = 0;
					}
					#endregion
					// A pending speed-up from OnSpeedUp is eased in over TIME_THRESHOLD seconds
					// when not touching, e.g. Speed 10 and increment 5 give EditableSpeed 12.5 at
					// 0.5 s, and Speed is committed to 15 at 1 s. While touching, it is applied at
					// once.
					if (CanIncrementSpeed)
					{
						if (!touchedScreen)
						{
							timeForSpeed += Time.deltaTime;
							if (timeForSpeed < TIME_THRESHOLD)
							{
								EditableSpeed = Mathf.Lerp(Speed, Speed+SpeedIncrement, timeForSpeed);
							}
							else
							{
								Speed += SpeedIncrement;
								timeForSpeed = 0f;
								CanIncrementSpeed = false;
							}
						}
						else
						{
							EditableSpeed += SpeedIncrement;
							Speed+=SpeedIncrement;
							CanIncrementSpeed = false;
						}
					}
					if  (touchedScreen)
					{
						FinalSpeed = EditableTouchSpeed;
					}else
					{
						FinalSpeed = EditableSpeed;
					}
				}
				else
				{
					// Hit-from-behind recovery has two phases. timeForStop grows by a fixed 0.02
					// per step, so about 50 steps, while FinalSpeed eases toward backHitSpeed and
					// velocity is set directly. Touch and speed-up handling are skipped
					// throughout.
					if (!returnToNormal)
					{
						timeForStop += SMOOTH_STOP;
						if (timeForStop < TIME_THRESHOLD)
						{
							FinalSpeed = Mathf.Lerp(FinalSpeed, backHitSpeed, timeForStop);
							transform.GetComponent<Rigidbody> ().velocity = enemyDir;
						}
						else if (timeForStop >= TIME_THRESHOLD)
						{
							playerHitBack = false;
							returnToNormal = true;
							timeForStop = 0f;
						}
					}
					else
					{
						if(!playerHitBack)
						{
							// The second phase eases toward sideHitSpeed for another 50 steps,
							// then clears returnToNormal so normal speed control resumes.
							timeForNormalize += SMOOTH_STOP;
							if (timeForNormalize < TIME_THRESHOLD)
							{
								FinalSpeed = Mathf.Lerp(FinalSpeed, sideHitSpeed, timeForNormalize);
							}
							else 
							{
								timeForNormalize = 0f;
								returnToNormal = false;
							}
						}
					}
				}
			}else
			{
				if(!dead)
				{
					if(playerDestroyed)
					{
						if(EnemyAnimationComponent != null)
						{	
							foreach (var anim in EnemyAnimationComponent)
							{
								// The idle crossfade is reissued on every physics step while the
								// player stays destroyed.
								anim.CrossFade (IdleAnimationName, 0.2f, PlayMode.StopAll);					
								anim[IdleAnimationName].speed = IdleAnimationSpeed;							
							}
						}	
					}
				}
				transform.GetComponent<Rigidbody> ().velocity = enemyDir;
				if (EnemyStopWhenPlayerDead)
				{
					// Scaled by SMOOTH_STOP, the timer grows slowly: with a 0.02 s step it gains
					// 0.0004 per step and needs 1250 steps to reach TIME_TO_STOP. With the timer
					// at 0, the Lerp leaves the speed unchanged.
					timeForStop += Time.deltaTime*SMOOTH_STOP;
				}
				if (timeForStop < TIME_TO_STOP)
				{
					FinalSpeed = Mathf.Lerp(FinalSpeed, 0, timeForStop);
				}
			}
			// x is zeroed and y is kept, so the next force pushes only along negative z.
			enemyDir.x = 0;
			enemyDir.z = -FinalSpeed;
			#region EnemyShootingBullets
			// A shot needs all of these: the player alive, shooting ready, at least two bullets, z
			// between 10 and 80, and x within 1.5 of the player. One notification carries both gun
			// positions and uses two bullets.
			if (EnemyCanShootBulletsToPlayer)
			{
				if (!PlayerIsDead)
				{
					if (player != null)
					{
						if (!dead && !playerHitBack && !returnToNormal)
						{
							if (CanShoot && bullets > 1)
							{
								if (transform.position.z < 80)
								{
									if (transform.position.z > 10)
									{
										if (Mathf.Abs(transform.position.x - player.transform.position.x) < 1.5f)
										{
											CanShoot = false;
											bulletMessageBullets.firstPoint = LeftGun.position;
											bulletMessageBullets.secondPoint = RightGun.position;
											// The bullet speed is 1.5 times the tank's forward
											// speed, negated because forward motion has negative z
											// velocity.
											bulletMessageBullets.speed = -transform.GetComponent<Rigidbody>().velocity.z * 1.5f;
											NotificationCenter.defaultCenter.postNotification(bulletMessageBullets);
											bullets -= 2;
											SetFireParticles(true);
										}
									}
								}
							}
						}
					}
				}
				// The cooldown runs whether or not the tank is aligned: after rateOfFire (0.8 s)
				// the muzzle particles stop and shooting is allowed again.
				if (!CanShoot)
				{
					fireCooldownTime += Time.deltaTime;
					if (fireCooldownTime > rateOfFire)
					{
						SetFireParticles(false);
						CanShoot = true;
						fireCooldownTime = 0f;
					}
				}
			}
			#endregion
		}	
		else 
		{
			// Destroyed turned gravity on, so a dead tank keeps half its push while falling. The
			// splash is spawned once, at the y = -50 line.
			transform.GetComponent<Rigidbody>().AddForce(enemyDir/2, ForceMode.Acceleration);
			if (transform.position.y <= -50f && WaterSplash==false)
			{
				Instantiate(WaterSplashPrefab,new Vector3 (transform.position.x,-50f,transform.position.z),Quaternion.identity);
				WaterSplash = true;
			}
			deadTimeCounter += Time.deltaTime;
			
			// A dead tank is removed 10 seconds after death even if it never leaves the area.
			if (deadTimeCounter > 10f)
			{
				OnMyBecameInvisible();
			}
		}
		// This check runs whether or not the tank is dead: falling below y -50 or passing behind z
		// -20 removes it.
		if (transform.position.y<-50f || transform.position.z<-20)
		{
			OnMyBecameInvisible();
		}
	}
	/// <summary>
	/// Velocities are cleared before deactivation so a reused tank does not start with leftover
	/// momentum.
	/// </summary>
	void OnMyBecameInvisible()
	{
		transform.GetComponent<Rigidbody> ().velocity=Vector3.zero;
		transform.GetComponent<Rigidbody> ().angularVelocity=Vector3.zero;
		gameObject.SetActive (false);
	}
	/// <summary>
	/// ReceiveDamage calls this after posting the destroyed notification, while HitPlayer calls it
	/// without one. Setting dead switches FixedUpdate to the falling branch.
	/// </summary>
	public void Destroyed()
	{
		dead = true;
		deadTimeCounter = 0f;

		#region TankExplodes
		if (EnemyExplodeWhenDead == true) {	
			if(Fire!=null)
			{
				Fire.emit = true;			
			}
			if(ExplosionPrefab!=null)
			{
				Instantiate(ExplosionPrefab, transform.position, transform.rotation);
			}	
			if (ShadowTexture) {
				ShadowTexture.SetActive(false);
			}
			SetFireParticles(false);
			transform.Rotate(Vector3.up, 0f,Space.Self);				
			transform.GetComponent<Rigidbody> ().constraints = RigidbodyConstraints.None;
			transform.GetComponent<Rigidbody> ().isKinematic = false;
			transform.GetComponent<Rigidbody> ().useGravity = true;
			transform.GetComponent<Rigidbody> ().velocity = Vector3.zero;
			// The impulse is random: up 6–11, sideways ±6, and along z between 0.3 and 1 times the
			// current speed. It is applied at a point up to 10 units off-centre on x, which also
			// spins the tank.
			transform.GetComponent<Rigidbody> ().AddForceAtPosition (new Vector3 (Random.Range (-6f, 6f), Random.Range(6f,11f),Random.Range(-enemyDir.z*0.3f,-enemyDir.z*1f)), transform.position + new Vector3 (Random.Range (-10, 10), 0, 0),ForceMode.Impulse);
			if (EnemyDisappearWhenDead)
			{
				for (int i = 0; i < gameObject.transform.childCount; i++)
				{
					gameObject.transform.GetChild(i).gameObject.SetActive(false);
				}
			}
			
			#endregion
		
		}	
		// When children do not disappear, the death clip plays on every animation at a random
		// speed within ±0.5 of DeathAnimSpeed.
		if (EnemyDisappearWhenDead)
		{
			for (int i = 0; i < gameObject.transform.childCount; i++)
			{
				gameObject.transform.GetChild(i).gameObject.SetActive(false);
			}
		}
		else 
		#region TankDiesPlaysAnimation
		{
			if (ShadowTexture) {
				ShadowTexture.SetActive(false);
			}
			if(EnemyAnimationComponent!=null)
			{		
				foreach (var anim in EnemyAnimationComponent)
				{
					anim.CrossFade (DeathAnimationName, 0.2f, PlayMode.StopAll);
					anim[DeathAnimationName].speed = Random.Range(DeathAnimSpeed-0.5f,DeathAnimSpeed+0.5f);
				}
			}
		}
		#endregion
	}
	/// <summary>
	/// Damage is subtracted even after death, but only the first drop to zero or below posts the
	/// notification, e.g. HP 3 takes two hits of 1.5 and dies on the second.
	/// </summary>
	public void ReceiveDamage (float damage)
	{
		hitPoints -= damage;
		if(dead==false)
		{
			if (hitPoints <= 0)
			{
				dead = true;
				destroyMessage.varVector3 = transform.position;
				NotificationCenter.defaultCenter.postNotification (destroyMessage);
				Destroyed();
			}
		}	
	}
	public void ForceSide()
	{
		transform.GetComponent<Rigidbody> ().AddForce (new Vector3 (0.8f, 0, 0), ForceMode.Impulse);
	}
	private void OnTouchedScreenAccel(Notification note)
	{
		BoolNotification touchNote = note as BoolNotification;
		touchedScreen = touchNote.varBool;
	}
	/// <summary>
	/// The notification's value replaces SpeedIncrement and also raises both recovery target
	/// speeds. The flag makes the next FixedUpdate ease the increase in.
	/// </summary>
	void OnSpeedUp(Notification note)
	{
		FloatNotification speedUpNote = note as FloatNotification;
		SpeedIncrement = speedUpNote.varFloat;
		backHitSpeed += SpeedIncrement;
		sideHitSpeed += SpeedIncrement;
		CanIncrementSpeed = true;

	}
	#region SHOOTING BULLETS AND PARTICLES
	/// <summary>
	/// GetComponentsInChildren also returns the root system itself, so each gun's emission is set
	/// along with all of its child systems.
	/// </summary>
	private void SetFireParticles(bool bEnable)
	{
		if (LeftFire != null)
		{
			LeftFire.enableEmission = bEnable;
			ParticleSystem[] children = LeftFire.GetComponentsInChildren<ParticleSystem>();
			foreach (ParticleSystem child in children)
			{
				child.enableEmission = bEnable;
			}
		}
		if (RightFire != null)
		{
			RightFire.enableEmission = bEnable;
			ParticleSystem[] children = RightFire.GetComponentsInChildren<ParticleSystem>();
			foreach (ParticleSystem child in children)
			{
				child.enableEmission = bEnable;
			}
		}
	}
	#endregion
	#region PLAYER DESTROYED AND HIT FROM BACK
	private void OnPlayerDestroyed(Notification note)
	{
		playerDestroyed = true; 
	}
	private void OnPlayerHitFromBack(Notification note)
	{
		Debug.Log ("Hitfromback");
		// A hit from behind is ignored once the player is destroyed or while the tank is still
		// recovering from a previous hit.
		if (!playerDestroyed)
		{
			if (!returnToNormal)
			{
				playerHitBack = true;
			}
		}
	}
	/// <summary>
	/// This uses the same gating as OnPlayerHitFromBack, and it can also kill this tank without
	/// posting the destroyed notification.
	/// </summary>
	public void HitPlayer()
	{
		if (!playerDestroyed)
		{
			if (!returnToNormal)
			{
				playerHitBack = true;
				if (EnemyDieWhenHitPlayer == true && !dead)
				{
					Destroyed();
				}
			}
		}
	}
	#endregion
	/// <summary>
	/// This shares the same flag that OnPlayerDestroyed sets.
	/// </summary>
	public bool PlayerIsDead
	{
		get
		{
			return playerDestroyed;
		}
		set
		{
			playerDestroyed = value;
		}
	}
	public bool Dead
	{
		get
		{
			return dead;
		}
		set
		{
			dead = value;
		}
	}
	public bool TouchedScreen
	{
		get
		{
			return touchedScreen;
		}
		set
		{
			touchedScreen = value;
		}
	}
	/// <summary>
	/// hitPoints starts at 0, so until HP is set any positive damage kills. Likewise, shooting
	/// needs Bullets set to at least 2.
	/// </summary>
	public float HP
	{
		set
		{
			hitPoints = value;
		}
	}
	public int Bullets
	{
		set
		{
			bullets = value;
		}
	}
}

// The scene host: does Unity's part for one tank scene and plays it from commands typed one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class Host
{
	/// <summary>
	/// Objects already sent Start: Run sends it only when Add succeeds, so once per object even
	/// across disable and enable, and BuildScene empties the set for a new scene.
	/// </summary>
	static readonly HashSet<GameObject> started = new HashSet<GameObject>();

	// Builds the scene that Unity would load: the player at the origin and one tank made as a prefab instance.
	public static EnemyBehaviour BuildScene()
	{
		// Disabling first sends OnDisable to each old object before the list is emptied, since the
		// NotificationCenter is static and outlives the scene.
		foreach (var old in GameObject.scene.ToList())
			old.SetActive(false);
		GameObject.scene.Clear();
		started.Clear();
		Time.time = 0f;
		new GameObject("Player").tag = "Player";
		var tank = new GameObject("Tank");
		// Kept inactive while its fields are wired, so the OnEnable sent at the end sees a
		// complete tank.
		tank.SetActive(false);
		tank.transform.position = new Vector3(0, 0, 100);
		var body = tank.AddComponent<Rigidbody>();
		// Each physics step scales velocity by 1 - 1 × 0.02 = 0.98, so speed bleeds off and
		// nothing falls.
		body.drag = 1f;
		body.useGravity = false;
		var enemy = tank.AddComponent<EnemyBehaviour>();
		enemy.EnemyAnimationComponent = new[] { tank.AddComponent<Animation>() };
		enemy.Fire = tank.AddComponent<ParticleEmitter>();
		enemy.ShadowTexture = Child(tank, "Shadow", 0f).gameObject;
		enemy.LeftGun = Child(tank, "LeftGun", -0.5f);
		enemy.RightGun = Child(tank, "RightGun", 0.5f);
		enemy.LeftFire = enemy.LeftGun.gameObject.AddComponent<ParticleSystem>();
		enemy.RightFire = enemy.RightGun.gameObject.AddComponent<ParticleSystem>();
		// Both prefabs stay in the scene inactive, so Run neither starts nor updates them; clones
		// made from them come out active.
		enemy.ExplosionPrefab = new GameObject("ExplosionPrefab");
		enemy.ExplosionPrefab.AddComponent<DestroyExplosion>();
		enemy.ExplosionPrefab.SetActive(false);
		enemy.WaterSplashPrefab = new GameObject("WaterSplashPrefab");
		enemy.WaterSplashPrefab.SetActive(false);
		enemy.EnemyCanShootBulletsToPlayer = true;
		enemy.HP = 3;
		enemy.Bullets = 6;
		tank.SetActive(true);
		return enemy;
	}

	/// <summary>
	/// Parenting comes before positioning, so the child stores offset (x, 0, 0) and follows the
	/// tank: SetParent turns world (0, 0, 0) into local (0, 0, -100), then setting (x, 0, 100)
	/// makes it (x, 0, 0).
	/// </summary>
	static Transform Child(GameObject parent, string name, float x)
	{
		var child = new GameObject(name).transform;
		child.SetParent(parent.transform);
		child.position = parent.transform.position + new Vector3(x, 0, 0);
		return child;
	}

	// Each step of Time.deltaTime: Start once, FixedUpdate on the active objects, physics, then due removals, printed.
	public static void Run(float seconds)
	{
		// 4.9 s gives 245 steps; 0.01 s gives 0.5, which Math.Round takes to the even 0, so
		// nothing runs.
		for (int step = (int)Math.Round(seconds / Time.deltaTime); step > 0; step--)
		{
			// Snapshots, because Start or FixedUpdate may create objects and the live list can't
			// change under a foreach; objects made during FixedUpdate get Start in the next step.
			foreach (var g in GameObject.scene.ToList())
				if (g.activeSelf && started.Add(g))
					g.SendMessage("Start");
			foreach (var g in GameObject.scene.ToList())
				if (g.activeSelf)
					g.SendMessage("FixedUpdate");
			Physics.Simulate(Time.deltaTime);
			// Time moves on before removals, so an object whose Destroy time equals the new time
			// leaves in this step.
			Time.time += Time.deltaTime;
			foreach (var gone in UnityEngine.Object.RemoveDestroyed())
				Console.WriteLine($"{Time.time:F2} {gone.name} left the scene");
		}
	}

	static void Main()
	{
		var tank = BuildScene();
		NotificationCenter.defaultCenter.addListener(note =>
		{
			var bullets = (BulletNotification)note;
			Console.WriteLine($"{Time.time:F2} OnSpawnBullets {bullets.tag} damage {bullets.damage} speed {bullets.speed:F2} from {bullets.firstPoint} and {bullets.secondPoint}");
		}, NotificationType.OnSpawnBullets);
		NotificationCenter.defaultCenter.addListener(note => Console.WriteLine($"{Time.time:F2} OnEnemyDestroyed at {((Vector3Notification)note).varVector3}"), NotificationType.OnEnemyDestroyed);
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0) continue;
			try
			{
				Console.WriteLine(Do(tank, words));
			}
			catch (Exception e)
			{
				// A missing word throws IndexOutOfRange; reflection wraps the tank's own
				// exceptions in TargetInvocationException, hence the inner message.
				Console.WriteLine($"can't use \"{line}\": {(e is IndexOutOfRangeException ? "a value is missing" : (e.InnerException ?? e).Message)}");
			}
		}
	}

	static string Do(EnemyBehaviour tank, string[] words)
	{
		switch (words[0])
		{
			case "set":
				var field = typeof(EnemyBehaviour).GetField(words[1]);
				var property = typeof(EnemyBehaviour).GetProperty(words[1]);
				var type = field?.FieldType ?? property?.PropertyType ?? throw new ArgumentException("the tank has no " + words[1]);
				// Converted with the invariant culture into the member's type: "set Speed 12.5"
				// reads the dot as a decimal point in any locale.
				var value = Convert.ChangeType(words[2], type, CultureInfo.InvariantCulture);
				field?.SetValue(tank, value);
				property?.SetValue(tank, value);
				return $"{words[1]} = {value}";
			case "run":
				Run(float.Parse(words[1], CultureInfo.InvariantCulture));
				return $"{Time.time:F2} Tank at {tank.transform.position} velocity {tank.GetComponent<Rigidbody>().velocity} FinalSpeed {tank.FinalSpeed:F2} Dead {tank.Dead} active {tank.gameObject.activeSelf}\n"
					+ "scene: " + string.Join(", ", GameObject.scene.Select(g => g.name));
			case "post":
				var notificationType = Enum.Parse<NotificationType>(words[1]);
				// No value gives a plain Notification, true or false a BoolNotification, anything
				// else a FloatNotification: "post OnSpeedUp 5" sends varFloat 5.
				var note = words.Length < 3 ? new Notification(notificationType)
					: bool.TryParse(words[2], out var flag) ? new BoolNotification(notificationType, flag)
					: new FloatNotification(notificationType, float.Parse(words[2], CultureInfo.InvariantCulture));
				NotificationCenter.defaultCenter.postNotification(note);
				return "posted " + words[1];
			case "call":
				var method = typeof(EnemyBehaviour).GetMethod(words[1]) ?? throw new ArgumentException("the tank has no method " + words[1]);
				// Every argument is parsed as a float, so "call ReceiveDamage 2" passes 2f; a
				// wrong argument count throws and Main reports it.
				method.Invoke(tank, words.Skip(2).Select(w => (object)float.Parse(w, CultureInfo.InvariantCulture)).ToArray());
				return "called " + words[1];
			case "enable":
				tank.gameObject.SetActive(true);
				return "enabled";
		}
		throw new ArgumentException("unknown command " + words[0]);
	}
}

using UnityEngine;

public class DestroyExplosion : MonoBehaviour {

	public float time=5f;

	// Use this for initialization
	void Start () {
		// Removes the whole object after time seconds; time is read once, so changing it after
		// Start has no effect.
		Destroy(gameObject, time);
	}
}

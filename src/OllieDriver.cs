/*
 * Spins the two wheel visuals each physics step from the body's own forward speed, measured by
 * differencing positions between fixed steps; only wheelLeft's radius is read from the colliders
 * here.
 */
using UnityEngine;

public class OllieDriver : MonoBehaviour {

	public static OllieDriver Instance;
	
	public WheelCollider wheelLeft;
	public WheelCollider wheelRight;
	public WheelCollider wheelFrontLeft;
	public WheelCollider wheelFrontRight;

	public Transform wheelVisualsLeft;
	public Transform wheelVisualsRight;

	private float steer;
	private float motor;
	private float brake;

	public float rotationRatio = 1f;
	public float steer_max = 20f;
	public float motor_max = 10f;
	public float brake_max = 100f;

	private Vector3 lastPosition = Vector3.zero;

	void Awake()
	{
		Instance = this;
	}

	void FixedUpdate() {
		// Velocity is the position change over one fixed step; lastPosition starts at zero, so the
		// first reading is measured from the origin.
		var speed = (transform.position - lastPosition) / Time.fixedDeltaTime;
		lastPosition = transform.position;

		var localVelocity = transform.worldToLocalMatrix.MultiplyVector(speed);

		// Forward speed divided by radius gives angular speed, e.g. 2 units/s on a 0.5 radius
		// gives 4, which rotationRatio then scales into the angle handed to Rotate.
		var angVelocity = localVelocity.z / wheelLeft.radius;
		wheelVisualsLeft.Rotate(angVelocity * rotationRatio * Time.deltaTime,0,0);
		wheelVisualsRight.Rotate(angVelocity * rotationRatio * Time.deltaTime,0,0);
		Debug.Log("localVelocity " + localVelocity.z + " angularVelocity " + angVelocity);

	}
}

// Stand-in for the Unity engine's NavMeshAgent: no navmesh, the agent walks straight to its destination each frame.
namespace UnityEngine.AI
{
    public class NavMeshAgent : MonoBehaviour
    {
        Vector3 target;
        public float speed = 3.5f;
        public float stoppingDistance;
        public bool isStopped;
        public bool updatePosition = true;
        public bool updateRotation = true;
        public bool hasPath { get; private set; }
        public Vector3 velocity { get; private set; }
        public Vector3 nextPosition { get; set; }

        /// <summary>
        /// Always accepts the target and returns true, with no navmesh check, and the agent then
        /// walks straight at full speed; Unity's agent returns false when the destination cannot be
        /// requested, such as when it is off a navmesh.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            this.target = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }

        void OnDisable() { ResetPath(); }

        void Update()
        {
            if (!hasPath || isStopped)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 pos = transform.position, to = target - pos;
            float step = speed * Time.deltaTime;
            if (to.magnitude <= System.Math.Max(step, stoppingDistance))
            {
                pos = to.magnitude <= step ? target : pos;
                ResetPath();
            }
            else
            {
                velocity = to.normalized * speed;
                pos = pos + velocity * Time.deltaTime;
                Vector3 flat = new Vector3(to.x, 0, to.z);
                if (updateRotation && flat.magnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
            }
            nextPosition = pos;
            if (updatePosition) transform.position = pos;
        }
    }
}

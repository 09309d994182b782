// Stand-in for the game engine's navigation (UnityEngine.AI): an agent that walks its transform
// straight to its destination, level, at its speed, facing where it goes.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        private Vector3 target;
        private bool moving;

        public Vector3 destination { get => target; set => SetDestination(value); }
        public bool hasPath => moving;
        /// <summary>Paths are found at once, so none is ever pending.</summary>
        public bool pathPending => false;
        public float remainingDistance => moving ? Flat(target - transform.position).magnitude : 0;

        /// <summary>Kept even while disabled (then it answers false), and walked to once enabled.</summary>
        public bool SetDestination(Vector3 target)
        {
            this.target = target;
            moving = true;
            return enabled;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        private void Update()
        {
            if (!moving) return;
            Vector3 to = Flat(target - transform.position);
            float distance = to.magnitude, step = speed * Time.deltaTime;
            if (distance > 1e-4f)
            {
                transform.position += to / distance * Mathf.Clamp(step, 0, distance);
                transform.rotation = Quaternion.LookRotation(to);
            }
            if (distance <= step) moving = false;
        }
    }
}

// Stand-in for UnityEngine's physics components (Rigidbody, colliders): values are kept, nothing is simulated.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Rigidbody : Component
    {
        // The length of a physics step, over which Force and Acceleration act.
        private const float Step = 0.02f;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }

        private Vector3 Change(Vector3 v, ForceMode mode)
        {
            return mode == ForceMode.Force ? v * (Step / mass) : mode == ForceMode.Acceleration ? v * Step
                : mode == ForceMode.Impulse ? v * (1f / mass) : v;
        }

        /// <summary>
        /// Velocity changes at once in this stub, unlike Unity, where the force is applied at the
        /// next physics step; torque is divided by mass here, while Unity uses the inertia tensor.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) velocity = velocity + Change(force, mode); }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity = angularVelocity + Change(torque, mode); }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider { }
    public class MeshCollider : Collider { }

    // What a collision message hands over: the other collider and the objects it belongs to.
    public class Collision
    {
        public Collider collider { get; set; }
        public GameObject gameObject { get { return collider != null ? collider.gameObject : null; } }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public class ControllerColliderHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public GameObject gameObject { get { return collider != null ? collider.gameObject : null; } }
    }
}

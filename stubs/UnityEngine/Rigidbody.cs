// Stand-in for UnityEngine's Rigidbody and Joint (Unity can't be had here): a simple integration in Physics.Simulate.
namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public partial class Rigidbody : Component
    {
        private Vector3 velocityValue;
        private Vector3 acceleration;
        private Vector3 velocityChange;
        private Vector3? movePosition;
        private Quaternion? moveRotation;

        public Rigidbody()
        {
            Physics.Track(this);
        }

        public Vector3 linearVelocity
        {
            get { return velocityValue; }
            set { velocityValue = value; }
        }

        public Vector3 velocity
        {
            get { return velocityValue; }
            set { velocityValue = value; }
        }

        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        /// <summary>
        /// This value is stored but never read, so no smoothing happens between physics steps,
        /// unlike in Unity.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force:
                    acceleration += force / m;
                    break;
                case ForceMode.Acceleration:
                    acceleration += force;
                    break;
                case ForceMode.Impulse:
                    velocityChange += force / m;
                    break;
                default:
                    velocityChange += force;
                    break;
            }
        }

        public void MovePosition(Vector3 position)
        {
            movePosition = position;
        }

        public void MoveRotation(Quaternion rot)
        {
            moveRotation = rot;
        }

        internal void Integrate(float step)
        {
            if (!StandIn.Live(gameObject))
            {
                return;
            }
            Transform t = transform;
            if (movePosition.HasValue)
            {
                t.position = movePosition.Value;
                movePosition = null;
            }
            if (moveRotation.HasValue)
            {
                t.rotation = moveRotation.Value;
                moveRotation = null;
            }
            if (isKinematic)
            {
                acceleration = velocityChange = Vector3.zero;
                return;
            }
            // No drag or angular drag is applied, and nothing collides except through Push. In
            // Unity angularDrag defaults to 0.05, so a spin that Unity would slow keeps its speed
            // here.
            velocityValue += acceleration * step + velocityChange;
            if (useGravity)
            {
                velocityValue += Physics.gravity * step;
            }
            acceleration = velocityChange = Vector3.zero;
            t.position += velocityValue * step;
            Vector3 spin = angularVelocity;
            if (spin.sqrMagnitude > 1e-12f)
            {
                t.rotation = Quaternion.AngleAxis(spin.magnitude * step * Mathf.Rad2Deg, spin.normalized) * t.rotation;
            }
        }

        // Moves the body out of a contact and removes the velocity into the surface, both by its share (a heavy body yields little).
        internal void Push(Vector3 normal, float depth, float share = 1f)
        {
            transform.position += normal * (depth * share);
            float into = Vector3.Dot(velocityValue, normal);
            if (into < 0f)
            {
                velocityValue -= normal * (into * share);
            }
        }
    }

    public partial class Joint : Component
    {
    }
}

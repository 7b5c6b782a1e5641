// Stand-in for the Unity engine (UnityEngine): Rigidbody2D, a holder of velocity and position that the fixed
// step moves (gravity and drag applied to dynamic bodies; no collision response).
using System;

namespace UnityEngine
{
    public enum RigidbodyType2D
    {
        Dynamic,
        Kinematic,
        Static
    }

    public enum ForceMode2D
    {
        Force,
        Impulse
    }

    public enum RigidbodyInterpolation2D
    {
        None,
        Interpolate,
        Extrapolate
    }

    public enum CollisionDetectionMode2D
    {
        Discrete,
        Continuous
    }

    public enum RigidbodySleepMode2D
    {
        NeverSleep,
        StartAwake,
        StartAsleep
    }

    [Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0,
        FreezePositionX = 1,
        FreezePositionY = 2,
        FreezePosition = 3,
        FreezeRotation = 4,
        FreezeAll = 7
    }

    public sealed class Rigidbody2D : Component
    {
        [SerializeField] RigidbodyType2D m_BodyType;
        [SerializeField] bool m_Simulated = true;
        [SerializeField] float m_Mass = 1f;
        [SerializeField] float m_LinearDrag;
        [SerializeField] float m_AngularDrag = 0.05f;
        [SerializeField] float m_GravityScale = 1f;
        [SerializeField] RigidbodyConstraints2D m_Constraints;
        /// <summary>
        /// Unity uses interpolation and collision detection mode when it simulates; this stub only
        /// stores both and never reads them in Integrate.
        /// </summary>
        [SerializeField] RigidbodyInterpolation2D m_Interpolate;
        [SerializeField] CollisionDetectionMode2D m_CollisionDetection;
        /// <summary>
        /// This stub only stores the sleep mode. Bodies begin awake even with StartAsleep, and they
        /// never fall asleep by themselves as resting Unity bodies do. Only Sleep, WakeUp and
        /// AddForce change m_Sleeping.
        /// </summary>
        [SerializeField] RigidbodySleepMode2D m_SleepingMode = RigidbodySleepMode2D.StartAwake;
        Vector2 m_Velocity;
        float m_AngularVelocity;
        Vector2? m_MoveTo;
        float? m_RotateTo;
        Vector2 m_Force;
        float m_Torque;
        bool m_Sleeping;

        internal override void OnAttached() => Physics2D.Register(this);
        internal override void OnDetached() => Physics2D.Unregister(this);

        public RigidbodyType2D bodyType
        {
            get => m_BodyType;
            set => m_BodyType = value;
        }

        public bool isKinematic
        {
            get => m_BodyType == RigidbodyType2D.Kinematic;
            set => m_BodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }

        public bool simulated
        {
            get => m_Simulated;
            set => m_Simulated = value;
        }

        public float mass
        {
            get => m_Mass;
            set => m_Mass = value;
        }

        public float drag
        {
            get => m_LinearDrag;
            set => m_LinearDrag = value;
        }

        public float linearDamping
        {
            get => m_LinearDrag;
            set => m_LinearDrag = value;
        }

        public float angularDrag
        {
            get => m_AngularDrag;
            set => m_AngularDrag = value;
        }

        public float gravityScale
        {
            get => m_GravityScale;
            set => m_GravityScale = value;
        }

        public RigidbodyConstraints2D constraints
        {
            get => m_Constraints;
            set => m_Constraints = value;
        }

        public bool freezeRotation
        {
            get => (m_Constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            set => m_Constraints = value ? m_Constraints | RigidbodyConstraints2D.FreezeRotation : m_Constraints & ~RigidbodyConstraints2D.FreezeRotation;
        }

        public RigidbodyInterpolation2D interpolation
        {
            get => m_Interpolate;
            set => m_Interpolate = value;
        }

        public CollisionDetectionMode2D collisionDetectionMode
        {
            get => m_CollisionDetection;
            set => m_CollisionDetection = value;
        }

        public RigidbodySleepMode2D sleepMode
        {
            get => m_SleepingMode;
            set => m_SleepingMode = value;
        }

        /// <summary>
        /// This stub only stores the value and nothing reads it; Unity uses it for kinematic
        /// contacts.
        /// </summary>
        public bool useFullKinematicContacts { get; set; }

        public Vector2 velocity
        {
            get => m_Velocity;
            set => m_Velocity = value;
        }

        public Vector2 linearVelocity
        {
            get => m_Velocity;
            set => m_Velocity = value;
        }

        public float angularVelocity
        {
            get => m_AngularVelocity;
            set => m_AngularVelocity = value;
        }

        public Vector2 position
        {
            get => transform.position;
            set
            {
                Vector3 p = transform.position;
                transform.position = new Vector3(value.x, value.y, p.z);
            }
        }

        public float rotation
        {
            get => transform.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }

        /// <summary>
        /// Unity derives the centre of mass and inertia from the attached colliders unless they are
        /// set by hand; here both are plain stored values, inertia starts at 1, and nothing
        /// computes them.
        /// </summary>
        public Vector2 centerOfMass { get; set; }
        public Vector2 worldCenterOfMass => (Vector2)transform.TransformPoint(centerOfMass);
        public float inertia { get; set; } = 1f;

        public void MovePosition(Vector2 position) => m_MoveTo = position;
        public void MoveRotation(float angle) => m_RotateTo = angle;
        public void MoveRotation(Quaternion rotation) => m_RotateTo = rotation.eulerAngles.z;

        public void AddForce(Vector2 force) => AddForce(force, ForceMode2D.Force);

        public void AddForce(Vector2 force, ForceMode2D mode)
        {
            if (m_BodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) m_Velocity += force / Math.Max(m_Mass, 0.0001f);
            else m_Force += force;
            m_Sleeping = false;
        }

        public void AddRelativeForce(Vector2 relativeForce, ForceMode2D mode = ForceMode2D.Force) => AddForce(transform.TransformDirection(relativeForce), mode);

        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force)
        {
            if (m_BodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) m_AngularVelocity += torque / Math.Max(inertia, 0.0001f) * Mathf.Rad2Deg;
            else m_Torque += torque;
        }

        public void Sleep() => m_Sleeping = true;
        public void WakeUp() => m_Sleeping = false;
        public bool IsSleeping() => m_Sleeping;
        public bool IsAwake() => !m_Sleeping;

        // One fixed step: pending MovePosition/MoveRotation, else the velocity (and, for dynamic bodies, forces and gravity).
        internal void Integrate(float dt)
        {
            if (m_Destroyed || !m_Simulated || m_BodyType == RigidbodyType2D.Static || m_GameObject == null || !m_GameObject.activeInHierarchy) return;
            if (m_BodyType == RigidbodyType2D.Dynamic && !m_Sleeping)
            {
                m_Velocity += (m_Force / Math.Max(m_Mass, 0.0001f) + Physics2D.gravity * m_GravityScale) * dt;
                m_Velocity *= 1f / (1f + dt * m_LinearDrag);
                m_AngularVelocity += m_Torque / Math.Max(inertia, 0.0001f) * Mathf.Rad2Deg * dt;
                m_AngularVelocity *= 1f / (1f + dt * m_AngularDrag);
            }
            m_Force = Vector2.zero;
            m_Torque = 0f;
            if ((m_Constraints & RigidbodyConstraints2D.FreezePositionX) != 0) m_Velocity.x = 0f;
            if ((m_Constraints & RigidbodyConstraints2D.FreezePositionY) != 0) m_Velocity.y = 0f;
            if ((m_Constraints & RigidbodyConstraints2D.FreezeRotation) != 0) m_AngularVelocity = 0f;
            if (m_MoveTo.HasValue)
            {
                position = m_MoveTo.Value;
                m_MoveTo = null;
            }
            else if (!m_Sleeping && m_Velocity != Vector2.zero)
            {
                position += m_Velocity * dt;
            }
            if (m_RotateTo.HasValue)
            {
                rotation = m_RotateTo.Value;
                m_RotateTo = null;
            }
            else if (!m_Sleeping && m_AngularVelocity != 0f)
            {
                rotation += m_AngularVelocity * dt;
            }
        }
    }
}

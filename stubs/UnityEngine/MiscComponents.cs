// Stand-in for the Unity engine's rendering, animation and physics components: placeholders that only hold state.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private static Camera s_current;

        // The camera being rendered with; nothing renders here, so only the one set by SetupCurrent.
        public static Camera current
        {
            get { return s_current; }
        }

        // The first enabled camera tagged "MainCamera", in the order the cameras were made.
        public static Camera main
        {
            get { return System.Array.Find(FindObjectsOfType<Camera>(), c => c.enabled && c.gameObject.tag == "MainCamera"); }
        }

        public static void SetupCurrent(Camera cur) { s_current = cur; }
    }

    public class Canvas : Behaviour { }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;

        public Material() { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        private readonly Material[] m_materials = { new Material() };

        public Material[] materials { get { return m_materials; } }
        public Material material { get { return m_materials[0]; } }
    }

    public class MeshRenderer : Renderer { }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_parameters = new Dictionary<string, object>();

        public void SetFloat(string name, float value) { m_parameters[name] = value; }
        public void SetBool(string name, bool value) { m_parameters[name] = value; }
        public void SetTrigger(string name) { m_parameters[name] = true; }
        public float GetFloat(string name) { return Get<float>(name); }

        // A blank model has no humanoid skeleton.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) { return null; }

        private T Get<T>(string name)
        {
            object v;
            return m_parameters.TryGetValue(name, out v) && v is T ? (T)v : default(T);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool freezeRotation { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class CapsuleCollider : Collider { }

    public class CharacterController : Collider { }

    public class ParticleSystem : Component
    {
        public void Play() { }
    }

    public enum HumanBodyBones { RightLowerArm = 16, RightHand = 18 }
}

// Stand-in for Unity's UnityEngine assembly (the game engine): the members that the plug-in
// and the mods' stand-ins use, with flat geometry (no scale, rotation, anchors or pivots).
using System;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Compares references only, unlike Unity, whose operator also treats a destroyed object as
        /// equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !ReferenceEquals(a, b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class GameObject : Object
    {
        private bool active = true;

        /// <summary>
        /// The name and any component type besides RectTransform are ignored here, unlike Unity,
        /// which names the object and adds each component.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
        }

        public Transform transform { get; private set; }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only sets the flag in this stub; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
        }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }

        internal virtual Vector2 origin
        {
            get { return parent == null ? new Vector2(0, 0) : parent.origin; }
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector2 offset = origin;
            return new Vector3(position.x - offset.x, position.y - offset.y, position.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }

        public Rect rect { get; set; }

        internal override Vector2 origin
        {
            get { return base.origin + anchoredPosition; }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Vector2 offset = origin;
            Rect local = rect;
            fourCornersArray[0] = new Vector3(offset.x + local.xMin, offset.y + local.yMin, 0);
            fourCornersArray[1] = new Vector3(offset.x + local.xMin, offset.y + local.yMax, 0);
            fourCornersArray[2] = new Vector3(offset.x + local.xMax, offset.y + local.yMax, 0);
            fourCornersArray[3] = new Vector3(offset.x + local.xMax, offset.y + local.yMin, 0);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect
    {
        private readonly float x, y;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float width { get; }
        public float height { get; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
    }
}

// Stand-in for the game engine's rendering (UnityEngine): renderers hold whether they are on and
// a line's points; the camera makes the rays from the screen (1920x1080, 60 degrees high).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        [SerializeField] internal List<Vector3> m_Positions = new List<Vector3> { Vector3.zero, Vector3.forward };

        public int positionCount
        {
            get => m_Positions.Count;
            set
            {
                while (m_Positions.Count < value) m_Positions.Add(Vector3.zero);
                if (m_Positions.Count > value) m_Positions.RemoveRange(value, m_Positions.Count - value);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= positionCount) positionCount = index + 1;
            m_Positions[index] = position;
        }

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length; i++) SetPosition(i, positions[i]);
        }

        public Vector3 GetPosition(int index) => m_Positions[index];
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This stub fixes the screen size and the vertical angle, whereas Unity reads the real
        /// screen and the camera's fieldOfView.
        /// </summary>
        internal const float Width = 1920, Height = 1080, FieldOfView = 60;

        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main =>
            FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float h = (float)System.Math.Tan(FieldOfView / 2 * Mathf.Deg2Rad);
            var local = new Vector3((pos.x / Width * 2 - 1) * h * Width / Height, (pos.y / Height * 2 - 1) * h, 1);
            // The ray starts at the camera itself, not on the near clip plane as in Unity.
            return new Ray(transform.position, transform.rotation * local);
        }
    }
}

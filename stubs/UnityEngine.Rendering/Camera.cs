// Stand-in for the Unity engine (UnityEngine): Camera. Nothing is drawn; it holds its settings and maps
// points between world, viewport and screen (the screen being Screen.width x Screen.height). The game is
// 2D and all its cameras are orthographic, so this camera is orthographic only.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        [SerializeField] float m_OrthographicSize = 5f;
        [SerializeField] Color m_BackGroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        [SerializeField] Rect m_NormalizedViewPortRect = new Rect(0f, 0f, 1f, 1f);
        float m_Aspect = -1f;

        public float orthographicSize
        {
            get => m_OrthographicSize;
            set => m_OrthographicSize = value;
        }

        public Color backgroundColor
        {
            get => m_BackGroundColor;
            set => m_BackGroundColor = value;
        }

        // The part of the screen the camera draws to, normalised.
        public Rect rect
        {
            get => m_NormalizedViewPortRect;
            set => m_NormalizedViewPortRect = value;
        }

        public int pixelWidth => Mathf.Max(1, Mathf.RoundToInt(Screen.width * rect.width));
        public int pixelHeight => Mathf.Max(1, Mathf.RoundToInt(Screen.height * rect.height));

        // Width over height: the viewport's unless set.
        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : (float)pixelWidth / pixelHeight;
            set => m_Aspect = value;
        }

        public void ResetAspect() => m_Aspect = -1f;

        // The first enabled camera tagged "MainCamera", as in Unity.
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera")) return camera;
                }
                return null;
            }
        }

        // Viewport (0..1 across the camera's view, z = distance in front of the camera) to world.
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * orthographicSize * aspect, (position.y - 0.5f) * 2f * orthographicSize, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3(local.x / (2f * orthographicSize * aspect) + 0.5f, local.y / (2f * orthographicSize) + 0.5f, local.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            return new Vector3(rect.x * Screen.width + position.x * pixelWidth, rect.y * Screen.height + position.y * pixelHeight, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3((position.x - rect.x * Screen.width) / pixelWidth, (position.y - rect.y * Screen.height) / pixelHeight, position.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
    }
}

// Stand-in for the Universal Render Pipeline (UnityEngine.Rendering.Universal): Light2D as a holder of the
// values the game sets and reads back; nothing is lit.
namespace UnityEngine.Rendering.Universal
{
    public class Light2D : MonoBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] float m_Intensity = 1f;
        [SerializeField] float m_PointLightOuterRadius = 1f;
        [SerializeField] Sprite m_LightCookieSprite;

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public float intensity
        {
            get => m_Intensity;
            set => m_Intensity = value;
        }

        public float pointLightOuterRadius
        {
            get => m_PointLightOuterRadius;
            set => m_PointLightOuterRadius = value;
        }

        public Sprite lightCookieSprite
        {
            get => m_LightCookieSprite;
            set => m_LightCookieSprite = value;
        }
    }
}

// Stand-in for URP's UnityEngine.Rendering.Universal parts the game uses: Light2D (intensity and
// colour kept; nothing is lit) and the camera's UniversalAdditionalCameraData with its camera stack.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public sealed partial class Light2D : MonoBehaviour
    {
        [SerializeField] float m_Intensity = 1f;
        [SerializeField] Color m_Color = Color.white;
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public Color color { get => m_Color; set => m_Color = value; }
    }

    public sealed partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        [SerializeField] List<Camera> m_Cameras = new List<Camera>();
        public List<Camera> cameraStack => m_Cameras;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data component, added on first request as URP does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}

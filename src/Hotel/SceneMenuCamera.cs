using UnityEngine;

namespace HotelTogether.Hotel
{
    /// <summary>
    /// Attach to a camera in a scene. Registers itself as the current instance
    /// and toggles its camera and AudioListener together.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class SceneMenuCamera : MonoBehaviour
    {
        public static SceneMenuCamera Instance { get; private set; }

        private Camera _camera;
        private AudioListener _listener;

        private void Awake()
        {
            // The most recent Awake replaces any earlier instance.
            Instance = this;
            _camera = GetComponent<Camera>();
            // No AudioListener is required, so this may be null; toggling then affects only the
            // camera.
            _listener = GetComponent<AudioListener>();
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        public void SetActiveCamera(bool active)
        {
            if (_camera != null) _camera.enabled = active;
            if (_listener != null) _listener.enabled = active;
        }
    }
}

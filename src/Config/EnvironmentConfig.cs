using UnityEngine;

namespace HotelTogether.Config
{
    /// <summary>
    /// Deployment settings of the client build: which backend it talks to and what development
    /// shortcuts are allowed. Loaded once from Resources/EnvironmentConfig.
    /// </summary>
    [CreateAssetMenu(menuName = "Hotel Together/Environment Config", fileName = "EnvironmentConfig")]
    public class EnvironmentConfig : ScriptableObject
    {
        public const string ResourcePath = "EnvironmentConfig";

        public DeploymentEnvironment Environment = DeploymentEnvironment.Development;

        [Header("Backend")]
        [Tooltip("Base URL of the backend web service. Empty means no backend.")]
        public string BackendUrl = "";
        public float RequestTimeoutSeconds = 10f;
        [Tooltip("Seconds to wait for a dedicated server to be allocated.")]
        public float AllocationTimeoutSeconds = 45f;

        [Header("Development")]
        public bool GuestLoginEnabled;
        [Tooltip("Without a backend, sessions point at a dedicated server you start yourself.")]
        public bool AllowLocalSessionProvider;
        public string LocalServerHost = "127.0.0.1";
        public int LocalServerPort = 7777;
        [Tooltip("Must match the local dedicated server's token signing key.")]
        public string LocalTokenSigningKey = "";

        private static EnvironmentConfig _instance;
        private static bool _loaded;

        /// <summary>
        /// Null when the asset is missing, which callers treat as "development mode not allowed".
        /// </summary>
        public static EnvironmentConfig Instance
        {
            get
            {
                if (!_loaded)
                {
                    _loaded = true;
                    _instance = Resources.Load<EnvironmentConfig>(ResourcePath);
                }
                return _instance;
            }
        }

        public bool HasBackend => !string.IsNullOrWhiteSpace(BackendUrl);
        public bool IsProduction => Environment == DeploymentEnvironment.Production;
    }
}

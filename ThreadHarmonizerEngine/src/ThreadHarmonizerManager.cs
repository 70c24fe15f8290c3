using ThreadHarmonizerCore;
using UnityEngine;
namespace ThreadHarmonizerEngine
{
    /// <summary>
    /// This class is needed to ensure the behaviours work. 
    /// It keeps a persistent manager object that initializes the thread pool and drives it every frame.
    /// </summary>
    [DefaultExecutionOrder(-999)]
    public class ThreadHarmonizerManager : MonoBehaviour
    {
        /// <summary>
        /// The value for the optimization interval.
        /// </summary>
        public const string KEY_INTERVAL = "ThreadHarmonizer_OptimizationInterval";
        /// <summary>
        /// The value for the minimum threads allowed.
        /// </summary>
        public const string KEY_MINTHREADS = "ThreadHarmonizer_MinThreads";
        /// <summary>
        /// The value for the maximum threads allowed.
        /// </summary>
        public const string KEY_MAXTHREADS = "ThreadHarmonizer_MaxThreads";
        /// <summary>
        /// The value for the ratio between threads and cores allowed.
        /// </summary>
        public const string KEY_RATIO = "ThreadHarmonizer_ThreadToCoreRatio";
        
        /// <summary>
        /// Defaults used by LoadValues when a PlayerPrefs key is absent.
        /// </summary>
        public const int DEFAULT_INTERVAL = 5;
        public const int DEFAULT_MINTHREADS = 2;
        public const int DEFAULT_MAXTHREADS = 4;
        public const int DEFAULT_RATIO = 10;
        /// <summary>
        /// Zero makes performanceMax false, so FinishFrame runs in LateUpdate right after
        /// StartFrame.
        /// </summary>
        public const int DEFAULT_PERFORMANCEMAX = 0;
        public const string KEY_PERFORMANCEMAX = "ThreadHarmonizer_PerformanceMax";

        int interval;
        int minThreads;
        int maxThreads;
        int cpuRatio;
        bool performanceMax;
        // The static instance and whether the application is quitting
        public static ThreadHarmonizerManager _instance;
        /// <summary>
        /// Set on quit so OnDestroy can tell a shutdown apart from an ordinary destroy.
        /// </summary>
        private static bool s_isQuitting;
    
        /// <summary>
        /// Clears statics before scenes load, so a run started with domain reload disabled does not
        /// keep a destroyed instance from the previous run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _instance = null;
            s_isQuitting = false;
        }
        // This method creates a game object that holds the reference to this class
        // If one exists already, this method does nothing.
        public static void AutoInit()
        {
            // If we already exist, stop right there.
            if (_instance != null)
            {
                // Later calls are no-ops while the instance is alive, so at most one manager is
                // created this way.
                return;
            }
            
            // Grab an object
            GameObject managerObject = new GameObject("ThreadHarmonizerManager");
            // Set the instance instead of awake (since its not called manually)
            _instance = managerObject.AddComponent<ThreadHarmonizerManager>();
            // Make the object persist through scene changes.
            DontDestroyOnLoad(managerObject);
        }

        void Awake()
        {
            // Check if we are not the primary instance.
            if (_instance != null && _instance != this)
            {
                // A duplicate manager, such as one placed in a scene, is removed so the pool is
                // initialized only once.
                Destroy(gameObject);
                return;
            }

            // This is the instance
            _instance = this;

            // Make it persist just in case
            DontDestroyOnLoad(gameObject);
            // Settings must be loaded before GetThreadNumber, which reads cpuRatio, minThreads and
            // maxThreads.
            LoadValues();
            AdvancedThreadPool.Initialize(GetThreadNumber(), interval);
        }

        int GetThreadNumber()
        {
            int cpuCount = SystemInfo.processorCount;
            // cpuRatio is a percentage of the processor count: with ratio 10 and 16 processors,
            // 160 / 100 gives 1 with remainder 60, which rounds up to 2.
            int threadNumber = ((cpuRatio * cpuCount) / 100);
            // Round up
            if (((cpuRatio * cpuCount) % 100) >= 50)
            {
                threadNumber += 1;
            }
            // Clamp it to prevent issues from the player.
            return Mathf.Clamp(threadNumber, minThreads, maxThreads);
        }

        void Update()
        {
            // With performanceMax on, FinishFrame runs in Update, before the StartFrame call in
            // LateUpdate, so the two calls span the frame boundary rather than one LateUpdate.
            if (performanceMax)
                AdvancedThreadPool.FinishFrame();
        }

        void LateUpdate()
        {
            AdvancedThreadPool.StartFrame();
            if (!performanceMax)
                AdvancedThreadPool.FinishFrame();
        }
        
        void OnApplicationQuit()
        {
            s_isQuitting = true;
            // Dispose can run here and again in OnDestroy during the same quit, since OnDestroy
            // also checks s_isQuitting.
            AdvancedThreadPool.Dispose();
        }
        
        void OnDestroy()
        {
            if (_instance == this)
            {
                // Clearing the instance lets AutoInit create a new manager if this one is
                // destroyed outside a quit.
                _instance = null;
                if (s_isQuitting)
                {
                    AdvancedThreadPool.Dispose();
                }
            }
        }

        /// <summary>
        /// Attempts to load current values from the game memory.
        /// If not present, it sets the default ones.
        /// </summary>
        void LoadValues()
        {
            // Grab generic ints and assign them.
            interval = PlayerPrefs.GetInt(KEY_INTERVAL, DEFAULT_INTERVAL);
            minThreads = PlayerPrefs.GetInt(KEY_MINTHREADS, DEFAULT_MINTHREADS);
            maxThreads = PlayerPrefs.GetInt(KEY_MAXTHREADS, DEFAULT_MAXTHREADS);
            cpuRatio = PlayerPrefs.GetInt(KEY_RATIO, DEFAULT_RATIO);
            // Any saved value above zero switches FinishFrame into Update.
            performanceMax = PlayerPrefs.GetInt(KEY_PERFORMANCEMAX, DEFAULT_PERFORMANCEMAX) > 0;
        }
    }
}

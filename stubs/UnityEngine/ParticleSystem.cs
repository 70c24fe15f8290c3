// Stand-in for Unity's ParticleSystem: its modules are structs that proxy the component, as in Unity.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        float m_startSpeedMultiplier = 1f;

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            readonly ParticleSystem m_system;

            internal MainModule(ParticleSystem system) { m_system = system; }

            public float startSpeedMultiplier
            {
                get { UnityThread.Check("get_startSpeedMultiplier"); return m_system.m_startSpeedMultiplier; }
                set { UnityThread.Check("set_startSpeedMultiplier"); m_system.m_startSpeedMultiplier = value; }
            }
        }
    }
}

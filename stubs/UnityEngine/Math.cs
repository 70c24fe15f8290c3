// Stand-in for Unity's Vector3.SmoothDamp: left out, its deltaTime is Time.deltaTime, so such a
// call only works on the main thread.
using System;

namespace UnityEngine
{
    public partial struct Vector3
    {
        /// <summary>A critically damped spring towards target (the Game Programming Gems 4 form Unity uses).</summary>
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed = float.PositiveInfinity, float deltaTime = -1f)
        {
            if (deltaTime < 0f)
                deltaTime = Time.deltaTime;
            smoothTime = Math.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            Vector3 change = current - target;
            float maxChange = maxSpeed * smoothTime;
            if (change.magnitude > maxChange)
                change = change / change.magnitude * maxChange;
            Vector3 temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            return current - change + (change + temp) * exp;
        }
    }
}

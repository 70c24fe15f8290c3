/*
 * Each frame raises the object by one unit per second, adds the distance from the last recorded
 * position to a running total, and logs the total on quit.
 */
using UnityEngine;

public class Tracker : MonoBehaviour
{
    float travelled;
    Vector3 last;

    void Update()
    {
        Transform body = GetComponent<Transform>();
        body.position = body.position + Vector3.up * Time.deltaTime;
        travelled += Distance(last, body.position);
        last = body.position;
    }

    float Distance(Vector3 from, Vector3 to)
    {
        return (to - from).magnitude;
    }

    void OnApplicationQuit()
    {
        Debug.Log($"Tracker: travelled {travelled:F2}, now at {transform.position}");
    }
}

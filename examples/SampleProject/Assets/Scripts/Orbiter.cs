/*
 * Adds Orbit to the base class's function list on start, switches multithreading on and off with
 * the component's enable state, and logs on quit how often Orbit ran off the start thread and how
 * far it moved.
 */
using System.Threading;
using ThreadHarmonizerEngine;
using UnityEngine;

public class Orbiter : MonoBehaviourMultithreaded
{
    int mainThreadId;
    int workerRuns;
    float distance;

    void Start()
    {
        // Start's thread is the reference that Orbit compares against to count runs on other
        // threads.
        mainThreadId = Thread.CurrentThread.ManagedThreadId;
        AddFunction(Orbit);
    }

    void OnEnable()
    {
        EnableMultithreading();
    }

    void OnDisable()
    {
        DisableMultithreading();
    }

    // Runs on a worker thread once a frame.
    void Orbit()
    {
        if (Thread.CurrentThread.ManagedThreadId != mainThreadId)
            workerRuns++;

        Vector3 position = Vector3.zero;
        GetFromMainThread(() => { position = transform.position; });
        Vector3 next = position + new Vector3(1f, 0.5f, 0f);
        // The step is fixed, so each run adds sqrt(1 + 0.25), about 1.12, to the distance.
        distance += (next - position).magnitude;
        EnqueueOnMainThread(() => { transform.position = next; });
    }

    void OnApplicationQuit()
    {
        Debug.Log($"Orbiter: {workerRuns} runs on worker threads");
        Debug.Log($"Orbiter: moved {distance:F2} to {transform.position}");
    }
}

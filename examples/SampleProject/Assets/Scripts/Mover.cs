/*
 * Each frame moves the object along a fixed heading scaled by speed and frame time, counts the
 * steps, and logs both on quit.
 */
using UnityEngine;

public class Mover : MonoBehaviour
{
    public float speed = 2f;
    Vector3 direction = new Vector3(1f, 0f, 0.5f);
    int steps;

    void Update()
    {
        transform.position = transform.position + Step(direction) * Time.deltaTime;
    }

    Vector3 Step(Vector3 heading)
    {
        steps++;
        return heading * speed;
    }

    void OnApplicationQuit()
    {
        Debug.Log($"Mover: {steps} steps, ended at {transform.position}");
    }
}

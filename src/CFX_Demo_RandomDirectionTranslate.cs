/*
 * Start builds a random unit direction, scales it per component by axis and adds baseDir; Update
 * then moves along it in local space at speed per second, adding world-space gravity when set.
 */
using UnityEngine;

public class CFX_Demo_RandomDirectionTranslate : MonoBehaviour
{
	public float speed = 30f;
    public Vector3 baseDir = Vector3.zero;
    public Vector3 axis = Vector3.forward;
    public bool gravity;

    private Vector3 dir;

	// Use this for initialization
	void Start()
    {
        dir = new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f)).normalized;
        dir.Scale(axis);
        dir += baseDir;
	}

	// Update is called once per frame
	void Update()
    {
        transform.Translate(dir * speed * Time.deltaTime);
        if (gravity)
            transform.Translate(Physics.gravity * Time.deltaTime, Space.World);
	}
}

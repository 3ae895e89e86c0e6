/*
 * Start sets random local Euler angles, each scaled by the matching rotation component; Update
 * then moves along the local axis at speed units per second.
 */
using UnityEngine;

public class CFX_Demo_Translate : MonoBehaviour
{
	public float speed = 30f;
    public Vector3 rotation = Vector3.forward;
    public Vector3 axis = Vector3.forward;
    public bool gravity;

    private Vector3 dir;

	// Use this for initialization
	void Start()
    {
        dir = new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f));
        dir.Scale(rotation);
        transform.localEulerAngles = dir;
	}

	// Update is called once per frame
	void Update()
    {
        transform.Translate(axis * speed * Time.deltaTime, Space.Self);
	}
}

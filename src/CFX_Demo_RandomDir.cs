/*
 * Start picks each Euler angle at random between min and max; by default this is only a random
 * turn about Y.
 */
using UnityEngine;

public class CFX_Demo_RandomDir : MonoBehaviour
{
    public Vector3 min = new Vector3(0f, 0f, 0f);
    public Vector3 max = new Vector3(0f, 360f, 0f);

	// Use this for initialization
	void Start()
    {
        transform.eulerAngles = new Vector3(Random.Range(min.x, max.x), Random.Range(min.y, max.y), Random.Range(min.z, max.z));
	}
}

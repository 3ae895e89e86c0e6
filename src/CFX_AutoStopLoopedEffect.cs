/*
 * Counts down effectDuration after each enable, then once stops this particle system with its
 * children and disables any CFX_Demo_Translate on the same object.
 */
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class CFX_AutoStopLoopedEffect : MonoBehaviour
{
	public float effectDuration = 2.5f;
    private float d;

    void OnEnable()
    {
        d = effectDuration;
    }

	// Update is called once per frame
	void Update ()
    {
        if (d > 0f)
        {
            d -= Time.deltaTime;
            if (d <= 0f)
            {
                GetComponent<ParticleSystem>().Stop(true);
                CFX_Demo_Translate translateComponent = gameObject.GetComponent<CFX_Demo_Translate>();
                if (translateComponent != null) translateComponent.enabled = false;
            }
        }
	}
}

// The effect scripts on the objects the example scene gives them.
using UnityEngine;
using Xunit;

public class EffectsTests
{
    [Fact]
    public void EffectsStopAndMoveAsTheirScriptsSay()
    {
        EngineHost.Clear();
        try
        {
            GameObject root = Scene.Effects();
            Application.targetFrameRate = 30;
            GameObject spark = root.transform.Find("Spark").gameObject;
            GameObject ember = root.transform.Find("Ember").gameObject;
            GameObject bolt = root.transform.Find("Bolt").gameObject;
            Vector3 camera = Scene.Camera.transform.position;
            // The duration is shortened before the root is activated, so the first 0.3 s run still
            // sees the effect playing and the following 1 s run (1.3 s in all) passes it.
            Scene.Electric.GetComponent<CFX_AutoStopLoopedEffect>().effectDuration = 1f;
            root.SetActive(true);

            EngineHost.Run(0.3f);
            ParticleSystem particles = Scene.Electric.GetComponent<ParticleSystem>();
            Assert.True(particles.isPlaying);
            Assert.True(Scene.Electric.GetComponent<CFX_Demo_Translate>().enabled);
            Vector3 sparkAt = spark.transform.position;
            Vector3 emberAt = ember.transform.position;

            EngineHost.Run(1f);
            Assert.False(particles.isPlaying);
            Assert.False(Scene.Electric.GetComponent<CFX_Demo_Translate>().enabled);
            // 30 units a second along their directions, so well over 3 units in 1 s
            Assert.True(Distance(sparkAt, spark.transform.position) > 3f);
            Assert.True(Distance(emberAt, ember.transform.position) > 3f);
            // the demo direction turns about Y only; the camera orbits its centre at its height
            Assert.True(Flat(bolt.transform.eulerAngles.x) && Flat(bolt.transform.eulerAngles.z));
            Vector3 center = Scene.Camera.GetComponent<CFX_Demo_RotateCamera>().rotationCenter.position;
            Assert.NotEqual(camera, Scene.Camera.transform.position);
            // Equal to 3 decimal places: the orbit changes the camera's position but keeps its
            // height and its distance from the rotation centre.
            Assert.Equal(camera.y, Scene.Camera.transform.position.y, 3);
            Assert.Equal(Distance(camera, center), Distance(Scene.Camera.transform.position, center), 3);
        }
        finally
        {
            // Cleared again even when an assert fails, so the effects objects do not leak into the
            // next test.
            EngineHost.Clear();
        }
    }

    /// <summary>
    /// Euclidean length of a - b; for example (3,4,0) and the origin give 5.
    /// </summary>
    static float Distance(Vector3 a, Vector3 b)
    {
        Vector3 d = a - b;
        return (float)System.Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
    }

    /// <summary>
    /// An angle counts as flat within 0.01 degrees of 0 or 360, since euler angles wrap: 359.995
    /// gives min(359.995, 0.005) = 0.005, so it is flat.
    /// </summary>
    static bool Flat(float angle)
    {
        return System.Math.Min(System.Math.Abs(angle), System.Math.Abs(360f - angle)) < 0.01f;
    }
}

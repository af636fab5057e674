// Stand-in for the game's small effect and pickup components that its prefabs carry: their
// fields, and the plain behaviour each one has (timers, pickups touched by a body).
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace RoR2
{
    public class ShakeEmitter : MonoBehaviour
    {
        public struct Wave { public float amplitude, frequency; }
        public Wave wave = new Wave { amplitude = 1f, frequency = 1f };
        public float duration = 1f, radius = 10f;
    }

    public class PostProcessDuration : MonoBehaviour
    {
        public PostProcessVolume ppVolume;
        public AnimationCurve ppWeightCurve;
        public float maxDuration = 1f;
        public bool destroyOnEnd;
        float age;
        void Update()
        {
            age += Time.deltaTime;
            if (ppVolume && ppWeightCurve != null) ppVolume.weight = ppWeightCurve.Evaluate(age / maxDuration);
            if (age >= maxDuration && destroyOnEnd) Destroy(gameObject);
        }
    }

    public class ObjectScaleCurve : MonoBehaviour { public float timeMax = 1f; public AnimationCurve overallCurve; }
    public class AnimateShaderAlpha : MonoBehaviour { public float timeMax = 1f; public AnimationCurve alphaCurve; }
    public class OmniEffect : MonoBehaviour { }
    public class DestroyOnParticleEnd : MonoBehaviour { }
    public class HitBox : MonoBehaviour { }
    public class HitBoxGroup : MonoBehaviour { public string groupName; public HitBox[] hitBoxes = new HitBox[0]; }
    public class StartEvent : MonoBehaviour { }

    public class VelocityRandomOnStart : MonoBehaviour
    {
        public float minSpeed, maxSpeed, coneAngle;
    }

    /// <summary>A pickup for bodies of its team that come within reach.</summary>
    public class HealthPickup : MonoBehaviour
    {
        /// <summary>
        /// No trigger handling is written here, so touching this heals nobody. The game's pickup
        /// heals a body of its team on contact and then destroys the base object.
        /// </summary>
        public GameObject baseObject;
        public TeamFilter teamFilter;
        public float flatHealing, fractionalHealing;
    }
}

namespace RoR2.UI
{
    public class LanguageTextMeshController : MonoBehaviour
    {
        string _token;
        public TMPro.TMP_Text textMeshPro { get; } = new TMPro.TMP_Text();
        public string token { get => _token; set { _token = value; World.log($"text {gameObject.name}: {Language.GetString(value)}"); } }
    }
}

namespace RoR2.EntityLogic
{
    public class DelayedEvent : MonoBehaviour { }
}

namespace EntityStates.BeetleMonster
{
    public class HeadbuttState : BaseState
    {
        public static string attackSoundString = "Play_beetle_worker_attack";
    }
}

namespace TMPro
{
    /// <summary>
    /// In this stub TMP_Text is a plain class that logs each text it is given. TextMeshPro's own
    /// TMP_Text is an abstract UI component, so it cannot be created with new.
    /// </summary>
    public class TMP_Text
    {
        string _text;
        public string text { get => _text; set { _text = value; UnityEngine.World.log($"text: {value}"); } }
    }
}

namespace Rewired.ComponentControls.Effects
{
    /// <summary>Turns its object around one axis, slowly or fast.</summary>
    public class RotateAroundAxis : MonoBehaviour
    {
        public enum Speed { Stopped, Slow, Fast }
        public enum RotationAxis { X, Y, Z }
        public Speed speed;
        public float slowRotationSpeed, fastRotationSpeed;
        public RotationAxis rotateAroundAxis;
        public Space relativeTo;
        public bool reverse;
        void Update()
        {
            float degrees = (speed == Speed.Slow ? slowRotationSpeed : speed == Speed.Fast ? fastRotationSpeed : 0f) * Time.deltaTime * (reverse ? -1f : 1f);
            var axis = rotateAroundAxis == RotationAxis.X ? Vector3.right : rotateAroundAxis == RotationAxis.Y ? Vector3.up : Vector3.forward;
            transform.localRotation = relativeTo == Space.Self ? transform.localRotation * Quaternion.AngleAxis(degrees, axis) : Quaternion.AngleAxis(degrees, axis) * transform.localRotation;
        }
    }
}

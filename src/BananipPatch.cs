/*
 * Runs after every PlayerController Update and, for the local player only, applies a set of
 * effects while that player holds an object that has a BananipEffects component. The effects are a
 * speed override, a pupil override, a pulsing black vignette with lens distortion, a sine-wave
 * camera FOV wobble, and a random horizontal velocity jolt on a timer. State lives in static
 * fields: the last grabbed object and its cached component, the FOV captured when holding starts,
 * and the jolt countdown. Letting go turns the vignette override off and restores the captured
 * FOV. The game's private fields are read and written through Harmony field references.
 */
using UnityEngine;
using HarmonyLib;

namespace Cats
{
    [HarmonyPatch(typeof(PlayerController), "Update")]
    static class BananipPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerController __instance)
        {
            // Every player's controller runs Update, so without this check another player's held
            // object would drive the local camera and the shared static state below.
            if (__instance != PlayerController.instance)
            {
                return;
            }

            PlayerAvatar avatar = __instance.playerAvatarScript;

            // Resolved here every frame (even while not held) so we always know
            // whether *this particular player* is holding Bananip
            BananipEffects fx = null;
            if (avatar != null && avatar.physGrabber != null)
            {
                PhysGrabObject held = _grabbedField(avatar.physGrabber);
                // GetComponent runs only when the grabbed object changes; on other frames the
                // cached component is reused.
                if (held != _lastGrabbed)
                {
                    _lastGrabbed = held;
                    _lastGrabbedFx = held != null ? held.GetComponent<BananipEffects>() : null;
                }
                fx = _lastGrabbedFx;
            }
            else
            {
                // Clearing the cache here means the next grab looks up the component again, even
                // if it is the same object.
                _lastGrabbed = null;
                _lastGrabbedFx = null;
            }

            // Single static slot, resolved every frame so another player's
            // Bananip effects never stay on you
            BananipEffects previous = ActiveFx;
            ActiveFx = fx;

            PostProcessing pf = PostProcessing.Instance;

            if (fx == null)
            {
                // releasing/dropping: tear down whatever effect state the last
                // holder left behind, restore the original FOV
                if (previous != null && pf != null)
                {
                    _vigActiveField(pf) = false;
                }
                // A _baseFov of 0 means no FOV was captured, so the FOV is restored only once per
                // release and the next grab can capture it again.
                if (_baseFov > 0f)
                {
                    Camera main = Camera.main;
                    if (main != null)
                    {
                        main.fieldOfView = _baseFov;
                    }
                    _baseFov = 0f;
                }
                return;
            }

            if (previous == null)
            {
                // capture on the rising edge only, not every frame — otherwise the
                // FOV sine wobble below feeds back into the next frame's base and
                // drifts/accelerates within a second
                _baseFov = Camera.main?.fieldOfView ?? 60f;
                // The timer starts full, so the first jolt comes one interval after the grab
                // rather than at once.
                _joltTimer = CatsPlugin.BananipJoltInterval.Value;
                if (pf != null)
                {
                    _vigLerpField(pf) = 0f;
                }
            }

            // Speed
            __instance.OverrideSpeed(CatsPlugin.BananipSpeedMultiplier.Value, 0.2f, -1f);

            // Vision distortion
            avatar.OverridePupilSize(fx.pupilMultiplier, 3, 15f, 0.3f, 4f, 0.6f, 0.2f);

            if (pf != null)
            {
                _vigActiveField(pf) = true;
                // hold open while held, let the timer run out and fade after
                // releasing/dropping
                _vigTimerField(pf) = 0.2f;
                _vigColorField(pf) = Color.black;
                // Maps sin from -1..1 onto 0..1. For example, with a configured intensity of 0.5,
                // the vignette swings between 0.15 and 0.5, in step with the FOV wobble because
                // both use the same pulse speed.
                float wave = (Mathf.Sin(Time.time * CatsPlugin.BananipFovPulseSpeed.Value) + 1f) * 0.5f;
                float vigMax = CatsPlugin.BananipVignetteIntensity.Value;
                _vigIntensityField(pf) = Mathf.Lerp(vigMax * 0.3f, vigMax, wave);
                _vigSmoothnessField(pf) = 0.8f;
                _vigSpeedInField(pf) = 1.5f;
                _vigSpeedOutField(pf) = 2f;

                // The absolute value of sin(2t) pulses between 0 and 1 with a period of about 1.57
                // seconds, and that is scaled by the configured distortion intensity.
                float distStrength = Mathf.Abs(Mathf.Sin(Time.time * 2f)) * CatsPlugin.BananipLensDistortionIntensity.Value;
                pf.LensDistortionOverride(distStrength, 8f, 4f, 0.2f, null);
            }

            // Camera FOV wobble
            Camera cam = Camera.main;
            if (cam != null && _baseFov > 0f)
            {
                // The offset is applied to the captured base, not to the current FOV, so it cannot
                // build up. For example, a base of 60 with an amount of 5 swings between 55 and
                // 65.
                cam.fieldOfView = _baseFov + Mathf.Sin(Time.time * CatsPlugin.BananipFovPulseSpeed.Value) * CatsPlugin.BananipFovPulseAmount.Value;
            }

            // Periodic jolt
            _joltTimer -= Time.deltaTime;
            if (_joltTimer <= 0f)
            {
                _joltTimer = CatsPlugin.BananipJoltInterval.Value;
                // Y is zeroed before normalizing, so the push is horizontal and of unit length
                // before it is scaled by the jolt strength.
                Vector3 randomDir = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)).normalized;
                // Overwrites the controller's VelocityImpulse field outright instead of adding to
                // its current value.
                _joltImpulseField(__instance) = randomDir * CatsPlugin.BananipJoltStrength.Value;
            }
        }

        /// <summary>
        /// Each field reference is looked up by name once, when the class is initialized, and then
        /// reused on every frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> _grabbedField
            = AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
        private static readonly AccessTools.FieldRef<PostProcessing, bool> _vigActiveField
            = AccessTools.FieldRefAccess<PostProcessing, bool>("vignetteOverrideActive");
        private static readonly AccessTools.FieldRef<PostProcessing, float> _vigTimerField
            = AccessTools.FieldRefAccess<PostProcessing, float>("vignetteOverrideTimer");
        private static readonly AccessTools.FieldRef<PostProcessing, Color> _vigColorField
            = AccessTools.FieldRefAccess<PostProcessing, Color>("vignetteOverrideColor");
        private static readonly AccessTools.FieldRef<PostProcessing, float> _vigIntensityField
            = AccessTools.FieldRefAccess<PostProcessing, float>("vignetteOverrideIntensity");
        private static readonly AccessTools.FieldRef<PostProcessing, float> _vigSmoothnessField
            = AccessTools.FieldRefAccess<PostProcessing, float>("vignetteOverrideSmoothness");
        private static readonly AccessTools.FieldRef<PostProcessing, float> _vigLerpField
            = AccessTools.FieldRefAccess<PostProcessing, float>("vignetteOverrideLerp");
        private static readonly AccessTools.FieldRef<PostProcessing, float> _vigSpeedInField
            = AccessTools.FieldRefAccess<PostProcessing, float>("vignetteOverrideSpeedIn");
        private static readonly AccessTools.FieldRef<PostProcessing, float> _vigSpeedOutField
            = AccessTools.FieldRefAccess<PostProcessing, float>("vignetteOverrideSpeedOut");
        private static readonly AccessTools.FieldRef<PlayerController, Vector3> _joltImpulseField
            = AccessTools.FieldRefAccess<PlayerController, Vector3>("VelocityImpulse");

        /// <summary>
        /// Reassigned on every frame to the local holder's component, or to null, so other code
        /// reading it sees only the current state.
        /// </summary>
        internal static BananipEffects ActiveFx;
        private static PhysGrabObject _lastGrabbed;
        private static BananipEffects _lastGrabbedFx;
        private static float _baseFov;
        private static float _joltTimer;
    }
}

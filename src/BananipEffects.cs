/*
 * Voice effect for an object held by players. Every frame it visits each player grabbing the
 * object and, once that player's voice chat has been fetched, overrides the pitch with an
 * oscillating multiplier and sets the hear-self level. The voice fields on the player avatar are
 * private, so they are read through reflection handles that are resolved once for the type.
 */
using UnityEngine;
using HarmonyLib;
using System.Reflection;

namespace Cats;

public class BananipEffects : MonoBehaviour
{
    public float pitchMultiplier = 1.7f;
    public float pitchOscillation = 0.4f;
    public float pitchOscillationSpeed = 3f;
    public float pupilMultiplier = 3f;

    private PhysGrabObject _pg;
    private static readonly FieldInfo _voiceFetchedField = AccessTools.Field(
        typeof(PlayerAvatar), "voiceChatFetched");
    private static readonly FieldInfo _voiceChatField = AccessTools.Field(
        typeof(PlayerAvatar), "voiceChat");

    private void Awake()
    {
        _pg = GetComponent<PhysGrabObject>();
    }

    private void Update()
    {
        // With nobody holding the object there is nothing to do; while anyone holds it, the
        // overrides are sent again every frame.
        if (_pg == null || _pg.playerGrabbing.Count == 0) return;

        foreach (PhysGrabber grabber in _pg.playerGrabbing)
        {
            if (grabber == null || grabber.playerAvatar == null) continue;
            PlayerAvatar grabberAvatar = grabber.playerAvatar;
            // A player whose voice chat has not been fetched yet is skipped until a later frame.
            if (_voiceFetchedField == null || !(bool)_voiceFetchedField.GetValue(grabberAvatar)) continue;
            PlayerVoiceChat voiceChat = _voiceChatField?.GetValue(grabberAvatar) as PlayerVoiceChat;
            if (voiceChat == null) continue;
            voiceChat.OverridePitch(
                pitchMultiplier,
                0.1f,
                0.3f,
                0.2f,
                pitchOscillation,
                pitchOscillationSpeed
            );
            voiceChat.OverrideHearSelf(0f, 0.2f);
        }
    }
}

/*
 * Makes chosen renderers glow while a gun charges. Awake copies each renderer's material and
 * enables emission. Update reads the gun's private state, timer and maximum through field
 * references and maps them to a 0-1 value, which blends the emission colour from black to
 * chargingColor. OnDestroy removes the copied materials.
 */
using HarmonyLib;
using UnityEngine;

namespace Cats;

public class ChargeGlow : MonoBehaviour
{
    public Renderer[] glowRenderers;
    public Color chargingColor = new Color(0.3f, 0.6f, 1.0f) * 2f;

    private static readonly AccessTools.FieldRef<ItemGun, ItemGun.State> _stateCurrent =
        AccessTools.FieldRefAccess<ItemGun, ItemGun.State>("stateCurrent");
    private static readonly AccessTools.FieldRef<ItemGun, float> _stateTimer =
        AccessTools.FieldRefAccess<ItemGun, float>("stateTimer");
    private static readonly AccessTools.FieldRef<ItemGun, float> _stateTimeMax =
        AccessTools.FieldRefAccess<ItemGun, float>("stateTimeMax");
    private static readonly int _emissionId = Shader.PropertyToID("_EmissionColor");

    private ItemGun _gun;
    private Material[] _mats;
    /// <summary>
    /// Starts at -1, outside the 0-1 range, so the first Update always writes a colour; later
    /// frames skip SetColor while the value stays the same.
    /// </summary>
    private float _lastT = -1f;

    private void Awake()
    {
        _gun = GetComponent<ItemGun>();
        if (glowRenderers != null && glowRenderers.Length > 0)
        {
            _mats = new Material[glowRenderers.Length];
            for (int i = 0; i < glowRenderers.Length; i++)
            {
                if (glowRenderers[i] == null) continue;
                _mats[i] = glowRenderers[i].material; // instance, so it doesn't leak to other objects
                _mats[i].EnableKeyword("_EMISSION");
            }
        }
    }

    private void Update()
    {
        if (_mats == null || _mats.Length == 0 || _gun == null) return;

        ItemGun.State state = _stateCurrent(_gun);
        float t;
        if (state == ItemGun.State.Buildup)
        {
            float timer = _stateTimer(_gun);
            float max = _stateTimeMax(_gun);
            // Buildup progress as a fraction, with the maximum floored at 0.01 so it never divides
            // by zero: a timer of 0.5 out of 2 gives 0.25, a quarter of chargingColor.
            t = Mathf.Clamp01(timer / Mathf.Max(max, 0.01f));
        }
        else if (state == ItemGun.State.Shooting)
        {
            t = 1f;
        }
        else
        {
            t = 0f;
        }

        if (Mathf.Approximately(t, _lastT)) return;
        _lastT = t;

        Color col = Color.Lerp(Color.black, chargingColor, t);
        foreach (Material m in _mats)
        {
            if (m != null) m.SetColor(_emissionId, col);
        }
    }

    // The copies made in Awake belong to this gun alone, so they go with it.
    private void OnDestroy()
    {
        if (_mats == null) return;
        foreach (Material m in _mats)
        {
            if (m != null) Destroy(m);
        }
    }
}

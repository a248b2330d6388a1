/*
 * Applies Burn to renderers every LateUpdate through a shared MaterialPropertyBlock, and in play
 * mode advances Burn at a constant rate set by BurnOver. Apply skips the work while the clamped
 * value is unchanged. Inspector edits go through OnValidate, which forces a reapply.
 */
using UnityEngine;

// Drives the shader's "_ErosionValue" property on the target renderers.
// Burn=0 => intact, 1 => fully gone; the shader receives (1 - Burn).
// Sets a per-instance MaterialPropertyBlock so shared material assets
// are not mutated.
// Restore() and BurnOver() are programmatic hooks for the game system.
[ExecuteInEditMode]
public class PrisaNorDriver : MonoBehaviour
{
    [Range(0f, 1f)] public float Burn = 0f; // 0 = intact, 1 = gone; shader value is (1 - Burn)
    public Renderer[] Renderers;     // empty = all Renderers under this root (incl. inactive)
    public bool HideWhenGone = true;

    static readonly int ErosionValueId = Shader.PropertyToID("_ErosionValue");

    MaterialPropertyBlock _block;
    float _burnRate;                  // 1/sec toward 1; 0 = not animating
    float _lastApplied = -1f;

    // BurnOver(s) = burn to fully gone over the given seconds (instant if <= 0).
    public void BurnOver(float seconds)
    {
        // The rate covers only what remains. Example: Burn 0.25 and 3 seconds give 0.25 per
        // second, which reaches 1 after exactly 3 seconds.
        _burnRate = seconds > 0.0001f ? (1f - Burn) / seconds : 0f;
        // The instant case sets Burn only; the next LateUpdate applies it.
        if (_burnRate <= 0f) Burn = 1f;
    }

    // Restore = stop burning and return to intact (Burn=0) at once.
    public void Restore()
    {
        _burnRate = 0f;
        Burn = 0f;
        Apply(force: true);
    }

    void LateUpdate()
    {
        // Burning advances only in play mode. In the editor, LateUpdate just applies the inspector
        // value.
        if (_burnRate > 0f && Application.isPlaying)
        {
            Burn = Mathf.Min(1f, Burn + _burnRate * Time.deltaTime);
            if (Burn >= 1f) _burnRate = 0f;
        }
        Apply(force: false);
    }

    void OnValidate() => Apply(force: true);

    void Apply(bool force)
    {
        float g = Mathf.Clamp01(Burn);
        // _lastApplied starts at -1, so the first non-forced call always applies.
        if (!force && g == _lastApplied) return;
        _lastApplied = g;

        // The list is filled once. Because it is then non-empty, renderers added under this root
        // later are not picked up.
        if (Renderers == null || Renderers.Length == 0)
            Renderers = GetComponentsInChildren<Renderer>(true);
        if (_block == null) _block = new MaterialPropertyBlock();

        bool fullyGone = HideWhenGone && g >= 1f;
        for (int i = 0; i < Renderers.Length; i++)
        {
            Renderer r = Renderers[i];
            if (r == null) continue;
            // Reading the block first keeps other per-renderer properties that are already set.
            r.GetPropertyBlock(_block);
            _block.SetFloat(ErosionValueId, 1f - g);
            r.SetPropertyBlock(_block);
            // Renderer visibility is left untouched when HideWhenGone is off.
            if (HideWhenGone) r.enabled = !fullyGone;
        }
    }
}

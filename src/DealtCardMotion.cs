/*
 * Animates one dealt card from a start point to a target point in the table's local space, then
 * hands the card back to physics. Configure parents the card under the table, records the
 * kinematic, gravity and enabled state of every child Rigidbody and Collider, and switches them
 * off so physics does not move the card mid-flight. Update then drives the transform after the
 * delay, and on arrival restores the recorded state and removes the component.
 */
using UnityEngine;

namespace WhiteKnuckleBlackjack;

internal sealed class DealtCardMotion : MonoBehaviour
{
    private Transform? _table;
    private Vector3 _start;
    private Vector3 _target;
    private Quaternion _startRotation;
    private Quaternion _targetRotation;
    private float _delay;
    private float _elapsed;
    private bool _finished;
    /// <summary>
    /// Parallel arrays: _bodyWasKinematic and _bodyUsedGravity share indices with _bodies, and
    /// _colliderWasEnabled with _colliders; all are sized in Configure.
    /// </summary>
    private Rigidbody[] _bodies = System.Array.Empty<Rigidbody>();
    private Collider[] _colliders = System.Array.Empty<Collider>();
    private bool[] _bodyWasKinematic = System.Array.Empty<bool>();
    private bool[] _bodyUsedGravity = System.Array.Empty<bool>();
    private bool[] _colliderWasEnabled = System.Array.Empty<bool>();

    /// <summary>
    /// Must run before the first Update that does any work, since the table reference and the
    /// captured state arrays all come from here.
    /// </summary>
    internal void Configure(Transform table, Vector3 start, Vector3 target, float delay)
    {
        _table = table;
        _start = start;
        _target = target;
        _delay = delay;
        // The card starts tipped 28 degrees about local X and lands flat relative to the table.
        _startRotation = Quaternion.Euler(-28f, 0f, 0f);
        _targetRotation = Quaternion.identity;

        _bodies = GetComponentsInChildren<Rigidbody>(true);
        _colliders = GetComponentsInChildren<Collider>(true);
        _bodyWasKinematic = new bool[_bodies.Length];
        _bodyUsedGravity = new bool[_bodies.Length];
        _colliderWasEnabled = new bool[_colliders.Length];

        // worldPositionStays is false, so start and target are read as table-local coordinates.
        transform.SetParent(table, false);
        transform.localPosition = start;
        transform.localRotation = _startRotation;

        for (int i = 0; i < _bodies.Length; i++)
        {
            var body = _bodies[i];
            _bodyWasKinematic[i] = body.isKinematic;
            _bodyUsedGravity[i] = body.useGravity;
            body.useGravity = false;
            body.isKinematic = true;
        }

        for (int i = 0; i < _colliders.Length; i++)
        {
            _colliderWasEnabled[i] = _colliders[i].enabled;
            _colliders[i].enabled = false;
        }
    }

    private void Update()
    {
        // An unconfigured component does nothing; _finished also stops a second run in the same
        // frame, since Destroy only takes effect at the end of the frame.
        if (_finished || _table == null) return;
        // Unscaled time keeps the deal moving when the game's time scale is slowed or paused.
        _elapsed += Time.unscaledDeltaTime;
        if (_elapsed < _delay) return;

        // Progress over 0.52 seconds after the delay, clamped to 0..1; with a delay of 0.1, an
        // elapsed time of 0.36 gives raw 0.5.
        float raw = Mathf.Clamp01((_elapsed - _delay) / 0.52f);
        // Smoothstep easing: raw 0.5 stays 0.5 and raw 0.25 becomes about 0.16, so the card starts
        // and ends slowly.
        float eased = raw * raw * (3f - 2f * raw);
        // Vertical hop that is zero at both ends and peaks at 0.28 when raw is 0.5.
        Vector3 arc = Vector3.up * (Mathf.Sin(raw * Mathf.PI) * 0.28f);
        transform.localPosition = Vector3.Lerp(_start, _target, eased) + arc;
        transform.localRotation = Quaternion.Slerp(_startRotation, _targetRotation, eased);

        if (raw < 1f) return;
        _finished = true;
        // Snap to the exact target so that no easing or arc residue is left.
        transform.localPosition = _target;
        transform.localRotation = _targetRotation;
        // State is restored by captured index; entries whose objects were destroyed in the
        // meantime are skipped.
        for (int i = 0; i < _colliders.Length; i++)
            if (_colliders[i] != null) _colliders[i].enabled = _colliderWasEnabled[i];
        for (int i = 0; i < _bodies.Length; i++)
        {
            var body = _bodies[i];
            if (body == null) continue;
            body.isKinematic = _bodyWasKinematic[i];
            body.useGravity = _bodyUsedGravity[i];
            // Bodies that return to physics get a small push, down and along the table's local
            // forward, instead of starting from rest.
            if (!body.isKinematic)
                body.velocity = _table.TransformDirection(new Vector3(0f, -0.03f, 0.04f));
        }
        // Removes only this component; the card object stays where it landed.
        Destroy(this);
    }
}

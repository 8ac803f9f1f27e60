/*
 * Plays a ticker sound for each digit wheel of a three-digit counter whose digit changes. SetValue
 * marks the changed wheels in a bitmask, and Update drains that mask one wheel at a time, spacing
 * ticks 0.075 seconds apart in unscaled time. Configure must supply the wheels and the audio
 * handler first, or nothing plays.
 */
using System;
using UnityEngine;
using BepInEx.Logging;

namespace WhiteKnuckleBlackjack;

internal sealed class NativeCounterTicker : MonoBehaviour
{
    private Transform[] _wheels = Array.Empty<Transform>();
    private UT_AudioClipHandler? _audio;
    private readonly int[] _digits = new int[3];
    private int _pendingWheelMask;
    private float _nextTickAt;
    private bool _initialized;

    internal void Configure(Transform[] wheels, UT_AudioClipHandler audio)
    {
        _wheels = wheels;
        _audio = audio;
    }

    internal void SetValue(int value)
    {
        int clamped = Math.Min(999, Math.Max(0, value));
        for (int i = 0; i < _digits.Length; i++)
        {
            int digit = clamped % 10;
            // The first value only seeds the digits, so it plays no ticks; after that, going from
            // 47 to 52 changes the units and tens and sets bits 0 and 1.
            if (_initialized && digit != _digits[i]) _pendingWheelMask |= 1 << i;
            _digits[i] = digit;
            clamped /= 10;
        }
        _initialized = true;
    }

    private void Update()
    {
        var audio = _audio;
        if (audio == null || _pendingWheelMask == 0 || Time.timeScale < 0.8f || Time.unscaledTime < _nextTickAt) return;
        int wheelCount = Math.Min(_wheels.Length, _digits.Length);
        for (int i = 0; i < wheelCount; i++)
        {
            int bit = 1 << i;
            if ((_pendingWheelMask & bit) == 0) continue;
            var wheel = _wheels[i];
            _pendingWheelMask &= ~bit;
            _nextTickAt = Time.unscaledTime + 0.075f;
            // A missing wheel still clears its bit and uses up the 0.075-second slot, but plays no
            // sound.
            if (wheel == null) return;
            try { audio.PlaySound("vending:ticker", wheel.position); }
            catch { _audio = null; }
            return;
        }
        // Reached only when the set bits lie beyond the available wheels; those bits are
        // discarded.
        _pendingWheelMask = 0;
    }
}

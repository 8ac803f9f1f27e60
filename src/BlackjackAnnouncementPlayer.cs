/*
 * Plays an occasional spoken announcement after a blackjack round. Configure sets the play chance,
 * creates a non-spatial AudioSource and starts a coroutine that loads every .mp3 in a "PA" folder
 * next to the assembly. Clips whose names start with "Blackjack_Win_" go to a win-only list, and
 * all others go to a general list. QueueAfterRound picks a clip through a per-list shuffle bag and
 * plays it after a random real-time delay. Only one announcement can be pending at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using WhiteKnuckleBlackjack.Rules;

namespace WhiteKnuckleBlackjack;

internal sealed class BlackjackAnnouncementPlayer : MonoBehaviour
{
    /// <summary>
    /// Both lists are filled by LoadAudio over several frames, so rounds that settle before loading
    /// finishes find them empty and announce nothing.
    /// </summary>
    private readonly List<AudioClip> _clips = new();
    private readonly List<AudioClip> _winClips = new();
    /// <summary>
    /// Holds the indices into the matching clip list that are not yet used in the current cycle,
    /// and is refilled once it is empty.
    /// </summary>
    private readonly List<int> _shuffleBag = new();
    private readonly List<int> _winShuffleBag = new();
    private AudioSource _source;
    private ManualLogSource _log;
    private float _chance;
    private bool _announcementPending;
    /// <summary>
    /// -1 matches no index, so the first refill never needs to avoid a repeat.
    /// </summary>
    private int _lastClip = -1;
    private int _lastWinClip = -1;

    internal void Configure(int chancePercent, ManualLogSource log)
    {
        // Example: 150 becomes 1.0 and 25 becomes 0.25, the threshold that QueueAfterRound tests
        // against Random.value.
        _chance = Mathf.Clamp(chancePercent, 0, 100) / 100f;
        _log = log;
        _source = gameObject.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        _source.loop = false;
        _source.spatialBlend = 0f;
        _source.volume = 1f;
        // If GetDirectoryName yields null, the path falls back to a relative "PA".
        var directory = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
            "PA");
        StartCoroutine(LoadAudio(directory));
    }

    internal void QueueAfterRound(RoundOutcome outcome)
    {
        var winning = outcome is RoundOutcome.PlayerWin or RoundOutcome.PlayerBlackjack;
        // A win uses the win-only clips when any are loaded and otherwise falls back to the
        // general clips.
        var clips = winning && _winClips.Count > 0 ? _winClips : _clips;
        // A round that settles while another announcement is still pending is dropped, not queued.
        if (_announcementPending || _source == null || clips.Count == 0 ||
            UnityEngine.Random.value > _chance)
            return;

        // The win bag is used only when the win list was actually chosen, so each bag only ever
        // indexes its own list.
        var clipIndex = winning && clips == _winClips
            ? TakeShuffledIndex(clips, _winShuffleBag, ref _lastWinClip)
            : TakeShuffledIndex(clips, _shuffleBag, ref _lastClip);
        _announcementPending = true;
        // The delay is between 0.65 and 2.25 seconds.
        StartCoroutine(PlayAfterDelay(UnityEngine.Random.Range(0.65f, 2.25f), clips[clipIndex]));
    }

    /// <summary>
    /// Returns each index of the list exactly once per cycle in random order (a Fisher–Yates
    /// shuffle consumed from the end). Clips loaded after a refill join the next cycle.
    /// </summary>
    private static int TakeShuffledIndex(
        List<AudioClip> clips,
        List<int> shuffleBag,
        ref int lastClip)
    {
        if (shuffleBag.Count == 0)
        {
            for (var slot = 0; slot < clips.Count; slot++)
                shuffleBag.Add(slot);

            for (var current = shuffleBag.Count - 1; current > 0; current--)
            {
                // The integer Range excludes its maximum, so current + 1 lets an element stay in
                // place.
                var swap = UnityEngine.Random.Range(0, current + 1);
                (shuffleBag[current], shuffleBag[swap]) = (shuffleBag[swap], shuffleBag[current]);
            }

            // Avoid repeating the previous clip across the shuffle boundary.
            if (shuffleBag.Count > 1 && shuffleBag[^1] == lastClip)
            {
                // The range stops before the last slot, so the swap always moves a different index
                // to the end. Example: bag [2,0,1] with lastClip 1 ends with 2 or 0.
                var swap = UnityEngine.Random.Range(0, shuffleBag.Count - 1);
                (shuffleBag[swap], shuffleBag[^1]) = (shuffleBag[^1], shuffleBag[swap]);
            }
        }

        // Taking from the end makes RemoveAt cheap and keeps the shuffled order.
        var index = shuffleBag.Count - 1;
        var clipIndex = shuffleBag[index];
        shuffleBag.RemoveAt(index);
        lastClip = clipIndex;
        return clipIndex;
    }

    private IEnumerator LoadAudio(string directory)
    {
        if (!Directory.Exists(directory))
        {
            _log?.LogWarning($"Blackjack PA directory was not found: {directory}");
            yield break;
        }

        // Files are sorted case-insensitively so that load order, and therefore clip indices, stay
        // the same between runs.
        var files = Directory.GetFiles(directory, "*.mp3", SearchOption.TopDirectoryOnly)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var file in files)
        {
            var uri = new Uri(file).AbsoluteUri;
            using var request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG);
            yield return request.SendWebRequest();

            // A failed file is logged and skipped, and the remaining files still load.
            if (request.result != UnityWebRequest.Result.Success)
            {
                _log?.LogWarning($"Could not load blackjack PA clip {Path.GetFileName(file)}: {request.error}");
                continue;
            }

            var clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip == null)
                continue;

            clip.name = Path.GetFileNameWithoutExtension(file);
            if (clip.name.StartsWith("Blackjack_Win_", StringComparison.OrdinalIgnoreCase))
                _winClips.Add(clip);
            else
                _clips.Add(clip);
        }

        _log?.LogInfo($"Blackjack PA clips loaded: general={_clips.Count}, win-only={_winClips.Count}");
    }

    private IEnumerator PlayAfterDelay(float delay, AudioClip clip)
    {
        // Real-time waiting is unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(delay);
        // The flag is cleared before the checks, so a skipped clip does not block later
        // announcements.
        _announcementPending = false;
        // The clip is skipped rather than overlapping when the source is already playing.
        if (_source == null || _source.isPlaying || clip == null)
            yield break;

        _source.PlayOneShot(clip);
        _log?.LogInfo($"Blackjack PA announcement={clip.name}");
    }
}

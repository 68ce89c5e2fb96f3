/*
 * Shows an overall rank on a difficulty select button by scoring every chapter select button in
 * the scene after writing that button's difficulty to the difficulty preference. When the
 * component is enabled, CheckScore builds a RankCache the first time through GetCache and
 * CheckChaptersCache. It then paints a P, a gold background or a letter grade from that cache, and
 * OnDisable resets those visuals. Chapter results are cached per instance in a dictionary keyed by
 * chapter. Harmony field references read and write the chapter buttons' private sprite and image
 * fields, and the P and gold sprites are copied once into static fields that every instance
 * shares.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static UnityEngine.UI.GridLayoutGroup;

namespace UltrakillLayerConfigurator.Scripts
{
    /// <summary>
    /// Execution order 5000 makes this component run after scripts with a lower order, including
    /// default-order ones.
    /// </summary>
    [DefaultExecutionOrder(5000)]
    public class DifficultySelectScoreButton : MonoBehaviour
    {
        public Text rankText;
        private Image buttonBg;
        private Sprite originalSprite;

        /// <summary>
        /// Per-chapter results are filled lazily in CheckChaptersCache, and an entry is never
        /// replaced once added, so each chapter is scored only on the first pass.
        /// </summary>
        private Dictionary<ChapterSelectButton, RankCache> allChaptersCache = new();

        [SerializeField]
        private static Sprite buttonOnP;

        private Image rankButton;
        private Sprite originalRankSprite;

        private DifficultySelectButton selectButton;

        /// <summary>
        /// Harmony field references into ChapterSelectButton's private fields let this class borrow
        /// a chapter's sprites and change which images that chapter's own score check paints.
        /// </summary>
        private static readonly AccessTools.FieldRef<ChapterSelectButton, Sprite> RankOnPRef =
            AccessTools.FieldRefAccess<ChapterSelectButton, Sprite>("rankOnP");
        private static readonly AccessTools.FieldRef<ChapterSelectButton, Sprite> OriginalSpriteRef =
            AccessTools.FieldRefAccess<ChapterSelectButton, Sprite>("originalSprite");
        private static readonly AccessTools.FieldRef<ChapterSelectButton, Sprite> OriginalRankSpriteRef =
            AccessTools.FieldRefAccess<ChapterSelectButton, Sprite>("originalRankSprite");
        private static readonly AccessTools.FieldRef<ChapterSelectButton, Image> ButtonBgRef =
            AccessTools.FieldRefAccess<ChapterSelectButton, Image>("buttonBg");
        private static readonly AccessTools.FieldRef<ChapterSelectButton, Image> RankButtonRef =
            AccessTools.FieldRefAccess<ChapterSelectButton, Image>("rankButton");
        private static readonly AccessTools.FieldRef<ChapterSelectButton, Sprite> ButtonOnPRef =
            AccessTools.FieldRefAccess<ChapterSelectButton, Sprite>("buttonOnP");

        private TextMeshProUGUI progress;

        [SerializeField]
        private static Sprite rankOnP;

        private ChapterSelectButton[] allChapters;

        private void Awake()
        {
            Setup();
        }

        private void Setup()
        {
            buttonBg = GetComponent<Image>();
            buttonBg.fillCenter = true;
            originalSprite = buttonBg.sprite;

            rankText = transform.Find("RankPanel").GetComponentInChildren<Text>();

            rankButton = rankText.transform.parent.GetComponent<Image>();
            originalRankSprite = rankButton.sprite;

            selectButton = GetComponent<DifficultySelectButton>();

            // Inactive chapter buttons are included, and sorting by instance ID decides which
            // chapter First() takes the shared sprites from.
            allChapters = FindObjectsByType<ChapterSelectButton>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);
            progress = transform.Find("Progress").GetComponent<TextMeshProUGUI>();
        }

        /// <summary>
        /// Every enable starts the score check again, but the cache field keeps the totals between
        /// enables, so chapters are scored only on the first run.
        /// </summary>
        private void OnEnable() => StartCoroutine(CheckScore());

        private void OnDisable()
        {
            // Non-interactable buttons are left alone, matching CheckScore, which never paints
            // them.
            if (!GetComponent<Button>().interactable)
                return;

            buttonBg.color = Color.white;
            buttonBg.sprite = originalSprite;
            rankText.text = "";
            rankButton.color = Color.white;
            rankButton.sprite = originalRankSprite;
        }

        /// <summary>
        /// For a single chapter, golds and allPerfects count layers and length is its layer count.
        /// In the summary that CheckChaptersCache returns, they count whole chapters and length is
        /// the number of chapters.
        /// </summary>
        public struct RankCache
        {
            public int totalScore;
            public bool notComplete;
            public int golds;
            public int allPerfects;
            public int length;
        }

        private RankCache CheckChaptersCache()
        {
            LayerPlugin.Log.LogDebug("CREATE");
            RankCache toGo = new();

            LayerPlugin.Log.LogDebug("get icons");
            // The sprites are copied from the first chapter only while the statics are unset, so
            // every instance uses the same pair after the first call.
            if (!rankOnP)
                rankOnP = RankOnPRef(allChapters.First());
            if (!buttonOnP)
                buttonOnP = ButtonOnPRef(allChapters.First());

            foreach (ChapterSelectButton chapter in allChapters)
            {
                LayerPlugin.Log.LogDebug("chapter " + chapter.name);
                // This button's difficulty is written to the difficulty preference before each
                // chapter is handled, and the preference keeps that value after the loop.
                MonoSingleton<PrefsManager>.Instance.SetInt("difficulty", selectButton.difficulty);
                LayerPlugin.Log.LogDebug($"chapter dictionary exists for difficulty {selectButton.difficulty}? {allChaptersCache.ContainsKey(chapter)}");
                if (!allChaptersCache.ContainsKey(chapter))
                {
                    // Points the chapter's private image fields at its own images and gives them
                    // this button's original sprites, storing those as the chapter's originals so
                    // anything chapter.CheckScore paints can be undone.
                    ButtonBgRef(chapter) = chapter.GetComponent<Image>();
                    ButtonBgRef(chapter).sprite = originalSprite;
                    OriginalSpriteRef(chapter) = ButtonBgRef(chapter).sprite;

                    RankButtonRef(chapter) = chapter.rankText.transform.parent.GetComponent<Image>();
                    RankButtonRef(chapter).sprite = originalRankSprite;
                    OriginalRankSpriteRef(chapter) = RankButtonRef(chapter).sprite;

                    try
                    {
                        // If the check throws, the message is logged as a warning and the chapter
                        // is still cached with whatever values its fields hold at that point.
                        chapter.CheckScore();
                    }
                    catch (System.Exception e)
                    {
                        LayerPlugin.Log.Warn(e.Message);
                    }

                    // Puts the stored sprites back so that scoring a chapter here leaves no
                    // visible change on the chapter button.
                    ButtonBgRef(chapter).sprite = OriginalSpriteRef(chapter);
                    RankButtonRef(chapter).sprite = OriginalRankSpriteRef(chapter);

                    LayerPlugin.Log.LogDebug("create chapter cache");
                    RankCache current = new()
                    {
                        totalScore = chapter.totalScore,
                        notComplete = chapter.notComplete,
                        allPerfects = chapter.allPerfects,
                        golds = chapter.golds,
                        length = chapter.layersInChapter.Length
                    };

                    LayerPlugin.Log.LogDebug("adding to main dictionary");
                    allChaptersCache[chapter] = current;
                }

                LayerPlugin.Log.LogDebug("get");
                RankCache chapterCache = allChaptersCache[chapter];

                LayerPlugin.Log.LogDebug("set");
                toGo.totalScore += chapterCache.totalScore;

                if (chapterCache.notComplete)
                    toGo.notComplete = true;

                // A chapter counts as all-perfect or gold only when that count equals its layer
                // count; for example, 3 of 4 layers adds nothing.
                if (chapterCache.allPerfects == chapterCache.length)
                    toGo.allPerfects++;

                if (chapterCache.golds == chapterCache.length)
                    toGo.golds++;
            }

            // Length becomes the chapter count, which CheckScore uses as the divisor; a non-zero
            // value also marks the cache as built.
            toGo.length = allChapters.Length;

            return toGo;
        }

        public IEnumerator GetCache()
        {
            Stopwatch sw = Stopwatch.StartNew();
            LayerPlugin.Log.WriteLine("Creating cache for " + name.ToUpper() + "...", ConsoleColor.DarkYellow);
            // With IgnoreUnreleasedLevels off, no cache is built and cache keeps its previous
            // value.
            if (!LayerPlugin.Instance.IgnoreUnreleasedLevels.value)
            {
                yield break;
            }

            // Setup runs again to refresh the component references and the chapter list before
            // scoring.
            Setup();
            if (buttonBg == null)
                buttonBg = GetComponent<Image>();

            buttonBg.color = Color.white;
            buttonBg.sprite = originalSprite;

            cache = CheckChaptersCache();

            sw.Stop();
            LayerPlugin.Log.Log($"Created cache for {name.ToUpper()} [difficulty: {selectButton.difficulty}] in {sw.ElapsedMilliseconds}ms");
        }

        private RankCache cache = new();

        public IEnumerator CheckScore()
        {
            Stopwatch sw = Stopwatch.StartNew();

            if (!LayerPlugin.Instance.IgnoreUnreleasedLevels.value)
            {
                sw.Stop();
                yield break;
            }

            LayerPlugin.Log.WriteLine("Fetching cache for " + name.ToUpper() + "...", ConsoleColor.DarkYellow);
            if (!GetComponent<Button>().interactable)
            {
                sw.Stop();
                LogEnd(sw.ElapsedMilliseconds, "Unreleased");
                yield break;
            }

            // A zero length means no cache exists yet, so GetCache runs as a nested coroutine and
            // CheckScore carries on after it finishes.
            if (cache.length == 0)
            {
                yield return GetCache();
            }

            // Order of checks: any incomplete chapter shows nothing, then all-perfect, then the
            // averaged letter grade.
            if (cache.notComplete)
            {
                sw.Stop();
                LogEnd(sw.ElapsedMilliseconds, "Incomplete");
                yield break;
            }
            else if (cache.allPerfects == cache.length)
            {
                rankText.text = "<color=#FFFFFF>P</color>";
                rankButton.color = new Color(1f, 0.686f, 0f, 1f);
                rankButton.sprite = rankOnP;
                // Gold also needs every chapter's layers to be all gold; otherwise only the P rank
                // is shown.
                if (cache.golds == cache.length)
                {
                    buttonBg.color = new Color(1f, 0.686f, 0f, 1f);
                    buttonBg.sprite = buttonOnP;
                    progress.text = "<color=#FFFFFF>" + progress.text + "</color>";

                    sw.Stop();
                    LogEnd(sw.ElapsedMilliseconds, "GOLD");
                    yield break;
                }

                sw.Stop();
                LogEnd(sw.ElapsedMilliseconds, "PERFECT");
                yield break;
            }
            else
            {
                // The average chapter score is truncated by integer division: a total of 9 over 3
                // chapters gives 3 (A), and 13 over 5 gives 2 (B). A result of 0, a negative value
                // or anything above 9 falls to D.
                int actualScore = cache.totalScore / cache.length;
                switch (actualScore)
                {
                    case 1:
                        rankText.text = "<color=#4CFF00>C</color>";
                        break;
                    case 2:
                        rankText.text = "<color=#FFD800>B</color>";
                        break;
                    case 3:
                        rankText.text = "<color=#FF6A00>A</color>";
                        break;
                    case >= 4 and <= 9:
                        rankText.text = "<color=#FF0000>S</color>";
                        break;
                    default:
                        rankText.text = "<color=#0094FF>D</color>";
                        break;
                }

                // Resets the rank panel in case an earlier pass gave it the P style.
                rankButton.color = Color.white;
                rankButton.sprite = originalRankSprite;

                sw.Stop();
                LogEnd(sw.ElapsedMilliseconds, $"{actualScore} score out of {cache.length} chapters");
                yield break;
            }
        }

        /// <summary>
        /// Logs the outcome with the elapsed milliseconds and this button's difficulty.
        /// </summary>
        private void LogEnd(long time, string result)
        {
            LayerPlugin.Log.Log($"Loaded {name.ToUpper()} [difficulty: {selectButton.difficulty}] in {time}ms ({result})");
        }
    }
}

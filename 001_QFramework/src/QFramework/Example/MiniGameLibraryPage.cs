/*
 * Builds a responsive grid of mini-game cards and keeps each card's play or stop state in step
 * with the mini-game system. The page clones a hidden template card per catalog entry, rebinds
 * cards by index, and hides surplus ones when the catalog shrinks. LateUpdate recomputes the
 * grid's columns whenever the available width changes, and every quarter second of unscaled time
 * it polls which games are running and pushes that into the cards. A card click comes back to the
 * page, which starts or stops the game through commands and shows their status text in a fading
 * panel.
 */
using QFramework;
using System.Collections.Generic;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    [Serializable]
    public sealed class MiniGameEntry
    {
        public string Id;
        public string Title;
        public string Description;
        public string TitleId;
        public string DescriptionId;
        public Sprite Cover;
        /// <summary>
        /// Tint for the cover when no Cover sprite is set; with a sprite the cover is tinted white
        /// so the sprite shows unchanged.
        /// </summary>
        public Color PlaceholderColor = new Color(0.66f, 0.73f, 0.63f);
    }

    /// <summary>
    /// One grid tile: shows the entry's title, cover and description, and routes guarded clicks to
    /// the action from Bind with the entry's Id. Running state picks the description text and which
    /// of the play and stop icons is visible.
    /// </summary>
    public sealed class MiniGameCard : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] Button mButton;
        [SerializeField] Image mCover;
        [SerializeField] TMP_Text mTitle;
        [SerializeField] TMP_Text mDescription;
        [SerializeField] GameObject mPlayIcon;
        [SerializeField] GameObject mStopIcon;
        readonly BusinessTextBindings mTexts = new BusinessTextBindings();

        [SerializeField] ObviTroInteractionMotion mCardMotion;
        [SerializeField] ObviTroInteractionMotion mButtonMotion;
        [SerializeField] ObviTroVisibilityMotion mPlayMotion;
        [SerializeField] ObviTroVisibilityMotion mStopMotion;
        [SerializeField] ButtonClickGuard mClickGuard;

        MiniGameEntry mEntry;
        Action<string> mAction;
        bool mRunning;
        /// <summary>
        /// False until SetRunning first runs; while false, the first SetRunning is forced immediate
        /// and OnEnable has no icon state to restore.
        /// </summary>
        bool mHasRunningState;

        public string GameId => mEntry.Id;

        public void Bind(MiniGameEntry entry, Action<string> action)
        {
            // Only a new entry Id resets the guard, motions and icons; rebinding the same entry
            // keeps its running state and just refreshes the description.
            var changed = mEntry == null || mEntry.Id != entry.Id;
            mEntry = entry;
            mAction = action;
            mTexts.BindComputed(mTitle, _ =>
                string.IsNullOrEmpty(entry.TitleId) ? entry.Title : LanKit.GetLan(entry.TitleId));

            mCover.sprite = entry.Cover;
            mCover.color = entry.Cover != null ? Color.white : entry.PlaceholderColor;
            // Remove then add keeps repeated Bind calls from stacking OnClicked listeners.
            mClickGuard.OnGuardedClick.RemoveListener(OnClicked);
            mClickGuard.OnGuardedClick.AddListener(OnClicked);
            if (changed)
            {
                mClickGuard.Release();
                mCardMotion.ResetState();
                mButtonMotion.ResetState();
                SetRunning(false, immediate: true);
            }
            else
            {
                RefreshDescription();
            }
        }

        void OnEnable()
        {
            mTexts.Enable();
            mClickGuard.Release();
            // Re-applies the stored running state to the icons without animation when the card is
            // enabled again.
            if (mHasRunningState)
            {
                ApplyIcons(immediate: true);
            }
        }

        public void SetRunning(bool running, bool immediate = false)
        {
            // Nothing changed and no snap was asked for, so nothing is redone.
            if (mHasRunningState && mRunning == running && !immediate)
            {
                return;
            }

            // Animation is used only for a real change on an active card that already has a state;
            // the first call, or one while disabled, snaps the icons.
            immediate = immediate || !mHasRunningState || !isActiveAndEnabled;
            mHasRunningState = true;
            mRunning = running;
            RefreshDescription();
            ApplyIcons(immediate);
        }

        void OnDisable()
        {
            mTexts.Disable();
        }

        void RefreshDescription()
        {
            mTexts.BindComputed(mDescription, _ => mRunning
                ? LanKit.GetLan("games.running")
                : (string.IsNullOrEmpty(mEntry.DescriptionId) ? mEntry.Description : LanKit.GetLan(mEntry.DescriptionId)));
        }

        void ApplyIcons(bool immediate)
        {
            SetIcon(mPlayIcon, mPlayMotion, !mRunning, immediate);
            SetIcon(mStopIcon, mStopMotion, mRunning, immediate);
        }

        /// <summary>
        /// Immediate: the motion is cancelled and restored and the object toggled directly.
        /// Animated show: an inactive icon is activated and first hidden instantly so Show animates
        /// in from hidden. Animated hide: the object is deactivated only in Hide's completion
        /// callback, and an already inactive icon is left alone.
        /// </summary>
        static void SetIcon(GameObject icon, ObviTroVisibilityMotion motion, bool visible, bool immediate)
        {
            if (immediate)
            {
                motion.CancelAndRestore();
                icon.SetActive(visible);
            }
            else if (visible)
            {
                if (!icon.activeSelf)
                {
                    icon.SetActive(true);
                    motion.HideImmediate();
                }
                motion.Show();
            }
            else if (icon.activeSelf)
            {
                motion.Hide(() => icon.SetActive(false));
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Passes clicks anywhere on the card to the button, so the whole card behaves as the
            // button.
            mButton.OnPointerClick(eventData);
        }

        void OnClicked()
        {
            mAction?.Invoke(mEntry.Id);
        }

        void OnDestroy()
        {
            mClickGuard.OnGuardedClick.RemoveListener(OnClicked);
        }
    }

    public sealed class MiniGameLibraryPage : MonoBehaviour
    {
        [SerializeField] MiniGameEntry[] mGames;
        [SerializeField] MiniGameCard mCardTemplate;
        [SerializeField] RectTransform mGridRoot;
        [SerializeField] GridLayoutGroup mGrid;
        /// <summary>
        /// Each column must fit at least this width, and a cell is never wider than it.
        /// </summary>
        [SerializeField, Min(100)] float mMinimumCardWidth = 381f;
        [SerializeField, Min(1)] float mCardHeight = 269f;
        [SerializeField] TMP_Text mStatus;
        [SerializeField] GameObject mStatusPanel;
        [SerializeField] GameObject mEmpty;
        [SerializeField] ObviTroVisibilityMotion mCatalogMotion;
        [SerializeField] ObviTroVisibilityMotion mEmptyMotion;
        [SerializeField] ObviTroVisibilityMotion mStatusMotion;
        /// <summary>
        /// Cloned cards, index-aligned with mGames; the list only grows, and cards past the
        /// catalog's length are deactivated.
        /// </summary>
        readonly List<MiniGameCard> mCards = new List<MiniGameCard>();
        /// <summary>
        /// -1 never matches a real width, so the next UpdateGridLayout recomputes.
        /// </summary>
        float mLastWidth = -1;
        /// <summary>
        /// Unscaled time of the next running-state poll; 0 makes the next LateUpdate poll at once.
        /// </summary>
        float mNextStateRefresh;
        /// <summary>
        /// Set on enable or when the shown catalog changes; LateUpdate consumes it to snap running
        /// states and play the content entrance.
        /// </summary>
        bool mContentEntrancePending;

        void Awake()
        {
            RefreshCatalog();
        }

        void OnEnable()
        {
            mNextStateRefresh = 0;
            mContentEntrancePending = true;
        }

        void OnDisable()
        {
            // Status is cleared and hidden here because SetStatus ignores calls while the page is
            // inactive, so leftover text would otherwise remain when it's shown again.
            mStatusMotion.CancelAndRestore();
            mStatus.text = string.Empty;
            mStatusPanel.SetActive(false);
        }

        void LateUpdate()
        {
            UpdateGridLayout();
            // The entrance poll is immediate so cards appear with correct icons without animating,
            // then regular 0.25 s polling resumes.
            if (mContentEntrancePending)
            {
                mContentEntrancePending = false;
                mNextStateRefresh = Time.unscaledTime + 0.25f;
                RefreshRunningStates(immediate: true);
                ShowContent();
            }
            if (Time.unscaledTime < mNextStateRefresh)
            {
                return;
            }
            mNextStateRefresh = Time.unscaledTime + 0.25f;
            RefreshRunningStates();
        }

        /// <summary>
        /// Reconciles the card list with mGames by index: with 5 cards and 3 games, cards 0-2 are
        /// rebound and shown and 3-4 hidden; with 3 cards and 5 games, two clones are added.
        /// contentChanged turns true when a card is newly shown, shows a different Id, or is
        /// hidden, which queues a fresh entrance.
        /// </summary>
        public void RefreshCatalog()
        {
            // Keeping the template inactive keeps it out of the grid, and clones made from it
            // start inactive, which counts as changed content below.
            mCardTemplate.gameObject.SetActive(false);
            var games = mGames ?? Array.Empty<MiniGameEntry>();
            var contentChanged = false;
            for (var i = 0; i < games.Length; i++)
            {
                if (i == mCards.Count)
                {
                    mCards.Add(Instantiate(mCardTemplate, mGridRoot, false));
                }
                contentChanged |= !mCards[i].gameObject.activeSelf || mCards[i].GameId != games[i].Id;
                mCards[i].Bind(games[i], HandleGameAction);
                mCards[i].gameObject.SetActive(true);
            }
            for (var i = games.Length; i < mCards.Count; i++)
            {
                contentChanged |= mCards[i].gameObject.activeSelf;
                mCards[i].gameObject.SetActive(false);
            }
            mEmpty.SetActive(games.Length == 0);
            // Forces both the grid layout and the running-state poll on the next LateUpdate.
            mLastWidth = -1;
            mNextStateRefresh = 0;
            if (contentChanged)
            {
                mContentEntrancePending = true;
            }
        }

        /// <summary>
        /// Plays the entrance for either the empty placeholder or the catalog. A motion already
        /// mid-transition continues from where it is; otherwise it's snapped hidden first so Show
        /// plays a full entrance.
        /// </summary>
        void ShowContent()
        {
            var motion = mEmpty.activeSelf ? mEmptyMotion : mCatalogMotion;
            if (!motion.IsTransitioning)
            {
                motion.HideImmediate();
            }
            motion.Show();
        }

        /// <summary>
        /// Columns = floor((width + spacing) / (minWidth + spacing)), at least 1. Example: width
        /// 1200, spacing 20, minimum 381 gives 1220 / 401 = 3.04, so 3 columns. Cells keep the
        /// minimum width, or the full width when narrower, and spare space isn't spread over them.
        /// </summary>
        void UpdateGridLayout()
        {
            var width = mGridRoot.rect.width - mGrid.padding.horizontal;
            // Changes under half a unit are ignored so small float differences don't rebuild the
            // layout.
            if (Mathf.Abs(width - mLastWidth) < 0.5f)
            {
                return;
            }

            mLastWidth = width;
            var columns = Mathf.Max(1, Mathf.FloorToInt((width + mGrid.spacing.x) / (mMinimumCardWidth + mGrid.spacing.x)));
            mGrid.constraintCount = columns;
            mGrid.cellSize = new Vector2(Mathf.Max(1, Mathf.Min(mMinimumCardWidth, width)), mCardHeight);
        }

        /// <summary>
        /// Hidden cards are skipped because they may still hold an entry no longer in the catalog.
        /// </summary>
        void RefreshRunningStates(bool immediate = false)
        {
            var service = GameApp.Interface.GetSystem<MiniGameSystem>();
            foreach (var card in mCards)
            {
                if (card.gameObject.activeSelf)
                {
                    card.SetRunning(service.IsRunning(card.GameId), immediate);
                }
            }
        }

        /// <summary>
        /// The "tarot" entry clears the status and sends a login command instead of launching or
        /// stopping. Otherwise the current running state picks stop or launch, the matching status
        /// text shows first, and SetStatus is handed to the command so it can report later.
        /// RefreshRunningStates then updates the cards at once rather than waiting for the next
        /// poll.
        /// </summary>
        void HandleGameAction(string gameId)
        {
            if (gameId == "tarot")
            {
                SetStatus(string.Empty);
                GameApp.Interface.SendCommand(new StartDesktopTarotLoginCommand());
                return;
            }

            var running = GameApp.Interface.GetSystem<MiniGameSystem>().IsRunning(gameId);
            SetStatus(running ? LanKit.GetLan("games.stopping") : LanKit.GetLan("games.starting"));
            if (running)
            {
                GameApp.Interface.SendCommand(new StopMiniGameCommand(gameId, SetStatus));
            }
            else
            {
                GameApp.Interface.SendCommand(new LaunchMiniGameCommand(gameId, SetStatus));
            }
            RefreshRunningStates();
        }

        /// <summary>
        /// Ignored while the page is inactive. An empty message fades the panel out and deactivates
        /// it when the fade ends; a non-empty one activates the panel, snaps it hidden if it was
        /// inactive, then fades it in.
        /// </summary>
        void SetStatus(string message)
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            mStatus.text = message;
            if (string.IsNullOrEmpty(message))
            {
                if (mStatusPanel.activeSelf)
                {
                    mStatusMotion.Hide(() => mStatusPanel.SetActive(false));
                }
            }
            else
            {
                if (!mStatusPanel.activeSelf)
                {
                    mStatusPanel.SetActive(true);
                    mStatusMotion.HideImmediate();
                }
                mStatusMotion.Show();
            }
        }
    }
}

/*
 * Travel radio panel that switches between an exclusive source and a country source and controls
 * playback. Each button sends a TravelRadioCommand through the architecture. Every relevant event
 * (selection, playback state, exclusive station, language) calls Refresh, which redraws the panel
 * from RadioPlaybackSystem's current state. Refresh slides a selection marker and cross-fades the
 * play and pause button groups with DOTween. Because mPresentationReady is false right after
 * enabling, the first Refresh snaps everything into place and later calls animate only actual
 * changes. OnEnable and OnDisable pair the event subscriptions with ObserveExclusiveStation(true)
 * and ObserveExclusiveStation(false).
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UITravelRadio : UIElement, IController
    {
        private RadioPlaybackSystem mRadio;
        [SerializeField] private ObviTroInteractionMotion mPlayMotion;
        [SerializeField] private ObviTroInteractionMotion mPauseMotion;
        [SerializeField] private CanvasGroup mPlayGroup;
        [SerializeField] private CanvasGroup mPauseGroup;
        /// <summary>
        /// Colour of the source label that is not selected. The selected label is white.
        /// </summary>
        [SerializeField] private Color mUnselectedColor = new Color(0.28f, 0.22f, 0.19f, 1f);
        [SerializeField, Min(0f)] private float mPlaybackFadeDuration = 0.06f;
        [SerializeField, Min(0f)] private float mSelectionSlideDuration = 0.18f;
        [SerializeField] private Vector2 mHomeSelectionPosition = new Vector2(2f, 0f);
        [SerializeField] private Vector2 mLocalSelectionPosition = new Vector2(70f, 0f);
        /// <summary>
        /// These handles are kept so that a newer change, or disabling the panel, can kill a
        /// running tween.
        /// </summary>
        private Sequence mPlaybackTween, mSelectionTween;
        /// <summary>
        /// The two Displayed flags record what is currently drawn, so the refresh helpers can skip
        /// work when nothing changed.
        /// </summary>
        private bool mPresentationReady, mDisplayedListening, mDisplayedExclusive;

        [SerializeField] public Button BtnSourceToggle;
        [SerializeField] public Image ImgSourceSelected;
        [SerializeField] public TextMeshProUGUI TmpExclusive;
        [SerializeField] public TextMeshProUGUI TmpCountry;
        [SerializeField] public TextMeshProUGUI TmpRadioName;
        [SerializeField] public TextMeshProUGUI TmpSongName;
        [SerializeField] public Button BtnRadioPlay;
        [SerializeField] public Button BtnRadioPause;
        [SerializeField] public Button BtnRadioLast;
        [SerializeField] public Button BtnRadioNext;

        private void Awake()
        {
            mRadio = this.GetSystem<RadioPlaybackSystem>();
            BtnSourceToggle.onClick.AddListener(ToggleSource);
            BtnRadioPlay.onClick.AddListener(Play);
            BtnRadioPause.onClick.AddListener(Pause);
            BtnRadioLast.onClick.AddListener(Previous);
            BtnRadioNext.onClick.AddListener(Next);
        }

        private void OnEnable()
        {
            this.RegisterEvent<LanguageDisplayChangedEvent>(OnLanguageChanged);
            this.RegisterEvent<RadioSwitchFailedEvent>(OnSwitchFailed);
            this.RegisterEvent<RadioSelectionChangedEvent>(OnSelectionChanged);
            this.RegisterEvent<RadioPlaybackStateChangedEvent>(OnPlaybackChanged);
            this.RegisterEvent<ExclusiveStationChangedEvent>(OnStationChanged);
            // The exclusive station is observed only while the panel is enabled. OnDisable turns
            // this off again.
            mRadio.ObserveExclusiveStation(true);
            // mPresentationReady is false at this point, so this first Refresh snaps instead of
            // animating.
            Refresh();
        }

        private void OnDisable()
        {
            this.UnRegisterEvent<LanguageDisplayChangedEvent>(OnLanguageChanged);
            // Kill(false) does not complete the sequence, so its OnComplete, which deactivates the
            // outgoing group, never runs. The snap path on the next enable puts both groups right
            // again.
            mPlaybackTween?.Kill(false);
            mSelectionTween?.Kill(false);
            mPlaybackTween = mSelectionTween = null;
            // Resetting this flag makes the next Refresh snap to the current state instead of
            // animating from stale visuals.
            mPresentationReady = false;
            this.UnRegisterEvent<RadioSwitchFailedEvent>(OnSwitchFailed);
            this.UnRegisterEvent<RadioSelectionChangedEvent>(OnSelectionChanged);
            this.UnRegisterEvent<RadioPlaybackStateChangedEvent>(OnPlaybackChanged);
            this.UnRegisterEvent<ExclusiveStationChangedEvent>(OnStationChanged);
            mRadio.ObserveExclusiveStation(false);
        }

        private void OnLanguageChanged(LanguageDisplayChangedEvent _) => Refresh();

        protected override void OnBeforeDestroy()
        {
            BtnSourceToggle.onClick.RemoveListener(ToggleSource);
            BtnRadioPlay.onClick.RemoveListener(Play);
            BtnRadioPause.onClick.RemoveListener(Pause);
            BtnRadioLast.onClick.RemoveListener(Previous);
            BtnRadioNext.onClick.RemoveListener(Next);
        }

        private void ToggleSource()
        {
            // The toggle asks for Country when Exclusive is selected, and for Exclusive otherwise.
            this.SendCommand(new TravelRadioCommand(mRadio.SelectedSource == RadioSourceType.Exclusive
                ? TravelRadioAction.Country : TravelRadioAction.Exclusive));
        }
        private void Play() => this.SendCommand(new TravelRadioCommand(TravelRadioAction.Play));
        private void Pause() => this.SendCommand(new TravelRadioCommand(TravelRadioAction.Pause));
        private void Previous() => this.SendCommand(new TravelRadioCommand(TravelRadioAction.Previous));
        private void Next() => this.SendCommand(new TravelRadioCommand(TravelRadioAction.Next));

        /// <summary>
        /// Switch failures are shown to the user as a single-button popup carrying the event's
        /// message.
        /// </summary>
        private void OnSwitchFailed(RadioSwitchFailedEvent e) => UIPopUpSingleBtn.Open(e.Message, null, "", null);
        private void OnSelectionChanged(RadioSelectionChangedEvent e) => Refresh();
        private void OnStationChanged(ExclusiveStationChangedEvent e) => Refresh();
        private void OnPlaybackChanged(RadioPlaybackStateChangedEvent e) => Refresh();
        private void Refresh()
        {
            bool exclusive = mRadio.SelectedSource == RadioSourceType.Exclusive;
            RefreshSelection(exclusive);
            RadioPlaybackState state = mRadio.CurrentState;
            // For the exclusive source, listening follows ExclusiveWantsPlayback. For the country
            // source, it is true while a country selection is loading, or while the current state
            // is a country source that is playing or loading (&& binds tighter than ||).
            bool listening = exclusive
                ? mRadio.ExclusiveWantsPlayback
                : mRadio.CountrySelectionLoading || state.SourceType == RadioSourceType.Country
                && (state.Status == RadioPlaybackStatus.Playing || state.Status == RadioPlaybackStatus.Loading);

            BtnSourceToggle.interactable = true;
            // The button stays usable while listening. Otherwise it needs CanListenExclusive for
            // the exclusive source, or no country selection in progress for the country source.
            BtnRadioPlay.interactable = listening || (exclusive
                ? mRadio.CanListenExclusive : !mRadio.CountrySelectionLoading);
            RefreshPlaybackButton(listening);
            // This is set only after both helpers have run, so the first Refresh after enabling
            // snaps and later ones animate.
            mPresentationReady = true;
            // Previous and next exist only for the country source. They need more than one
            // station, no load in progress and no selection error.
            BtnRadioLast.gameObject.SetActive(!exclusive);
            BtnRadioNext.gameObject.SetActive(!exclusive);
            BtnRadioLast.interactable = BtnRadioNext.interactable = !mRadio.CountrySelectionLoading
                && string.IsNullOrEmpty(mRadio.CountrySelectionError) && mRadio.CountryStationCount > 1;
            TmpRadioName.text = exclusive ? LanKit.GetLan("radio.zhaozhao") : LanKit.GetLan("radio.travel");
            // The song line falls back in order: exclusive description, loading, error text, no
            // stations, connecting, playback error, then the song name. If the song name is blank,
            // it shows the station name, or empty if there is none. The playback-state checks
            // apply only when the state's source is Country.
            TmpSongName.text = exclusive ? mRadio.ExclusiveStationDescription
                : mRadio.CountrySelectionLoading ? LanKit.GetLan("radio.loadingLocal")
                : !string.IsNullOrEmpty(mRadio.CountrySelectionError) ? mRadio.CountrySelectionError
                : mRadio.CountryStationCount == 0 ? LanKit.GetLan("radio.unavailable")
                : state.SourceType == RadioSourceType.Country && state.Status == RadioPlaybackStatus.Loading
                    ? LanKit.GetLan("radio.connecting")
                : state.SourceType == RadioSourceType.Country && state.Status == RadioPlaybackStatus.Error
                    ? LanKit.GetLan("radio.unavailable")
                : string.IsNullOrWhiteSpace(mRadio.CurrentCountryStation?.SongName) ? mRadio.CurrentCountryStation?.StationName ?? string.Empty
                : mRadio.CurrentCountryStation.SongName;
        }
        private void RefreshSelection(bool exclusive)
        {
            // On the first call after enabling, this check never skips, so the marker and label
            // colours are always applied once.
            if (mPresentationReady && exclusive == mDisplayedExclusive) return;
            mDisplayedExclusive = exclusive;
            mSelectionTween?.Kill(false);
            Vector2 target = exclusive ? mHomeSelectionPosition : mLocalSelectionPosition;
            if (!mPresentationReady) {
                ImgSourceSelected.rectTransform.anchoredPosition = target;
                TmpExclusive.color = exclusive ? Color.white : mUnselectedColor;
                TmpCountry.color = exclusive ? mUnselectedColor : Color.white;
                return;
            }
            // SetUpdate(true) runs the slide independently of Time.timeScale, so it still animates
            // when the game is paused.
            mSelectionTween = DOTween.Sequence().SetUpdate(true)
                .Join(ImgSourceSelected.rectTransform.DOAnchorPos(target, mSelectionSlideDuration).SetEase(Ease.InOutQuad))
                .Join(TmpExclusive.DOColor(exclusive ? Color.white : mUnselectedColor, mSelectionSlideDuration))
                .Join(TmpCountry.DOColor(exclusive ? mUnselectedColor : Color.white, mSelectionSlideDuration));
        }
        private void RefreshPlaybackButton(bool listening)
        {
            // The check is the same as in RefreshSelection: a repeated state is ignored once the
            // presentation is ready.
            if (mPresentationReady && listening == mDisplayedListening) return;
            mPlaybackTween?.Kill(false);
            mDisplayedListening = listening;
            // While listening, the pause group is shown; otherwise the play group is shown.
            CanvasGroup incoming = listening ? mPauseGroup : mPlayGroup;
            CanvasGroup outgoing = listening ? mPlayGroup : mPauseGroup;
            ObviTroInteractionMotion incomingMotion = listening ? mPauseMotion : mPlayMotion;
            ObviTroInteractionMotion outgoingMotion = listening ? mPlayMotion : mPauseMotion;
            // This is captured before activating. If the incoming group was still visible
            // mid-fade, it fades on from its current alpha instead of restarting at zero.
            bool wasVisible = incoming.gameObject.activeSelf;
            incoming.gameObject.SetActive(true);
            incoming.interactable = incoming.blocksRaycasts = true;
            if (!mPresentationReady) {
                incoming.alpha = 1f; outgoing.alpha = 0f;
                outgoing.interactable = outgoing.blocksRaycasts = false;
                outgoing.gameObject.SetActive(false);
                return;
            }
            // The incoming motion is handed the outgoing motion before the swap, so pointer
            // feedback carries across the two buttons.
            incomingMotion.ContinuePointerFeedbackFrom(outgoingMotion);
            if (!wasVisible) incoming.alpha = 0f;
            // The outgoing group stops taking input immediately, even though it is still fading
            // out.
            outgoing.interactable = outgoing.blocksRaycasts = false;
            mPlaybackTween = DOTween.Sequence().SetUpdate(true)
                .Join(incoming.DOFade(1f, mPlaybackFadeDuration).SetEase(Ease.Linear))
                .Join(outgoing.DOFade(0f, mPlaybackFadeDuration).SetEase(Ease.Linear))
                .OnComplete(() => { outgoing.gameObject.SetActive(false); mPlaybackTween = null; });
        }
        public IArchitecture GetArchitecture() => GameApp.Interface;
        public override string ComponentName => "UITravelRadio";

        /// <summary>
        /// Drops the serialized control references. Nothing else in this class checks them for
        /// null.
        /// </summary>
        public void Clear()
        {
            BtnSourceToggle = BtnRadioPlay = BtnRadioPause = BtnRadioLast = BtnRadioNext = null;
            ImgSourceSelected = null; TmpExclusive = TmpCountry = TmpRadioName = TmpSongName = null;
        }
    }
}

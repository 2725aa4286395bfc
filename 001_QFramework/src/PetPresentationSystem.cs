/*
 * Drives the pet's on-screen animation from catalog rows. Each Tick resolves a model and form for
 * the desired character and business state, loads or rebinds the view when needed, resolves a
 * presentation row for that model, state and interaction context, and plays the row's sets. Every
 * playback goes through PlayAction, whose token from state.PlaybackId silences callbacks of
 * replaced playback; CancelCurrent bumps that token. Drag, click and activity calls change shared
 * flags and then usually re-enter Tick. A click-streak jump sequence and a timed idle routine can
 * take over playback, and while the jump runs most playback paths return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QFramework;
using UnityEngine;

/// <summary>Sole final visual authority. Applies exactly one row produced by the catalog resolver.</summary>
public class PetPresentationSystem : AbstractSystem
{
	PetPresentationRuntimeModel state; PetPresentationConfigSystem config;
	PetRuntimeModel interaction; PetAssetModel asset; PetBehaviorRuntimeModel behavior; AIContextModel voice;
	readonly Dictionary<string, string> history = new Dictionary<string, string>();
	/// <summary>
	/// row is the presentation row being shown; currentSet is the set whose action is playing, null
	/// after a cancel or when nothing plays.
	/// </summary>
	PetPresentationRow row; string appliedModel, currentSet;
	/// <summary>
	/// The resolved fields cache catalog lookups, so ResolveModel and Resolve run only when
	/// catalog, revision, character, state or context change; the applied fields record what row
	/// was applied for.
	/// </summary>
	string resolvedCharacter, resolvedState, resolvedModel, resolvedForm, resolvedContext, appliedState, appliedContext;
	PetPresentationCatalog resolvedCatalog; int resolvedRevision; PetPresentationRow resolvedPresentation;
	/// <summary>
	/// temporary is true while a one-shot action plays, which makes Tick skip base and ambient
	/// handling; retryAt is an unscaled time before which load and restore retries wait.
	/// </summary>
	bool temporary, speaking; float dragSeconds, ambientSeconds, baseHoldSeconds, retryAt; int revision;
	PetView boundView; PetInteractionAudioSystem interactionAudio;
	/// <summary>
	/// The last action picked from the base set, so Restore can resume that same action instead of
	/// drawing a new random one.
	/// </summary>
	string restingAction, restingSet;
	/// <summary>
	/// inTick blocks nested ticks; clickFeedback marks a running click-feedback set, which Tick
	/// cancels once feedbackDeadline passes.
	/// </summary>
	bool inTick, clickFeedback; float feedbackDeadline;
	const float FeedbackSafetySeconds = 10f;
	const int JumpTriggerClicks = 8;
	/// <summary>
	/// Eight clicks start the jump when each follows the previous within 0.4 s and all fall inside
	/// a 1.5 s window.
	/// </summary>
	const float JumpClickWindow = 1.5f, JumpClickGap = 0.4f;
	readonly Queue<float> jumpClicks = new Queue<float>();
	/// <summary>
	/// Every clip here must exist on the current view before the jump may start.
	/// </summary>
	static readonly string[] JumpClips = { "jump", "down", "landing", "dizzy", "dizzy_up", "idle" };
	/// <summary>
	/// Elapsed counts inactive seconds and is capped at IntervalSeconds, so a routine is due
	/// exactly when the cap is reached.
	/// </summary>
	sealed class IdleRoutine
	{
		public string Id; public float IntervalSeconds; public string EnterClip, MainClip, ExitClip; public float Elapsed;
	}
	/// <summary>
	/// The single routine becomes due after 45 * 60 = 2700 seconds without player activity.
	/// </summary>
	readonly List<IdleRoutine> idleRoutines = new List<IdleRoutine> { new IdleRoutine
	{
		Id = "tigang", IntervalSeconds = 45f * 60f,
		EnterClip = "tigang1", MainClip = "tigang2", ExitClip = "tigang3"
	} };
	/// <summary>
	/// exclusiveJump is non-null while the jump owns the view; clickFeedbackAllowsJump remembers
	/// that the jump was allowed when the current click feedback began, so clicks may keep counting
	/// during it.
	/// </summary>
	PetJumpEasterEggState exclusiveJump; bool clickFeedbackAllowsJump;
	public bool IsActive => state != null && state.IsActive;
	/// <summary>Provided dedicated voice activity only. It never reads or writes chat, socket, TTS, or business queues.</summary>
	public bool IsSpeaking => voice != null && voice.IsPetSpeaking;
	/// <summary>
	/// A null or blank behavior state counts as "idle".
	/// </summary>
	string BusinessState => string.IsNullOrWhiteSpace(behavior.CurrentStateId)
		? "idle" : behavior.CurrentStateId;

	protected override void OnInit()
	{ interactionAudio = this.GetSystem<PetInteractionAudioSystem>(); state = this.GetModel<PetPresentationRuntimeModel>();
		config = this.GetSystem<PetPresentationConfigSystem>(); interaction = this.GetModel<PetRuntimeModel>();
		asset = this.GetModel<PetAssetModel>(); behavior = this.GetModel<PetBehaviorRuntimeModel>(); voice = this.GetModel<AIContextModel>(); }
	protected override void OnDeinit() { interactionAudio?.Stop(); CancelJumpInteraction(); }

	/// <summary>
	/// The character comes from the argument, then behavior.CharacterCode, then the catalog's only
	/// character. A change of character clears the jump, idle timers, playback and history, and
	/// hides an instance of another character. The immediate Tick means the return value is false
	/// when that first tick records an error, such as a failed model load.
	/// </summary>
	public bool StartCharacter(string characterId = null)
	{
		if (config.Catalog == null) return false;
		if (string.IsNullOrWhiteSpace(characterId)) characterId = behavior.CharacterCode;
		if (string.IsNullOrWhiteSpace(characterId) && config.Catalog.Characters.Count == 1)
			characterId = config.Catalog.Characters.Keys.First();
		if (string.IsNullOrWhiteSpace(characterId) || !config.Catalog.Characters.ContainsKey(characterId))
		{ state.LastError = "No configured character: " + characterId; UnityEngine.Debug.LogError(state.LastError); return false; }
		if (state.DesiredCharacterId != characterId)
		{
			CancelJumpInteraction();
			ResetIdleRoutines();
			CancelCurrent(); appliedModel = null; history.Clear();
			if (asset.CurrentPetInstance != null && state.CurrentCharacterId != characterId)
				asset.CurrentPetInstance.SetActive(false);
		}
		state.DesiredCharacterId = characterId; state.IsActive = true; retryAt = 0; state.LastError = null; Tick(0f);
		return string.IsNullOrEmpty(state.LastError);
	}

	/// <summary>
	/// Clears playback, targets and the drag flags so a later StartCharacter begins from an
	/// unbound, inactive state.
	/// </summary>
	public void Stop()
	{ interactionAudio?.Stop(); CancelJumpInteraction();
		ResetIdleRoutines(); CancelCurrent(); state.IsActive = false; state.DesiredCharacterId = state.CurrentCharacterId = state.TargetModelId =
		state.CurrentFormKey = null; appliedModel = null; row = null; history.Clear(); boundView = null; interaction.IsDragging = false;
		interaction.IsDragAngry = false; }

	/// <summary>
	/// Dragging outranks edges: an angry drag gives "struggling", a plain drag "dragging",
	/// otherwise the screen edge or "free".
	/// </summary>
	string Context() => interaction.IsDragging ? (interaction.IsDragAngry ? "struggling" : "dragging") : interaction.CurrentEdge == ScreenEdge.Left ? "edge_left" : interaction.CurrentEdge == ScreenEdge.Right ? "edge_right" : "free";

	public void Tick(float delta)
	{
		// Nested calls during a tick return at once; the finally clears the flag even if TickCore
		// throws.
		if (inTick) return;
		inTick = true;
		try { TickCore(delta); }
		finally { inTick = false; }
	}

	void TickCore(float delta)
	{
		if (!IsActive || config.Catalog == null) return;
		// Negative deltas are clamped to zero so the timers below only count down or up.
		delta = Mathf.Max(0f, delta);
		AccumulatePlayerInactivity(delta);
		if (interaction.IsDragging)
		{
			dragSeconds += delta;
			// The drag turns angry once it has lasted the catalog's drag delay for the current
			// pet.
			if (dragSeconds >= config.Catalog.DragDelay(asset.CurrentPetId)) interaction.IsDragAngry = true;
		}
		string next, form, businessState = BusinessState;
		try
		{
			if (!ReferenceEquals(resolvedCatalog, config.Catalog) || resolvedRevision != config.Revision ||
				resolvedCharacter != state.DesiredCharacterId || resolvedState != businessState)
			{
				next = config.Catalog.ResolveModel(state.DesiredCharacterId, businessState, out form);
				resolvedCatalog = config.Catalog; resolvedRevision = config.Revision;
				resolvedCharacter = state.DesiredCharacterId; resolvedState = businessState;
				resolvedModel = next; resolvedForm = form; resolvedPresentation = null;
			}
			else { next = resolvedModel; form = resolvedForm; }
		}
		catch (Exception ex) { Fail(ex.Message); return; }
		state.TargetModelId = next;
		// While the jump runs, the rest of the tick is skipped.
		if (TickExclusivePresentation(delta, next, form, businessState)) return;
		// Leaving a jump-capable pose breaks any partial click streak.
		if (!CanUseJumpEasterEgg()) jumpClicks.Clear();
		// Click feedback that has not finished within FeedbackSafetySeconds is cut off and the row
		// restored.
		if (clickFeedback && Time.unscaledTime >= feedbackDeadline) { CancelCurrent(); Restore(); }

		// A valid configured model remains the logical target even during retry backoff.
		if (asset.CurrentPetId != next || !asset.IsLoaded || asset.CurrentPetView == null)
		{
			// After a failed switch, loads are retried no sooner than 2 seconds later.
			if (Time.unscaledTime < retryAt) return;
			CancelCurrent();
			var idlePresentation = config.Catalog.Resolve(next, "idle", "free");
			// A loaded view is accepted only if it can play some action of the base set of the
			// model's idle/free row.
			if (!this.GetSystem<PetLoadSystem>().TrySwitchModel(next,
				view => config.Catalog.Choose(idlePresentation.baseSetId, null, view.HasAnimation, _ => 0) != null,
				out string error)) { Fail(error); retryAt = Time.unscaledTime + 2f; return; }
			state.LastError = null; history.Clear(); appliedModel = null;
		}
		if (boundView != asset.CurrentPetView)
		{
			// A reused View is a new instance even if this expensive facade has a matching model ID.
			CancelCurrent(); boundView = asset.CurrentPetView; history.Clear(); appliedModel = null;
		}
		state.CurrentCharacterId = state.DesiredCharacterId; state.CurrentFormKey = form;
		if (asset.CurrentPetInstance != null && !asset.CurrentPetInstance.activeSelf)
			asset.CurrentPetInstance.SetActive(true);

		string context = Context();
		if (resolvedPresentation == null || resolvedContext != context)
		{
			resolvedPresentation = config.Catalog.Resolve(next, businessState, context);
			resolvedContext = context;
		}
		var presentation = resolvedPresentation;
		if (presentation == null) { Fail("No presentation for " + next); return; }
		bool wasSpeaking = IsSpeaking;

		if (appliedModel != next || appliedState != businessState || appliedContext != context || revision != config.Revision)
		{
			jumpClicks.Clear();
			var previous = row;
			bool migrate = appliedModel != null && revision == config.Revision;
			CancelCurrent(); appliedModel = next; appliedState = businessState; appliedContext = context; revision = config.Revision;
			restingAction = null; restingSet = null;
			row = presentation; state.ContextKey = context; speaking = wasSpeaking;
			interaction.State = interaction.IsDragging ? PetState.Dragging : context == "free" ? PetState.Idle : PetState.EdgeCling;
			ResetAmbient();
			// An exit-then-enter transition runs only between two "free" rows, when the row
			// changed under the same config revision and the pet is neither speaking nor dragging;
			// if there is no playable exit action it falls through to EnterOrRestore. For example,
			// when a drag turns angry, context moves from "dragging" to "struggling" with
			// appliedModel still set, so migrate is true and the enter action of the struggling
			// row plays.
			if (!migrate || wasSpeaking || interaction.IsDragging ||
				previous == null || previous.contextKey != "free" || row.contextKey != "free" ||
				!PlayTemporary(previous.exitActionId, () => EnterOrRestore(true))) EnterOrRestore(migrate && (!wasSpeaking || interaction.IsDragging));
		}
		else if (speaking != wasSpeaking)
		{
			speaking = wasSpeaking; ResetAmbient();
			// With the row unchanged, a change in speaking swaps to or from the row's speaking
			// set, unless click feedback is playing.
			if (!clickFeedback && !string.IsNullOrEmpty(row.speakingSetId)) { CancelCurrent(); Restore(); }
		}
		// A due idle start takes over even while generic carousel feedback is temporary.
		// The temporary callback will not restore old idle over the routine.
		if (!IsSpeaking && (!temporary || currentSet == row.ambientSetId) && TickIdleRoutines(0)) return;
		if (temporary) return;
		// Nothing is playing, for example after a failed clip, so the row is restored once the
		// retry delay passes.
		if (string.IsNullOrEmpty(currentSet)) { if (Time.unscaledTime >= retryAt) Restore(); return; }
		// TimedCarousel sets count down a hold time; OnCycle picks a new action at the next loop
		// boundary once it reaches zero.
		if (config.Catalog.Sets.TryGetValue(currentSet, out var active) && active.playbackPolicy == "TimedCarousel")
			baseHoldSeconds -= delta;
		if (!wasSpeaking && !interaction.IsDragging && !string.IsNullOrEmpty(row.ambientSetId))
		{
			ambientSeconds -= delta;
			// A due ambient set plays once; if nothing in it is playable, a new interval is drawn.
			if (ambientSeconds <= 0f && !PlaySet(row.ambientSetId, true)) ResetAmbient();
		}
	}
	/// <summary>
	/// Plays the row's enter action and restores afterwards, or restores at once when entering is
	/// not wanted or not possible.
	/// </summary>
	void EnterOrRestore(bool enter)
	{
		if (enter && row != null && PlayTemporary(row.enterActionId, Restore)) return;
		Restore();
	}
	public void Refresh() => Tick(0f);
	public void BeginDrag()
	{
		NotifyPlayerActivity();
		if (!IsActive || HasExclusivePresentation) return;
		CancelJumpInteraction();
		// Clearing appliedModel forces the next tick to re-apply the row under the dragging
		// context, without migration.
		CancelCurrent(); interaction.IsDragging = true; interaction.IsDragAngry = false; dragSeconds = 0f; appliedModel = null; Tick(0f);
	}
	public void EndDrag()
	{
		NotifyPlayerActivity();
		if (!IsActive || HasExclusivePresentation) return;
		CancelJumpInteraction();
		// The exit action of the row shown during the drag is captured before Tick replaces row,
		// then played once the pet is back in free context.
		var wasDragging = row?.exitActionId; CancelCurrent(); interaction.IsDragging = false; interaction.IsDragAngry = false;
		dragSeconds = 0f; appliedModel = null; Tick(0f);
		if (!IsSpeaking && Context() == "free") PlayTemporary(wasDragging, Restore);
	}
	public void Click() => HandleClick(Time.unscaledTime);
	void HandleClick(float now)
	{
		NotifyPlayerActivity();
		// Clicks are ignored while dragging or clinging to an edge.
		if (!IsActive || interaction.IsDragging || interaction.CurrentEdge != ScreenEdge.None) return;
		// Computed before the jump click is registered, so feedback started by this click records
		// whether the jump was available.
		bool canJump = !HasExclusivePresentation && CanUseJumpEasterEgg();
		if (TryClickJumpEasterEgg(now)) return;
		bool wasSpeaking = IsSpeaking;
		// Feedback already playing is replayed; otherwise the current action's click-feedback set
		// is used, but only when no temporary action or just an ambient one is running.
		string feedback = clickFeedback ? currentSet : null;
		if (feedback == null && (!temporary || currentSet == row?.ambientSetId) &&
			config.Catalog.Actions.TryGetValue(state.CurrentActionId ?? "", out var at)) feedback = at.clickFeedbackSetId;
		if (!string.IsNullOrEmpty(feedback) && PlaySet(feedback, true) && temporary)
		{ clickFeedback = true; clickFeedbackAllowsJump = canJump; feedbackDeadline = Time.unscaledTime + FeedbackSafetySeconds; }
		// The click is sent over the bubble socket only when the pet was not speaking.
		if (!wasSpeaking) this.GetSystem<PetBubbleSocketSystem>()?.TrySendPetClick();
	}
	void Restore()
	{
		Restore(false);
	}
	/// <summary>
	/// preferBase skips the speaking set. When returning to the base set, the remembered resting
	/// action is resumed if its clip still exists; otherwise a set is chosen, falling back to the
	/// base set if the speaking set cannot play.
	/// </summary>
	void Restore(bool preferBase)
	{
		if (HasExclusivePresentation) return;
		if (!IsActive || row == null) return;
		temporary = false;
		string set = !preferBase && IsSpeaking && !string.IsNullOrEmpty(row.speakingSetId) ? row.speakingSetId : row.baseSetId;
		if (set == row.baseSetId && restingSet == set && !string.IsNullOrEmpty(restingAction) &&
			config.Catalog.Actions.TryGetValue(restingAction, out var resting) &&
			asset.CurrentPetView.HasAnimation(resting.clipName))
		{
			CancelCurrent(); currentSet = set; state.BaseActionId = resting.id;
			// When this action ends the row is restored again; each loop boundary may rotate the
			// carousel.
			PlayAction(resting, false, () => { currentSet = null; Restore(); }, () => OnCycle(set));
		}
		else if (!PlaySet(set, false) && set != row.baseSetId) PlaySet(row.baseSetId, false);
		ResetAmbient();
	}
	void ResetAmbient()
	{
		// Infinity keeps ambient from ever becoming due when the row has no ambient set.
		ambientSeconds = float.PositiveInfinity;
		if (row != null && !string.IsNullOrEmpty(row.ambientSetId) && config.Catalog.Sets.TryGetValue(row.ambientSetId, out var ambient))
			ambientSeconds = UnityEngine.Random.Range(ambient.minIntervalSec, ambient.maxIntervalSec);
	}
	/// <summary>
	/// history holds the last action per set so Choose can avoid repeating it. If the chosen
	/// looping action is already playing in this set, only the hold time is re-rolled and playback
	/// is not restarted. A failed choice logs and delays retries by 2 seconds.
	/// </summary>
	bool PlaySet(string id, bool oneShot)
	{
		if (HasExclusivePresentation) return false;
		if (asset.CurrentPetView == null || string.IsNullOrEmpty(id)) return false;
		history.TryGetValue(id, out var avoid);
		var action = config.Catalog.Choose(id, avoid, asset.CurrentPetView.HasAnimation, n => UnityEngine.Random.Range(0, n));
		if (action == null) { Fail("No playable action: " + id); retryAt = Time.unscaledTime + 2f; return false; }
		var set = config.Catalog.Sets[id];
		if (!oneShot && action.loop && currentSet == id && state.CurrentActionId == action.id)
		{
			if (set.playbackPolicy == "TimedCarousel")
				baseHoldSeconds = UnityEngine.Random.Range(set.minHoldSec, set.maxHoldSec);
			return true;
		}
		CancelCurrent(); currentSet = id; temporary = oneShot; history[id] = action.id;
		if (!oneShot) state.BaseActionId = action.id;
		// Only base-set picks become the resting action reused by Restore.
		if (!oneShot && id == row?.baseSetId) { restingAction = action.id; restingSet = id; }
		if (set.playbackPolicy == "TimedCarousel")
			baseHoldSeconds = UnityEngine.Random.Range(set.minHoldSec, set.maxHoldSec);
		return PlayAction(action, oneShot, () =>
		{
			// Click feedback that allowed the jump restores to the base set rather than the
			// speaking set, keeping the pose in which clicks still count.
			bool preserveJumpFrame = oneShot && clickFeedback && clickFeedbackAllowsJump;
			temporary = false; currentSet = null; Restore(preserveJumpFrame);
		}, () => OnCycle(id));
	}
	/// <summary>
	/// Called at each loop boundary: it rotates while speaking for WhileSpeakingCarousel, or once
	/// the hold time has run out for TimedCarousel.
	/// </summary>
	void OnCycle(string id)
	{
		var set = config.Catalog.Sets[id];
		if ((set.playbackPolicy == "WhileSpeakingCarousel" && IsSpeaking) ||
			(set.playbackPolicy == "TimedCarousel" && baseHoldSeconds <= 0f))
			PlaySet(id, false);
	}
	/// <summary>
	/// Plays a one-shot action only when it belongs to the current model and its clip exists; false
	/// lets callers fall back to Restore.
	/// </summary>
	bool PlayTemporary(string id, Action finished)
	{
		if (HasExclusivePresentation) return false;
		if (string.IsNullOrEmpty(id) || !config.Catalog.Actions.TryGetValue(id, out var action) ||
			action.modelId != asset.CurrentPetId || !asset.CurrentPetView.HasAnimation(action.clipName)) return false;
		CancelCurrent(); temporary = true; return PlayAction(action, true, () => { temporary = false; finished(); });
	}
	/// <summary>
	/// Plays enter clip, then main clip (looping only when not once and the action loops), then
	/// exit clip, then finished. Each callback checks that the token, view and active state are
	/// unchanged. A result other than Completed clears temporary state and sets retryAt 0.1 s
	/// ahead, so Tick restores shortly.
	/// </summary>
	bool PlayAction(PetActionRow action, bool once, Action finished, Action cycle = null)
	{
		if (HasExclusivePresentation) return false;
		int token = ++state.PlaybackId; state.CurrentActionId = action.id; var view = asset.CurrentPetView;
		bool Valid() => IsActive && !HasExclusivePresentation && token == state.PlaybackId && view == asset.CurrentPetView;
		void Play(string clip, bool loop, Action done, Action boundary = null)
		{
			if (!Valid()) return;
			bool played = view.TryPlay(clip, loop, result =>
			{
				if (!Valid()) return;
				if (result == PetView.PlaybackResult.Completed) done?.Invoke();
				else { clickFeedback = false; temporary = false; currentSet = null; retryAt = Time.unscaledTime + 0.1f; }
			}, () => { if (Valid()) boundary?.Invoke(); });
			// The animation key is set even if the clip did not start; audio follows only started
			// clips.
			interaction.CurrentAnimationKey = clip;
			if (played) interactionAudio?.PlayAnimation(view, clip);
		}
		void Finish()
		{
			if (!string.IsNullOrEmpty(action.exitClipName) && view.HasAnimation(action.exitClipName)) Play(action.exitClipName, false, finished);
			else finished?.Invoke();
		}
		if (!string.IsNullOrEmpty(action.enterClipName) && view.HasAnimation(action.enterClipName))
			Play(action.enterClipName, false, () => Play(action.clipName, !once && action.loop, Finish, cycle));
		else Play(action.clipName, !once && action.loop, Finish, cycle);
		return true;
	}
	/// <summary>
	/// Does nothing while the jump runs. Otherwise bumping Generation and PlaybackId makes
	/// callbacks of earlier playback do nothing.
	/// </summary>
	void CancelCurrent()
	{
		if (state == null) return;
		if (HasExclusivePresentation) return;
		clickFeedback = false; clickFeedbackAllowsJump = false; ++state.Generation; ++state.PlaybackId;
		boundView?.CancelPlayback();
		temporary = false; currentSet = null; state.CurrentActionId = null; state.BaseActionId = null;
	}
	/// <summary>
	/// Logs only when the message changes, so repeated retries do not flood the log.
	/// </summary>
	void Fail(string error) { if (state.LastError != error) UnityEngine.Debug.LogWarning("[PetPresentation] " + error); state.LastError = error; }
	/// <summary>
	/// Any activity restarts idle timers and interrupts a running idle routine, found by its id
	/// prefix.
	/// </summary>
	public void NotifyPlayerActivity()
	{
		ResetIdleRoutines();
		if (IsActive && state.CurrentActionId != null && state.CurrentActionId.StartsWith("idle_routine/"))
		{
			CancelCurrent();
			Restore();
		}
	}
	void ResetIdleRoutines()
	{
		foreach (var routine in idleRoutines) routine.Elapsed = 0f;
	}
	void AccumulatePlayerInactivity(float delta)
	{
		// Dragging, an active voice call or running voice input counts as activity.
		if (interaction.IsDragging || this.GetSystem<AIRealtimeVoiceSystem>().IsCallActive ||
			this.GetSystem<AIChatSystem>().GetVoiceInputElapsedSeconds() > 0f)
		{
			ResetIdleRoutines();
			return;
		}
		foreach (var routine in idleRoutines)
			routine.Elapsed = Mathf.Min(routine.IntervalSeconds, routine.Elapsed + Mathf.Max(0f, delta));
	}
	/// <summary>
	/// Starts the first due routine whose three clips all exist; routines missing a clip stay due
	/// and are checked again each tick. The synthesized action id carries the prefix that
	/// NotifyPlayerActivity looks for.
	/// </summary>
	bool TickIdleRoutines(float delta)
	{
		if (HasExclusivePresentation || !HasJumpContext()) return false;
		foreach (var routine in idleRoutines)
		{
			if (routine.Elapsed < routine.IntervalSeconds) continue;
			var view = asset.CurrentPetView;
			if (!view.HasAnimation(routine.EnterClip) || !view.HasAnimation(routine.MainClip) ||
				!view.HasAnimation(routine.ExitClip)) continue;
			routine.Elapsed = 0f;
			CancelCurrent();
			temporary = true;
			return PlayAction(new PetActionRow
			{
				id = "idle_routine/" + routine.Id, modelId = asset.CurrentPetId,
				enterClipName = routine.EnterClip, clipName = routine.MainClip, exitClipName = routine.ExitClip,
				loop = false
			}, true, () => { temporary = false; Restore(); });
		}
		return false;
	}

	public bool HasExclusivePresentation => exclusiveJump != null;
	public string ExclusivePresentationPhase => exclusiveJump?.Phase.ToString();
	/// <summary>
	/// exclusiveJump is cleared before CancelCurrent, which would otherwise return early.
	/// </summary>
	public void CancelJumpInteraction()
	{
		jumpClicks.Clear();
		var jump = exclusiveJump;
		if (jump == null) return;
		exclusiveJump = null;
		state.ExclusiveState = null;
		jump.Cancel();
		CancelCurrent();
	}
	bool HasJumpContext() => IsActive && asset.IsLoaded && !interaction.IsDragging &&
		interaction.CurrentEdge == ScreenEdge.None && asset.CurrentPetView != null &&
		asset.CurrentPetInstance != null && asset.CurrentPetInstance.activeInHierarchy;
	/// <summary>
	/// The jump is allowed only from the listed idle and talk clips, or during click feedback that
	/// began while it was allowed.
	/// </summary>
	bool CanUseJumpEasterEgg()
	{
		if (!HasJumpContext()) return false;
		string current = asset.CurrentPetView.CurrentAnimationName;
		return current == "idle" || current == "idle2" || current == "idle3" ||
			current == "talk1" || current == "talk2" || (clickFeedback && clickFeedbackAllowsJump);
	}
	bool TryClickJumpEasterEgg(float now)
	{
		// While a jump runs, clicks are forwarded to it.
		if (exclusiveJump != null) { exclusiveJump.Click(); return true; }
		if (!CanUseJumpEasterEgg()) { jumpClicks.Clear(); return false; }
		if (!RegisterJumpClick(now)) return false;
		foreach (string clip in JumpClips) if (!asset.CurrentPetView.HasAnimation(clip)) return false;
		var camera = Camera.main;
		var renderer = asset.CurrentPetInstance.GetComponentInChildren<Renderer>();
		if (camera == null || !camera.orthographic || renderer == null || renderer.bounds.size.y <= 0f) return false;
		float finalHeight = renderer.bounds.size.y;
		float top = camera.transform.position.y + camera.orthographicSize;
		// Distance from the renderer top to the camera top, less a quarter of the height. Example:
		// camera y 0 and size 5 give top 5; a renderer 2 high with top 1 gives 5 - 1 - 0.5 = 3.5.
		float finalDistance = Mathf.Max(0f, top - renderer.bounds.max.y - finalHeight * 0.25f);
		CancelCurrent();
		interactionAudio?.Stop();
		exclusiveJump = new PetJumpEasterEggState(asset.CurrentPetView, asset.CurrentPetInstance.transform,
			finalHeight, finalDistance, clip => { state.CurrentActionId = "jump_easter_egg/" + clip; interaction.CurrentAnimationKey = clip; },
			clip => interactionAudio?.PlayAnimation(asset.CurrentPetView, clip),
			distance => interactionAudio?.BeginFall(asset.CurrentPetView, distance, camera.orthographicSize * 2f));
		state.ExclusiveState = "jump_easter_egg";
		exclusiveJump.Enter();
		return true;
	}
	/// <summary>
	/// A gap over 0.4 s restarts the streak, and clicks older than 1.5 s drop off. Clicks at 0,
	/// 0.2, and so on up to 1.4 s make eight inside the window and trigger; the streak is cleared
	/// on success.
	/// </summary>
	bool RegisterJumpClick(float now)
	{
		float last = float.NegativeInfinity;
		foreach (float value in jumpClicks) last = value;
		if (now - last > JumpClickGap) jumpClicks.Clear();
		while (jumpClicks.Count > 0 && now - jumpClicks.Peek() > JumpClickWindow) jumpClicks.Dequeue();
		jumpClicks.Enqueue(now);
		if (jumpClicks.Count < JumpTriggerClicks) return false;
		jumpClicks.Clear();
		return true;
	}
	bool TickExclusivePresentation(float delta, string model, string form, string businessState)
	{
		if (exclusiveJump == null) return false;
		// Losing the jump context, swapping the view or changing the model ends the jump and lets
		// normal ticking resume.
		if (!HasJumpContext() || exclusiveJump.View != asset.CurrentPetView || model != appliedModel)
		{
			CancelJumpInteraction();
			return false;
		}
		// Keeping speaking current stops a spurious speaking-change branch once the jump ends.
		speaking = IsSpeaking;
		exclusiveJump.Tick(delta);
		if (exclusiveJump.Result == PetJumpEasterEggState.Outcome.Running) return true;
		exclusiveJump = null; state.ExclusiveState = null; CancelCurrent();
		// After the jump ends, the row and its applied fields are set here and restored directly,
		// so the main tick does not re-apply them with exit or enter transitions.
		row = config.Catalog.Resolve(model, businessState, Context());
		appliedModel = model; appliedState = businessState; appliedContext = Context(); revision = config.Revision;
		state.ContextKey = appliedContext; state.CurrentFormKey = form;
		restingAction = null; restingSet = null;
		Restore();
		return true;
	}
}

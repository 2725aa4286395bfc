/*
 * Drives client startup as a state machine whose states share one LaunchFlowContext.
 * StartLaunchCommand asks LaunchFlowSystem to reset the context and start at Boot. Each state's
 * OnEnter publishes its stage and progress through the context, then hands over with Next or Fail.
 * The path runs Boot, EnvCheck, ConfigLoad, ServerConnect, CodeHotUpdatePrepare and AccountCheck,
 * then, once a logged-in session event arrives, HotUpdatePrepare and EnterGame; logout or token
 * expiry sends EnterGame back to AccountCheck. Fail stores the message on LaunchModel and moves to
 * Failed. ConfigLoad and AccountCheck bump counters in OnExit so late callbacks from a state
 * already left are ignored.
 */
#pragma warning disable CS8632
using System;
using Miss;
using QFramework;
using QFramework.Example;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Routes a launch request through the architecture's command path to LaunchFlowSystem.StartLaunch
/// and holds no state of its own.
/// </summary>
public class StartLaunchCommand : AbstractCommand
{
    protected override void OnExecute()
    {
        this.GetSystem<LaunchFlowSystem>().StartLaunch();
    }
}

public class LaunchFlowSystem : AbstractSystem
{
    /// <summary>
    /// State machine keyed by LaunchState; every registered state receives this same instance so it
    /// can change state itself.
    /// </summary>
    private FSM<LaunchState> mFSM;
    /// <summary>
    /// Single context shared by all nine states; it carries the models and the logout flag between
    /// them.
    /// </summary>
    private LaunchFlowContext mContext;

    protected override void OnInit()
    {
        // Models are fetched once here, so the context keeps the same LaunchModel and SettingModel
        // instances from then on.
        mContext = new LaunchFlowContext(this.GetModel<LaunchModel>(), this.GetModel<SettingModel>());
        mFSM = new FSM<LaunchState>();

        // Each state object is created once with the same FSM and context, so its private counters
        // and flags persist across repeated visits, such as EnterGame returning to AccountCheck.
        mFSM.AddState(LaunchState.Boot, new BootLaunchState(mFSM, mContext));
        mFSM.AddState(LaunchState.EnvCheck, new EnvCheckLaunchState(mFSM, mContext));
        mFSM.AddState(LaunchState.ConfigLoad, new ConfigLoadLaunchState(mFSM, mContext));
        mFSM.AddState(LaunchState.ServerConnect, new ServerConnectLaunchState(mFSM, mContext));
        mFSM.AddState(LaunchState.CodeHotUpdatePrepare, new CodeHotUpdatePrepareLaunchState(mFSM, mContext));
        mFSM.AddState(LaunchState.HotUpdatePrepare, new HotUpdatePrepareLaunchState(mFSM, mContext));
        mFSM.AddState(LaunchState.AccountCheck, new AccountCheckLaunchState(mFSM, mContext));
        mFSM.AddState(LaunchState.EnterGame, new EnterGameLaunchState(mFSM, mContext));
        mFSM.AddState(LaunchState.Failed, new FailedLaunchState(mFSM, mContext));
    }

    public void StartLaunch()
    {
        // Reset comes first so a repeated launch starts with no error, zero progress, state None
        // and the logout flag cleared; Boot's OnEnter then chains synchronously into the following
        // stages.
        mContext.Reset();
        mFSM.StartState(LaunchState.Boot);
    }
}

public class LaunchModel : AbstractModel
{
    /// <summary>
    /// Bindable values for observers; they start as None, 0 and empty and are rewritten only
    /// through LaunchFlowContext's Enter, Fail and Reset.
    /// </summary>
    public readonly BindableProperty<LaunchState> CurrentState = new BindableProperty<LaunchState>(LaunchState.None);
    public readonly BindableProperty<float> Progress = new BindableProperty<float>(0f);
    public readonly BindableProperty<string> ErrorMessage = new BindableProperty<string>(string.Empty);

    protected override void OnInit()
    {
    }
}

public class LaunchFlowContext
{
    public LaunchFlowContext(LaunchModel launchModel, SettingModel settingModel)
    {
        LaunchModel = launchModel;
        SettingModel = settingModel;
    }

    public LaunchModel LaunchModel { get; }
    public SettingModel SettingModel { get; }
    /// <summary>
    /// Set when EnterGame sees a logout, so the next AccountCheck can skip reopening server
    /// selection; cleared by Reset or by the first consume.
    /// </summary>
    public bool IsReturningToAccountCheckFromLogout { get; private set; }

    public void Reset()
    {
        LaunchModel.ErrorMessage.Value = string.Empty;
        LaunchModel.Progress.Value = 0f;
        LaunchModel.CurrentState.Value = LaunchState.None;
        IsReturningToAccountCheckFromLogout = false;
    }

    public void MarkReturningToAccountCheckFromLogout()
    {
        IsReturningToAccountCheckFromLogout = true;
    }

    /// <summary>
    /// Reads and clears the flag in one step, so it returns true at most once per mark: mark then
    /// consume gives true, and a second consume gives false.
    /// </summary>
    public bool ConsumeReturnToAccountCheckFromLogout()
    {
        if (!IsReturningToAccountCheckFromLogout)
        {
            return false;
        }

        IsReturningToAccountCheckFromLogout = false;
        return true;
    }

    /// <summary>
    /// Publishes the state and progress on LaunchModel and writes a diagnostic line with the stage
    /// name.
    /// </summary>
    public void Enter(LaunchState state, float progress, string log)
    {
        LaunchModel.CurrentState.Value = state;
        LaunchModel.Progress.Value = progress;
        LogUtilits.LogDiagnostic($"[Launch] stage={state}");
    }

    /// <summary>
    /// The error is stored before the state change, because FailedLaunchState.OnEnter reads
    /// ErrorMessage to log it.
    /// </summary>
    public void Fail(FSM<LaunchState> fsm, string error)
    {
        LaunchModel.ErrorMessage.Value = error;
        fsm.ChangeState(LaunchState.Failed);
    }
}

/// <summary>
/// Gives each launch state short helpers over its FSM and shared context, so states report
/// progress, transitions and failures through one place.
/// </summary>
public abstract class LaunchStateBase : AbstractState<LaunchState, LaunchFlowContext>
{
    protected LaunchStateBase(FSM<LaunchState> fsm, LaunchFlowContext owner) : base(fsm, owner)
    {
    }

    protected void Enter(LaunchState state, float progress, string log)
    {
        mOwner.Enter(state, progress, log);
    }

    /// <summary>
    /// Several states call this from inside OnEnter, so transitions nest: Boot's OnEnter is still
    /// on the stack while EnvCheck and ConfigLoad enter.
    /// </summary>
    protected void Next(LaunchState nextState)
    {
        mFSM.ChangeState(nextState);
    }

    protected void Fail(string error)
    {
        mOwner.Fail(mFSM, error);
    }
}

public class BootLaunchState : LaunchStateBase
{
    public BootLaunchState(FSM<LaunchState> fsm, LaunchFlowContext owner) : base(fsm, owner)
    {
    }

    /// <summary>
    /// Boot, EnvCheck and ServerConnect only publish progress and move straight on to the next
    /// stage.
    /// </summary>
    protected override void OnEnter()
    {
        Enter(LaunchState.Boot, 0.1f, "[Launch] 启动");
        Next(LaunchState.EnvCheck);
    }
}

public class EnvCheckLaunchState : LaunchStateBase
{
    public EnvCheckLaunchState(FSM<LaunchState> fsm, LaunchFlowContext owner) : base(fsm, owner)
    {
    }

    protected override void OnEnter()
    {
        Enter(LaunchState.EnvCheck, 0.25f, "[Launch] 网络环境检查");
        Next(LaunchState.ConfigLoad);
    }
}

public class ConfigLoadLaunchState : LaunchStateBase
{
    /// <summary>
    /// Incremented on every entry and every exit; the code after the font await acts only if the
    /// value it captured still matches, meaning the state was neither left nor re-entered in
    /// between.
    /// </summary>
    private int entryVersion;

    public ConfigLoadLaunchState(FSM<LaunchState> fsm, LaunchFlowContext owner) : base(fsm, owner)
    {
    }

    protected override async void OnEnter()
    {
        Enter(LaunchState.ConfigLoad, 0.45f, "[Launch] 加载配置");
        // Example: the first entry makes entryVersion 1; if the state is left while fonts load,
        // OnExit makes it 2, so the resumed code sees 1 != 2 and does nothing.
        int version = ++entryVersion;
        try
        {
            // The table loads run synchronously before the await, so a throw from any of them goes
            // straight to the catch and fails the launch.
            LoadConfig();
            var fontsOk = await Architecture<GameApp>.Interface.GetSystem<LanguageSystem>().RestoreLocalFonts();
            if (version != entryVersion)
            {
                return;
            }

            // A false font result is handled apart from exceptions and gets its own failure
            // message.
            if (!fontsOk)
            {
                Fail("字体资源准备失败，请检查资源包。");
                return;
            }

            Next(LaunchState.ServerConnect);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
            // Exceptions are always logged, but Fail runs only while this entry is current, so an
            // error surfacing after the state was left cannot push the FSM into Failed.
            if (version == entryVersion)
            {
                Fail("启动配置加载失败，请检查客户端日志。");
            }
        }
    }

    protected override void OnExit()
    {
        entryVersion++;
    }

    /// <summary>
    /// Loads eight configuration tables in a fixed order; an exception stops the remaining loads.
    /// </summary>
    private void LoadConfig()
    {
        Architecture<GameApp>.Interface.GetSystem<LanguageCfgSystem>().LoadTab();
        Architecture<GameApp>.Interface.GetSystem<PetModelCfgSystem>().LoadTab();
        Architecture<GameApp>.Interface.GetSystem<PetPresentationConfigSystem>().LoadTab();
        Architecture<GameApp>.Interface.GetSystem<PetAnimationCfgSystem>().LoadTab();
        Architecture<GameApp>.Interface.GetSystem<PetTravelAnimationCfgSystem>().LoadTab();
        Architecture<GameApp>.Interface.GetSystem<PetInteractionPolicySystem>().LoadTab();
        Architecture<GameApp>.Interface.GetSystem<PetBubbleLineCfgSystem>().LoadTab();
        Architecture<GameApp>.Interface.GetModel<AIBackendConfigModel>().LoadTab();
    }
}

public class ServerConnectLaunchState : LaunchStateBase
{
    public ServerConnectLaunchState(FSM<LaunchState> fsm, LaunchFlowContext owner) : base(fsm, owner)
    {
    }

    protected override void OnEnter()
    {
        Enter(LaunchState.ServerConnect, 0.7f, "[Launch] 检查服务器连接");
        Next(LaunchState.CodeHotUpdatePrepare);
    }
}

public class CodeHotUpdatePrepareLaunchState : LaunchStateBase
{
    public CodeHotUpdatePrepareLaunchState(FSM<LaunchState> fsm, LaunchFlowContext owner) : base(fsm, owner)
    {
    }

    protected override void OnEnter()
    {
        // This stage waits on OfficialWebHotUpdateSystem: on success it continues to AccountCheck,
        // skipping HotUpdatePrepare, and the error callback goes to Fail with the string it
        // receives.
        Enter(LaunchState.CodeHotUpdatePrepare, 0.75f, "[Launch] Code hot update completed");
        Architecture<GameApp>.Interface.GetSystem<OfficialWebHotUpdateSystem>().Run(() => Next(LaunchState.AccountCheck), Fail);
    }
}

public class HotUpdatePrepareLaunchState : LaunchStateBase
{
    /// <summary>
    /// Panel and model are kept so warmup state events can redraw the panel; mPanel is nulled on
    /// close so later events stop drawing.
    /// </summary>
    private UIPanelRemoteWarmup mPanel;
    private LaunchRemoteWarmupModel mWarmupModel;

    public HotUpdatePrepareLaunchState(FSM<LaunchState> fsm, LaunchFlowContext owner) : base(fsm, owner)
    {
    }

    protected override void OnEnter()
    {
        Enter(LaunchState.HotUpdatePrepare, 0.95f, "[Launch] 资源预热");
        mWarmupModel = Architecture<GameApp>.Interface.GetModel<LaunchRemoteWarmupModel>();
        mPanel = UIKit.OpenPanel<UIPanelRemoteWarmup>();
        // The handler is registered before RefreshPanel and the warmup run, so no state change
        // from the run is missed; OnExit removes it.
        Architecture<GameApp>.Interface.RegisterEvent<LaunchRemoteWarmupStateChangedEvent>(OnWarmupStateChanged);
        RefreshPanel();
        RunRemoteWarmupThenEnterGame();
    }

    private void RunRemoteWarmupThenEnterGame()
    {
        // Both outcomes close the panel first. Success enters the game directly, while failure
        // ignores its argument and shows a popup in which only the confirm action advances to
        // EnterGame.
        Architecture<GameApp>.Interface.GetSystem<LaunchRemoteWarmupSystem>().RunWarmup(() =>
        {
            CloseWarmupPanel();
            Next(LaunchState.EnterGame);
        }, _ =>
        {
            CloseWarmupPanel();
            UIPopUpConfirmCancel.Open(
                BuildWarmupFailurePopupMessage(),
                () => Next(LaunchState.EnterGame),
                null);
        });
    }

    protected override void OnExit()
    {
        Architecture<GameApp>.Interface.UnRegisterEvent<LaunchRemoteWarmupStateChangedEvent>(OnWarmupStateChanged);
    }

    private void OnWarmupStateChanged(LaunchRemoteWarmupStateChangedEvent e)
    {
        RefreshPanel();
    }

    private void RefreshPanel()
    {
        // Guards against events that arrive before OnEnter has fetched the model; after
        // CloseWarmupPanel the null mPanel also turns this into a no-op.
        if (mWarmupModel == null)
        {
            return;
        }

        mPanel?.ApplyViewState(mWarmupModel.CreateViewState());
    }

    private void CloseWarmupPanel()
    {
        // Checks UIKit for an open panel rather than mPanel, so closing is skipped when no such
        // panel exists.
        if (UIKit.GetPanel<UIPanelRemoteWarmup>() != null)
        {
            UIKit.ClosePanel<UIPanelRemoteWarmup>();
        }
        mPanel = null;
    }

    private static string BuildWarmupFailurePopupMessage()
    {
        return LanKit.GetLan("warmup.failed", "启动资源预加载失败\n将直接进入游戏");
    }
}

public class EnterGameLaunchState : LaunchStateBase
{
    /// <summary>
    /// Prevents starting the authenticated systems twice; it is set on entry and cleared only by
    /// ExitAuthenticatedGame.
    /// </summary>
    private bool mHasEnteredAuthenticatedGame;

    public EnterGameLaunchState(FSM<LaunchState> fsm, LaunchFlowContext owner) : base(fsm, owner)
    {
    }

    protected override void OnEnter()
    {
        Enter(LaunchState.EnterGame, 1f, "[Launch] 进入主游戏");
        // Both handlers leave this state for AccountCheck after teardown; OnExit removes them.
        Architecture<GameApp>.Interface.RegisterEvent<AccountTokenExpiredEvent>(OnAccountTokenExpired);
        Architecture<GameApp>.Interface.RegisterEvent<AccountSessionChangedEvent>(OnAccountSessionChanged);
        EnterAuthenticatedGame();
    }

    protected override void OnExit()
    {
        Architecture<GameApp>.Interface.UnRegisterEvent<AccountTokenExpiredEvent>(OnAccountTokenExpired);
        Architecture<GameApp>.Interface.UnRegisterEvent<AccountSessionChangedEvent>(OnAccountSessionChanged);
    }

    private void EnterAuthenticatedGame()
    {
        if (mHasEnteredAuthenticatedGame)
        {
            return;
        }

        mHasEnteredAuthenticatedGame = true;

        // Start-up order: keep the pet window on top, start chat, show the character, request
        // bootstrap data, load the wallpaper and skill libraries, start AI work and wake word,
        // then load the pet UI.
        Architecture<GameApp>.Interface.GetModel<PetRuntimeModel>().IsTopmost.Value = true;
        Architecture<GameApp>.Interface.GetSystem<AIChatSystem>().InitializePersistentTextChat();
        Architecture<GameApp>.Interface.GetSystem<PetPresentationSystem>().StartCharacter(null);
        Architecture<GameApp>.Interface.GetSystem<ClientBootstrapSystem>().RequestBootstrap(false);
        Architecture<GameApp>.Interface.GetSystem<WallpaperLibrarySystem>().LoadOverviewAfterLogin();
        Architecture<GameApp>.Interface.GetSystem<SkillLibrarySystem>().LoadSkillsAfterLogin();
        Architecture<GameApp>.Interface.GetSystem<AIOrchestratorSystem>().StartWork();
        Architecture<GameApp>.Interface.GetSystem<AIWakeWordSystem>().StartWork();
        Architecture<GameApp>.Interface.GetSystem<PetLoadSystem>().LoadAuthenticatedPetUI();
        // The main panel opens and the window is activated only while the Main guide topic has not
        // been seen.
        if (!Architecture<GameApp>.Interface.GetSystem<LocalGuideSystem>().HasSeen(GuideTopic.Main))
        {
            OpenMainPanel();
            Architecture<GameApp>.Interface.GetSystem<PetWindowSystem>().ActivateWindow();
        }
    }

    /// <summary>
    /// Undoes the session built by EnterAuthenticatedGame: session data, AI work, chat, pomodoro
    /// data, pet UI and current pet, main window and login entry. It clears the flag so a later
    /// entry starts everything again.
    /// </summary>
    private void ExitAuthenticatedGame()
    {
        mHasEnteredAuthenticatedGame = false;
        Architecture<GameApp>.Interface.GetModel<PetBehaviorRuntimeModel>()?.ResetSession();
        Architecture<GameApp>.Interface.GetSystem<ClientBootstrapSystem>().ResetSession();
        Architecture<GameApp>.Interface.GetSystem<WallpaperLibrarySystem>().ResetSession();
        Architecture<GameApp>.Interface.GetSystem<SkillLibrarySystem>().ResetSession();
        Architecture<GameApp>.Interface.GetSystem<AIOrchestratorSystem>().StopWork();
        Architecture<GameApp>.Interface.GetSystem<AIWakeWordSystem>().StopWork("exit_authenticated_game");
        Architecture<GameApp>.Interface.GetSystem<AIChatSystem>().DisconnectTextChat();
        UIPomodoroPanel.ClearSessionData();
        Architecture<GameApp>.Interface.GetModel<PomodoroAudioPresetModel>()?.ResetSession();
        Architecture<GameApp>.Interface.GetSystem<PetLoadSystem>().UnloadAuthenticatedPetUI();
        Architecture<GameApp>.Interface.GetSystem<PetLoadSystem>().UnloadCurrentPet();
        UIKit.GetPanel<UIMainNew>()?.CloseWindowImmediately();
        LaunchLoginEntry.Close();
    }

    private void OnAccountSessionChanged(AccountSessionChangedEvent e)
    {
        if (e.IsLoggedIn)
        {
            return;
        }

        // Teardown runs before Next, and the logout mark tells AccountCheck to reuse the active
        // server instead of opening server selection.
        ExitAuthenticatedGame();
        mOwner.MarkReturningToAccountCheckFromLogout();
        Next(LaunchState.AccountCheck);
    }

    private void OnAccountTokenExpired(AccountTokenExpiredEvent e)
    {
        // No logout mark is set here, so AccountCheck behaves as on first launch and may open
        // server selection again.
        ExitAuthenticatedGame();
        Next(LaunchState.AccountCheck);
    }

    private void OpenMainPanel()
    {
        UIMainNew.OpenMain(null);
    }
}

public class AccountCheckLaunchState : LaunchStateBase
{
    /// <summary>
    /// Generation counter for auto-login; each attempt and each exit increment it, and callbacks
    /// carrying an older value are dropped.
    /// </summary>
    private int mAutoLoginAttempt;

    public AccountCheckLaunchState(FSM<LaunchState> fsm, LaunchFlowContext owner) : base(fsm, owner)
    {
    }

    protected override void OnEnter()
    {
        Enter(LaunchState.AccountCheck, 0.85f, "[Launch] 检查账号登录状态");
        // Topmost follows NativeUIKitWindow.Requested here, whereas EnterGame later forces it to
        // true.
        Architecture<GameApp>.Interface.GetModel<PetRuntimeModel>().IsTopmost.Value = NativeUIKitWindow.Requested;
        Architecture<GameApp>.Interface.GetSystem<PetLoadSystem>().LoadPetShellUI();
        InitCameraAndCanvas();
        // The move to HotUpdatePrepare happens only through this handler on a logged-in session
        // event; none of the login callbacks below call Next.
        Architecture<GameApp>.Interface.RegisterEvent<AccountSessionChangedEvent>(OnAccountSessionChanged);
        SelectServerIfNeededThenContinue();
    }

    protected override void OnExit()
    {
        // Bumping the counter invalidates any in-flight auto-login callback or retry popup left
        // from this visit.
        mAutoLoginAttempt++;
        UIKit.ClosePanel<UITipsAutoLogging>();
        Architecture<GameApp>.Interface.UnRegisterEvent<AccountSessionChangedEvent>(OnAccountSessionChanged);
    }

    private void OnAccountSessionChanged(AccountSessionChangedEvent e)
    {
        if (!e.IsLoggedIn)
        {
            return;
        }

        // Closing the selection panel and the login entry here covers a login reached by either
        // path before warmup starts.
        UIKit.ClosePanel<UIServerSelection>();
        LaunchLoginEntry.Close();
        Next(LaunchState.HotUpdatePrepare);
    }

    /// <summary>
    /// Cases in order: a missing model or a non-blank configuration error shows an error popup.
    /// When selection is required, a return from logout skips the panel but still needs an active
    /// server; otherwise the selection panel opens and its callback continues. Without required
    /// selection, an active server is needed.
    /// </summary>
    private void SelectServerIfNeededThenContinue()
    {
        var model = Architecture<GameApp>.Interface.GetModel<AIBackendConfigModel>();
        if (model == null)
        {
            ShowEndpointConfigurationError("AI 后台配置尚未初始化。");
            return;
        }

        if (!string.IsNullOrWhiteSpace(model.EndpointConfigurationError))
        {
            ShowEndpointConfigurationError(model.EndpointConfigurationError);
            return;
        }

        var launchEnvironment = model?.LaunchEnvironment;
        if (launchEnvironment != null && launchEnvironment.RequiresServerSelection)
        {
            // Consuming clears the flag, so only the first AccountCheck after a logout takes this
            // path.
            if (mOwner.ConsumeReturnToAccountCheckFromLogout())
            {
                if (!model.HasActiveServer)
                {
                    ShowEndpointConfigurationError("测试模式尚未选择有效服务器。");
                    return;
                }

                ContinueLoginFlow();
                return;
            }

            UIKit.OpenPanel<UIServerSelection>(new UIServerSelectionData
            {
                OnSelected = _ => ContinueLoginFlow()
            });
            return;
        }

        if (!model.HasActiveServer)
        {
            ShowEndpointConfigurationError("未能应用配置的启动服务器。");
            return;
        }

        ContinueLoginFlow();
    }

    /// <summary>
    /// Logs the error and shows it in a single-button popup; nothing after this continues toward
    /// login.
    /// </summary>
    private static void ShowEndpointConfigurationError(string error)
    {
        const string adminCode = "服务器配置错误";
        var message = $"{adminCode}\n{error}";
        LogUtilits.LogError($"[Launch] {message}");
        UIPopUpSingleBtn.Open(message);
    }

    private void ContinueLoginFlow()
    {
        Architecture<GameApp>.Interface.GetSystem<LanguageSystem>().InitializeRemote();
        // Auto-login stays off unless the stored setting enables it; a missing storage utility
        // also yields false.
        var autoLoginEnabled = Architecture<GameApp>.Interface.GetUtility<ISettingStorage>()?.Load("Account_AutoLoginEnabled", false) ?? false;
        if (autoLoginEnabled)
        {
            StartAutoLoginIfPossible();
            return;
        }

        OpenLoginPanel();
    }

    /// <summary>
    /// Without a session model or any token it falls back to the login panel; otherwise it starts
    /// an attempt whose callbacks act only if no newer attempt or exit has happened since.
    /// </summary>
    private bool StartAutoLoginIfPossible()
    {
        var session = Architecture<GameApp>.Interface.GetModel<AccountSessionModel>();
        if (session == null || (!session.HasAccessToken && !session.HasRefreshToken))
        {
            OpenLoginPanel();
            return false;
        }

        // Example: the first attempt captures 1; choosing retry starts attempt 2, so a late
        // callback from attempt 1 sees 1 != 2 and returns.
        var attempt = ++mAutoLoginAttempt;
        UIKit.OpenPanel<UITipsAutoLogging>();
        Architecture<GameApp>.Interface.GetSystem<AccountAuthSystem>().AutoLogin(
            response =>
            {
                if (attempt != mAutoLoginAttempt)
                {
                    return;
                }

                UIKit.ClosePanel<UITipsAutoLogging>();
                // A null response or a non-success code sends the user to manual login with a
                // notice; a success response does nothing more here and relies on the session
                // event.
                if (response == null || !BackendResponseCode.IsSuccess(response.code))
                {
                    LogUtilits.LogError("[Launch] 自动登录校验未成功，进入登录界面。");
                    OpenLoginPanel();
                    UIPopUpSingleBtn.Open("自动登录未完成，请检查网络后重试或手动登录。");
                    return;
                }
            },
            error =>
            {
                if (attempt != mAutoLoginAttempt)
                {
                    return;
                }

                UIKit.ClosePanel<UITipsAutoLogging>();
                // While tokens remain, the user chooses retry or manual login; both buttons
                // recheck the attempt, so a popup that outlives the state does nothing.
                if (session.HasAccessToken || session.HasRefreshToken)
                {
                    UIPopUpConfirmCancel.Open(
                        error,
                        () =>
                        {
                            if (attempt == mAutoLoginAttempt)
                            {
                                StartAutoLoginIfPossible();
                            }
                        },
                        () =>
                        {
                            if (attempt == mAutoLoginAttempt)
                            {
                                OpenLoginPanel();
                            }
                        },
                        confirmText: "重试",
                        cancelText: "手动登录");
                    return;
                }

                // With no tokens left the session cannot be renewed, so only manual login is
                // offered.
                OpenLoginPanel();
                UIPopUpSingleBtn.Open("登录已失效，请重新登录。");
            });
        return true;
    }

    private void OpenLoginPanel()
    {
        LaunchLoginEntry.Open();
    }

    private static void InitCameraAndCanvas()
    {
        var mainCamera = Camera.main;
        var uiCamera = UIRoot.Instance != null ? UIRoot.Instance.UICamera : null;
        var canvas = UIRoot.Instance != null ? UIRoot.Instance.Canvas : null;
        // A missing main camera, UI camera or canvas leaves the scene untouched; a successful
        // native window setup also skips the URP setup below.
        if (mainCamera == null || uiCamera == null || canvas == null)
        {
            return;
        }

        if (NativeUIKitWindow.TryInitialize(mainCamera, UIRoot.Instance))
        {
            return;
        }

        // Fallback layering: the UI camera becomes the URP base camera clearing to transparent
        // black, and the main camera is stacked on it as an overlay.
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        uiCamera.gameObject.SetActive(true);
        canvas.worldCamera = uiCamera;

        var uiCameraData = uiCamera.GetUniversalAdditionalCameraData();
        uiCameraData.renderType = CameraRenderType.Base;
        uiCamera.clearFlags = CameraClearFlags.SolidColor;
        uiCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        uiCamera.depth = 0f;

        var mainCameraData = mainCamera.GetUniversalAdditionalCameraData();
        mainCameraData.renderType = CameraRenderType.Overlay;
        mainCamera.depth = 10f;

        // AccountCheck can be entered again after logout or token expiry, so this check keeps the
        // main camera from being added to the stack twice.
        if (!uiCameraData.cameraStack.Contains(mainCamera))
        {
            uiCameraData.cameraStack.Add(mainCamera);
        }
    }
}

public class FailedLaunchState : LaunchStateBase
{
    public FailedLaunchState(FSM<LaunchState> fsm, LaunchFlowContext owner) : base(fsm, owner)
    {
    }

    /// <summary>
    /// Sets progress to 1 and logs the error that Fail stored; it starts no further transition.
    /// </summary>
    protected override void OnEnter()
    {
        Enter(LaunchState.Failed, 1f, "[Launch] Failed");
        LogUtilits.LogError(mOwner.LaunchModel.ErrorMessage.Value);
    }
}

/*
 * Drives the pet's pop-up context menu. It places the menu at a cursor or tray-click position,
 * keeps its switches and check marks in step with runtime, setting, session and companion-mode
 * state, and turns clicks into commands or system calls. Start wires the buttons and model
 * bindings once, and OnDestroy removes the listeners and tray subscription it can reach. The
 * scale, language and state sub-menus open one at a time: ToggleSubMenu closes all before opening
 * one, a left click outside closes them in LateUpdate, and hiding the menu closes them after the
 * fade. Opening the main window either reuses a loaded panel or starts a single load coroutine,
 * and mTrayMenuPopupActive makes sure a tray popup session is ended once.
 */
#define OBVITRO_ERROR_LOG
using DG.Tweening;
using Miss;
using QFramework.Example;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{   
    /// <summary>
    /// Implementing IController lets GetSystem, GetModel, SendCommand and RegisterEvent resolve
    /// through GetArchitecture, so all of them reach the GameApp architecture.
    /// </summary>
    public class PetUIMenuController : ViewController, IController
    {
        // 打开主面板任务（为 true 表示正在加载，避免重复入栈）
        private bool mMainPanelOpening;
        // 等待加载完成后要执行的页面
        private MainWindowEntry mPendingMainPanelPage;
        // 打开主面板的协程
        private Coroutine mOpenMainPanelCoroutine;
        // 托盘右键菜单弹出状态
        private bool mTrayMenuPopupActive;
        /// <summary>
        /// 默认宠物菜单控制器（仅当 MonoBehaviour 场景对象存在时使用）
        /// </summary>
        public static PetUIMenuController Default
        {
            // Found lazily with a scene-wide search. Until an instance exists, every access
            // searches again and returns null. Because a destroyed Unity object compares equal to
            // null, the search also runs again after the cached instance is destroyed.
            get
            {
                if (mDefault == null)
                {
                    // 查找场景中是否有挂载PetUIMenuController的对象
                    mDefault = GameObject.FindObjectOfType<PetUIMenuController>();
                }
                return mDefault;
            }
        }
        private static PetUIMenuController mDefault;

        #region PROPERTIES
        /// <summary>
        /// Root of the whole menu. Its activeSelf is what ToggleUIPetMenu and LateUpdate treat as
        /// "menu open", and the hide callback sets it false.
        /// </summary>
        public GameObject UIPetMenu;
        /// <summary>
        /// 打开主面板按钮
        /// </summary>
        public Button BtnMainPanel;
        /// <summary>
        /// 打开聊天面板按钮
        /// </summary>
        public Button BtnChat;
        /// <summary>
        /// 宠物状态收纳按钮
        /// </summary>
        public Button BtnState;
        /// <summary>
        /// 调整宠物大小按钮
        /// </summary>
        public Button BtnSetScale;
        /// <summary>
        /// 设置置顶按钮
        /// </summary>
        public Button BtnSetPin;
        /// <summary>
        /// 置顶启用状态背景图
        /// </summary>
        public Image ImgBgTopMostOn;
        /// <summary>
        /// 置顶关闭状态背景图
        /// </summary>
        public Image ImgBgTopMostOff;
        /// <summary>
        /// 切换图标
        /// </summary>
        public Image ImgTopMostCheckmark;
        /// <summary>
        /// 宠物语种切换按钮
        /// </summary>
        public Button BtnPetLanguage;
        /// <summary>
        /// 打开设置按钮
        /// </summary>
        public Button BtnSetting;
        /// <summary>
        /// 关闭/退出程序按钮
        /// </summary>
        public Button BtnExit;

        /// <summary>
        /// 宠物缩放收纳块
        /// </summary>
        public RectTransform SubMenuScale;
        /// <summary>
        /// 切换宠物大小滑块
        /// </summary>
        public Slider SliderScale;

        /// <summary>
        /// 宠物语种收纳块
        /// </summary>
        public Image SubMenuPetLanguage;
        /// <summary>
        /// 切换中文
        /// </summary>
        public Button BtnPetLanguageCN;
        /// <summary>
        /// 选择了CN后的打勾图片
        /// </summary>
        public Image ImgSelectLanguageCN;
        /// <summary>
        /// 切换英文
        /// </summary>
        public Button BtnPetLanguageEn;
        /// <summary>
        /// 选择了EN后的打勾图片
        /// </summary>
        public Image ImgSelectLanguageEN;

        /// <summary>
        /// 宠物状态收纳块
        /// </summary>
        public Image SubMenuPetState;

        /// <summary>
        /// 切换常态陪伴模式
        /// </summary>
        public Button BtnPetStateNormal;

        /// <summary>
        /// 选择了陪伴模式CN后的打勾图片
        /// </summary>
        public Image ImgSelectStateNormal;

        /// <summary>
        /// 切换勿扰模式
        /// </summary>
        public Button BtnPetStateBusy;
        /// <summary>
        /// 选择了勿扰模式后的打勾图片
        /// </summary>
        public Image ImgSelecBusy;
        /// <summary>
        /// 切换重客户交互模式
        /// </summary>
        public Button BtnPetStateInteract;
        /// <summary>
        /// 选择了交互模式后的打勾图片
        /// </summary>
        public Image ImgSelectInteract;


        /// <summary>
        /// Show and hide effect for the menu. Start hides it immediately and ShowUIPetMenu plays
        /// the show. HideUIPetMenu passes a completion callback that deactivates the menu, and
        /// ToggleUIPetMenu reads IsHiding to decide what a click does.
        /// </summary>
        [SerializeField]
        private UISlideFadeEffect mVisibilityEffect;

        /// <summary>
        /// These delegates are kept in fields so OnDestroy can pass the same instances to
        /// RemoveListener. An inline lambda would create a new delegate that matches none of the
        /// registered ones.
        /// </summary>
        private UnityAction mClickCompanionModeDaily;
        private UnityAction mClickCompanionModeDnd;
        private UnityAction mClickCompanionModePlay;
        #endregion


        /// <summary>
        /// Page the main window should show once it is visible. Settings makes
        /// OpenRequestedMainView also call OpenSettings, while Main adds nothing after showing the
        /// panel.
        /// </summary>
        private enum MainWindowEntry
        {
            Main,
            Settings
        }

        // 启动
        private void Start()
        {
            // 绑定
            DesktopUiScaleBinding.Attach(this, 0.5f);
            // 关闭所有子菜单
            CloseAllSubMenus();
            // 隐藏菜单界面
            mVisibilityEffect.HideImmediate();
            // 注册右键菜单事件
            this.GetSystem<PetWindowSystem>().TrayIconRightClicked += OnTrayIconRightClicked;
            // Any account session change re-runs RefreshAuthRestrictedControls, so the buttons
            // that need a login appear or disappear while the menu exists.
            this.RegisterEvent<AccountSessionChangedEvent>(OnAccountSessionChanged)
                .UnRegisterWhenGameObjectDestroyed(gameObject);
            #region UI事件定义
            // 注册打开主面板事件
            BtnMainPanel.onClick.AddListener(() => OnBtnClickOpenMainPanelPage(MainWindowEntry.Main));
            BtnSetting.onClick.AddListener(() => OnBtnClickOpenMainPanelPage(MainWindowEntry.Settings));
            // 退出事件
            BtnExit.onClick.AddListener(() => this.GetSystem<PetWindowSystem>().RequestQuitApplication());
            // 设置宠物大小的事件
            BtnSetScale.onClick.AddListener(OnBtnClickPetScale);
            // A slider change sends a scale command. The model's change then comes back through
            // UpdatePetScaleSlider, which sets the value without notify, so this listener does not
            // fire a second time.
            SliderScale.onValueChanged.AddListener(OnScaleSliderChanged);

            // 置顶设置事件
            BtnSetPin.onClick.AddListener(OnBtnClickChangePinTop);

            // 多语种设置事件
            BtnPetLanguage.onClick.AddListener(OnBtnClickPetLanguage);
            // The chosen language is only written to settings after the voice-language switch
            // reports success (see OnBtnClickSwitchPetLanguage).
            BtnPetLanguageCN.onClick.AddListener(() => OnBtnClickSwitchPetLanguage(LanguageType.Chinese));
            BtnPetLanguageEn.onClick.AddListener(() => OnBtnClickSwitchPetLanguage(LanguageType.English));

            // 关闭子菜单收纳块
            SubMenuPetLanguage.gameObject.SetActive(false);


            // 宠物状态
            BtnState?.onClick.AddListener(OnBtnClickPetState);
            // Mode strings are passed through CompanionModeValues.Normalize inside
            // SwitchCompanionMode before they are compared or sent.
            mClickCompanionModeDaily = () => SwitchCompanionMode("daily");
            mClickCompanionModeDnd = () => SwitchCompanionMode("dnd");
            mClickCompanionModePlay = () => SwitchCompanionMode("play");
            // The null-conditional calls let any of the state buttons be unassigned; a missing
            // button is skipped instead of throwing.
            BtnPetStateNormal?.onClick.AddListener(mClickCompanionModeDaily);
            BtnPetStateBusy?.onClick.AddListener(mClickCompanionModeDnd);
            BtnPetStateInteract?.onClick.AddListener(mClickCompanionModePlay);
            SubMenuPetState?.gameObject.SetActive(false);

            #endregion

            #region 事件绑定
            // 置顶值绑定
            this.GetModel<PetRuntimeModel>().IsTopmost.RegisterWithInitValue(UpdateTopmostSwitch)
                .UnRegisterWhenGameObjectDestroyed(this);
            // 绑定【宠物缩放值】具有隐患避免监听无二次
            this.GetModel<PetRuntimeModel>().PetScale.RegisterWithInitValue(UpdatePetScaleSlider)
                .UnRegisterWhenGameObjectDestroyed(this);
            // 绑定【宠物语种】
            this.GetModel<SettingModel>().PetLanguage.RegisterWithInitValue(UpdatePetLanguageSelection)
                .UnRegisterWhenGameObjectDestroyed(this);
            // Companion mode changes from any source update the check marks.
            // RefreshCompanionModeSelection then sets the initial marks, because the event only
            // reports changes made after this point.
            this.RegisterEvent<CompanionModeStateChangedEvent>(OnCompanionModeStateChanged)
                .UnRegisterWhenGameObjectDestroyed(gameObject);
            RefreshCompanionModeSelection();
            // Applies the login state as it is at start; later changes arrive through
            // OnAccountSessionChanged.
            RefreshAuthRestrictedControls();
            #endregion

        }


        private void LateUpdate()
        {
            // Only a left-button press while the menu root is active can close sub-menus; every
            // other frame returns at once.
            if (!UIPetMenu.gameObject.activeSelf || !Input.GetMouseButtonDown(0))
            {
                return;
            }

            // This runs in LateUpdate, after the EventSystem has already handled the same click in
            // Update, so a button's own toggle has taken effect before outside clicks are checked.
            TryCloseSubMenuOnOutsideClick();
        }

        // 销毁
        void OnDestroy()
        {
            // 协程非自启任务需手动回收，避免句柄与主面板依赖悬空
            if (mOpenMainPanelCoroutine != null)
            {
                // Stops a main-panel load that is still pending, so it cannot call back into a
                // destroyed controller. The handle and the opening flag are then reset here.
                StopCoroutine(mOpenMainPanelCoroutine);
                mOpenMainPanelCoroutine = null;
            }

            mMainPanelOpening = false;
            // Ends a tray popup session that is still open when the object is destroyed while the
            // menu is showing.
            EndTrayMenuPopupIfNeeded();

            // 移除【宠物状态 寄存块】事件绑定
            BtnState?.onClick.RemoveListener(OnBtnClickPetState);
            // Each delegate is removed by the instance that Start stored. The null checks cover a
            // destroy that happens before Start has assigned them.
            if (mClickCompanionModeDaily != null) BtnPetStateNormal?.onClick.RemoveListener(mClickCompanionModeDaily);
            if (mClickCompanionModeDnd != null) BtnPetStateBusy?.onClick.RemoveListener(mClickCompanionModeDnd);
            if (mClickCompanionModePlay != null) BtnPetStateInteract?.onClick.RemoveListener(mClickCompanionModePlay);


            // 移除Tray右键菜单事件绑定
            // Avoid touching the container during shutdown; the app may already be disposed.
            if (Architecture<GameApp>.Interface != null)
            {
                // Removes the same method group that Start added, so the window system stops
                // calling into this destroyed component.
                this.GetSystem<PetWindowSystem>().TrayIconRightClicked -= OnTrayIconRightClicked;
            }
        }


        // 用户切换宠物菜单页面状态
        public void ToggleUIPetMenu()
        {
            // An active menu that is in the middle of fading out counts as closed, so a toggle
            // then reopens it at the mouse position instead of starting another hide.
            if (UIPetMenu.gameObject.activeSelf && !mVisibilityEffect.IsHiding)
            {
                HideUIPetMenu();
            }
            else
            {
                ShowUIPetMenu(Input.mousePosition);
            }
        }

        /// <summary>
        /// 向用户展示宠物菜单页面
        /// </summary>
        /// <param name="screenPosition"></param>
        public void ShowUIPetMenu(Vector2 screenPosition)
        {
            // 面板首次显示时兜底刷新，避免特殊路径没有主动绑定缩放。
            GetComponent<DesktopUiScaleBinding>()?.Refresh();
            mVisibilityEffect.PrepareForReposition();

            RectTransform menuTransform = UIPetMenu.transform as RectTransform;
            // The menu is activated and laid out before it is measured. SetPositionToScreenPoint
            // reads its world corners, which are only current after the canvases and rect
            // transforms have been updated.
            UIPetMenu.gameObject.SetActive(true);
            Canvas.ForceUpdateCanvases();
            menuTransform?.ForceUpdateRectTransforms();
            SetPositionToScreenPoint(menuTransform, screenPosition);
            // Gives the menu root the EventSystem's current selection.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(UIPetMenu);
            mVisibilityEffect.PlayShow();
            // Re-applies the pin switch look from the model each time the menu shows, which
            // restarts the 0.15 s checkmark slide toward the current state.
            UpdateTopmostSwitch(this.GetModel<PetRuntimeModel>().IsTopmost.Value);
        }

        // 向用户隐藏宠物菜单页面
        public void HideUIPetMenu()
        {
            // 隐藏所有子菜单
            mVisibilityEffect.PlayHide(false, () =>
            {
                // Sub-menus close and the root deactivates only when the hide effect finishes, so
                // they stay visible during the fade. The tray popup session also ends at that
                // point, not when the hide starts.
                CloseAllSubMenus();
                UIPetMenu.gameObject.SetActive(false);
                EndTrayMenuPopupIfNeeded();
            });


        }

        // 打开主面板剩余的补齐（调整语言，激活时，设置页面）
        private void OnBtnClickOpenMainPanelPage(MainWindowEntry entry)
        {
            // The requested page is always recorded first. If a load is already running, the
            // coroutine opens whatever page was requested last. For example, clicking Main and
            // then Settings before loading finishes runs one load that ends on Settings.
            mPendingMainPanelPage = entry;

            // 面板已加载时按需恢复显示和恢复位置，避免重复打开造成标题栏与历史状态
            // 不一致。
            UIMainNew mainPanel = UIKit.GetPanel<UIMainNew>();
            if (mainPanel != null)
            {
                // When the panel is already loaded it is reused and shown directly, with no new
                // load.
                OpenRequestedMainView(mainPanel, entry);
            }
            else if (!mMainPanelOpening)
            {
                // Starts at most one load, because mMainPanelOpening stays true while the
                // coroutine is yielding.
                mOpenMainPanelCoroutine = StartCoroutine(OpenMainPanelAsync());
            }

            // The menu starts hiding right away in all three cases, without waiting for the panel
            // to load or appear.
            HideUIPetMenu();
        }

        /// <summary>
        /// Shows the panel, brings the window forward through PetWindowSystem, and only for
        /// Settings goes on to open the settings page. It is static, so it reaches the architecture
        /// through Architecture&lt;GameApp&gt;.Interface directly.
        /// </summary>
        private static void OpenRequestedMainView(UIMainNew panel, MainWindowEntry entry)
        {
            panel.Show();
            Architecture<GameApp>.Interface.GetSystem<PetWindowSystem>()
                .ActivateWindow();

            if (entry == MainWindowEntry.Settings)
            {
                panel.OpenSettings();
            }
        }

        private IEnumerator OpenMainPanelAsync()
        {
            mMainPanelOpening = true;
            try
            {
                // mPendingMainPanelPage is read after this await, not before, so a click made
                // during loading decides which page opens.
                yield return UIKit.OpenPanelAsync<UIMainNew>();

                // The panel is fetched again after loading; if none is found, nothing is shown and
                // only the flags are reset.
                UIMainNew mainPanel = UIKit.GetPanel<UIMainNew>();
                if (mainPanel != null)
                {
                    OpenRequestedMainView(mainPanel, mPendingMainPanelPage);
                }
            }
            finally
            {
                // 悬浮菜单异步打开主面板期间，Unity 可能销毁菜单控制器，这里安全重置
                mMainPanelOpening = false;
                // Clearing the handle lets OnDestroy skip StopCoroutine once the load has
                // finished.
                mOpenMainPanelCoroutine = null;
            }
        }

        // 设置置顶
        private void OnBtnClickChangePinTop()
        {
            // 置顶开关状态管理，有专门各处的地方管理切换窗口管理，换成命令即可达成
            this.SendCommand<PetWindowCommand_ToggleTopmost>(new PetWindowCommand_ToggleTopmost());
        }
        // 更新置顶外观
        private void UpdateTopmostSwitch(bool isTopmost)
        {
            // 获取背景组件
            ImgBgTopMostOff.gameObject.SetActive(!isTopmost);
            // Exactly one of the two backgrounds is active. The checkmark slides over 0.15 s to x
            // = 10 when pinned and to x = -10 when not.
            ImgBgTopMostOn.gameObject.SetActive(isTopmost);
            // 转换移动值
            float toValue = isTopmost ? 10 : -10;
            // 执行动画
            ImgTopMostCheckmark.rectTransform.DOAnchorPosX(toValue, 0.15f);
        }
        #region 宠物多语种切换

        // 宠物语种切换按钮
        private void OnBtnClickPetLanguage()
        {
            // The position updater is passed as onBeforeShow, so it runs only after the sub-menu
            // is active and its layout has been rebuilt, when its size is valid.
            ToggleSubMenu(SubMenuPetLanguage?.gameObject, UpdateSubMenuPetLanguagePosition);
        }

        #endregion

        #region 宠物状态管理
        // 打开宠物状态菜单
        private void OnBtnClickPetState()
        {
            // Uses the same toggle-then-position flow as the language sub-menu, anchored to
            // BtnState.
            ToggleSubMenu(SubMenuPetState?.gameObject, UpdateSubMenuPetStatePosition);
        }

        private void SwitchCompanionMode(string mode)
        {
            // The requested mode is normalized and then compared to the system's current mode by
            // exact ordinal match. A request for the mode that is already active sends nothing,
            // and so does a request when no system is available.
            string targetMode = CompanionModeValues.Normalize(mode);
            CompanionModeSystem system = this.GetSystem<CompanionModeSystem>();
            if (system == null || string.Equals(system.CurrentMode, targetMode, System.StringComparison.Ordinal))
            {
                return;
            }

            // Only the request is sent here. The check marks change later, when
            // CompanionModeStateChangedEvent arrives.
            system.RequestSwitchMode(targetMode, false);
        }

        private void OnCompanionModeStateChanged(CompanionModeStateChangedEvent e)
        {
            ApplyCompanionModeToUi(e.CurrentMode);
        }

        private void RefreshCompanionModeSelection()
        {
            CompanionModeSystem system = this.GetSystem<CompanionModeSystem>();
            // With no system available, this falls back to "daily" so that one mark is still
            // shown.
            ApplyCompanionModeToUi(system != null ? system.CurrentMode : "daily");
        }

        private void ApplyCompanionModeToUi(string mode)
        {
            // A null or empty result from normalization counts as "daily". Any other value that is
            // not one of the three modes leaves all three marks hidden.
            string normalizedMode = CompanionModeValues.Normalize(mode);
            if (string.IsNullOrEmpty(normalizedMode))
            {
                normalizedMode = "daily";
            }

            ImgSelectStateNormal?.gameObject.SetActive(normalizedMode == "daily");
            ImgSelecBusy?.gameObject.SetActive(normalizedMode == "dnd");
            ImgSelectInteract?.gameObject.SetActive(normalizedMode == "play");
        }

        #endregion
        #region 宠物语种切换

        private void OnBtnClickSwitchPetLanguage(LanguageType languageType)
        {
            // The command that stores the new language is sent only from the success callback. On
            // failure only an error is logged, so the setting and the check marks bound to it keep
            // the old language.
            this.GetSystem<AIVoiceLanguageSystem>().SwitchVoiceLanguage(
                languageType,
                (response) => { this.SendCommand(new SettingCommandSetPetLanguage { Value = languageType }); },
                (err) => { LogUtilits.LogError($"[PetUIMenuController] 语种切换失败: {err}"); }
            );

        }

        private void UpdatePetLanguageSelection(LanguageType languageType)
        {
            // Any language other than Chinese shows the English mark.
            bool isChinese = languageType == LanguageType.Chinese;
            ImgSelectLanguageCN?.gameObject.SetActive(isChinese);
            ImgSelectLanguageEN?.gameObject.SetActive(!isChinese);
        }

        private void OnAccountSessionChanged(AccountSessionChangedEvent e)
        {
            RefreshAuthRestrictedControls();
        }

        private void RefreshAuthRestrictedControls()
        {
            var session = this.GetModel<AccountSessionModel>();
            // A missing session model counts as logged out.
            bool isLoggedIn = session?.IsLoggedIn ?? false;
            SetAuthenticatedControlsInteractable(isLoggedIn);
        }

        private void SetAuthenticatedControlsInteractable(bool isLoggedIn)
        {
            // While logged out these six buttons are hidden. BtnExit is not in the list, so
            // quitting stays available whatever the login state.
            LockMenuButton(BtnMainPanel, isLoggedIn);
            LockMenuButton(BtnSetScale, isLoggedIn);
            LockMenuButton(BtnSetPin, isLoggedIn);
            LockMenuButton(BtnPetLanguage, isLoggedIn);
            LockMenuButton(BtnState, isLoggedIn);
            LockMenuButton(BtnSetting, isLoggedIn);
        }

        /// <summary>
        /// Despite the name and the parameter, this switches the button's whole GameObject on or
        /// off; it does not change Selectable.interactable.
        /// </summary>
        private static void LockMenuButton(Selectable selectable, bool bEnable)
        {
            selectable?.gameObject.SetActive(bEnable);
        }


        private void ToggleSubMenu(GameObject target, System.Action onBeforeShow = null)
        {
            if (target == null) return;

            // Whether the target was open is read before everything closes. As a result, clicking
            // the button of an open sub-menu closes it, while clicking another sub-menu's button
            // closes the rest and opens that one.
            bool shouldOpen = !target.activeSelf;
            CloseAllSubMenus();

            if (shouldOpen)
            {
                target.SetActive(true);
                // Canvas and layout are forced so the sub-menu's rect has its final size before
                // onBeforeShow measures and positions it.
                Canvas.ForceUpdateCanvases();
                if (target.transform is RectTransform tr)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(tr);
                }
                onBeforeShow?.Invoke();
            }
        }

        private void CloseAllSubMenus()
        {
            SubMenuPetLanguage?.gameObject.SetActive(false);
            SubMenuScale?.gameObject.SetActive(false);
            SubMenuPetState?.gameObject.SetActive(false);
        }

        private void TryCloseSubMenuOnOutsideClick()
        {
            // Each open sub-menu closes on its own when the click lands neither on it nor on its
            // trigger button. The trigger counts as inside because its click has already toggled
            // the sub-menu earlier in this frame, and closing it here would undo an opening in the
            // same frame.
            if (IsSubMenuOpen(SubMenuPetLanguage) && !IsPointerOverSubMenuArea(SubMenuPetLanguage, BtnPetLanguage))
            {
                SubMenuPetLanguage.gameObject.SetActive(false);
            }

            if (IsSubMenuOpen(SubMenuScale) && !IsPointerOverSubMenuArea(SubMenuScale, BtnSetScale))
            {
                SubMenuScale.gameObject.SetActive(false);
            }

            if (IsSubMenuOpen(SubMenuPetState) && !IsPointerOverSubMenuArea(SubMenuPetState, BtnState))
            {
                SubMenuPetState.gameObject.SetActive(false);
            }
        }

        private static bool IsSubMenuOpen(Component subMenu)
        {
            return subMenu != null && subMenu.gameObject.activeSelf;
        }

        private static bool IsPointerOverSubMenuArea(Component subMenu, Component triggerButton)
        {
            // With no EventSystem no click counts as inside, so every open sub-menu closes.
            if (EventSystem.current == null) return false;

            // 以鼠标位置检测当前点击是否落在子菜单或其触发按钮上。
            PointerEventData pointerEventData = new PointerEventData(EventSystem.current)
            {
                position = Input.mousePosition
            };

            List<RaycastResult> results = new List<RaycastResult>();
            // RaycastAll collects every UI element under the mouse, not only the top one. A hit
            // anywhere in that stack on the sub-menu or its button is enough to keep it open.
            EventSystem.current.RaycastAll(pointerEventData, results);

            for (int i = 0; i < results.Count; i++)
            {
                Transform hit = results[i].gameObject.transform;
                if (IsTransformInUiArea(hit, subMenu) || IsTransformInUiArea(hit, triggerButton))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsTransformInUiArea(Transform hitTransform, Component areaRoot)
        {
            if (hitTransform == null || areaRoot == null) return false;

            Transform areaTransform = areaRoot.transform;
            // IsChildOf is true for any descendant, so clicks on a slider handle or an inner label
            // count as inside their area.
            return hitTransform == areaTransform || hitTransform.IsChildOf(areaTransform);
        }

        #endregion

        #region 宠物缩放
        // 设置宠物大小
        private void OnBtnClickPetScale()
        {
            // 打开子菜单 + 开启后刷新滑块
            ToggleSubMenu(SubMenuScale?.gameObject, () =>
            {
                // The sub-menu is positioned first. The model's current scale is then loaded into
                // the slider without notify, so opening the sub-menu sends no scale command.
                UpdateSubMenuScalePosition();

                // 获取数据设置
                float scale = this.GetModel<PetRuntimeModel>().PetScale.Value;
                SliderScale.SetValueWithoutNotify(scale);
            });
        }

        // 更新缩放菜单位置
        private void UpdateSubMenuScalePosition()
        {
            // Aligns the scale sub-menu beside BtnSetScale using the shared placement and clamping
            // logic.
            UpdateSubMenuPosition(SubMenuScale, BtnSetScale);
        }

        // 用户拖动缩放滑块
        private void OnScaleSliderChanged(float value)
        {
            // 改成发出缩放命令
            this.SendCommand(new PetCommand_ChangeScale { NormalizedScale = value });
        }
        // 更新宠物缩放
        private void UpdatePetScaleSlider(float normalizedScale)
        {
            // Without notify, a model update does not re-trigger OnScaleSliderChanged. The null
            // check covers a call that arrives before the slider is assigned.
            SliderScale?.SetValueWithoutNotify(normalizedScale);
        }
        #endregion

        #region Helper
        private void UpdateSubMenuPetLanguagePosition()
        {
            UpdateSubMenuPosition(SubMenuPetLanguage, BtnPetLanguage);
        }
        private void UpdateSubMenuPetStatePosition()
        {
            UpdateSubMenuPosition(SubMenuPetState, BtnState);
        }
        /// <summary>
        /// 更新子菜单的位置
        /// 将其对齐到主菜单，并确保它不会或尽可能保持在屏幕外
        /// </summary>
        /// <param name="subMenuComponent"></param>
        /// <param name="anchorSelectable"></param>
        private void UpdateSubMenuPosition(Component subMenuComponent, Selectable anchorSelectable)
        {
            RectTransform subMenu = subMenuComponent != null ? subMenuComponent.transform as RectTransform : null;
            // Nothing moves if the sub-menu or the anchor is missing, or if either has no
            // RectTransform or no RectTransform parent.
            if (subMenu == null || anchorSelectable == null) return;
            RectTransform anchorButton = anchorSelectable.transform as RectTransform;
            RectTransform parent = subMenu.parent as RectTransform;
            if (anchorButton == null || parent == null) return;

            // 1. 计算相对于父组件的新位置
            Vector2 newLocalPos = subMenu.anchoredPosition;

            // 获取Canvas相机用于坐标转换
            Camera canvasCamera = GetCanvasCamera(parent);

            // 2. 将锚点按钮的屏幕位置转换到父容器的局部坐标系
            Vector2 anchorScreenPos = RectTransformUtility.WorldToScreenPoint(canvasCamera, anchorButton.position);
            Vector2 anchorLocalPos;

            // 使用RectTransformUtility.ScreenPointToLocalPointInRectangle进行准确转换
            // 参数：parent容器Transform, 屏幕坐标点, canvas相机, 输出的局部坐标点
            bool converted = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, anchorScreenPos, canvasCamera, out anchorLocalPos);

            // The sub-menu's y is aligned to the anchor button's pivot, projected into the
            // parent's local space. If the conversion fails, the previous y is kept.
            if (converted)
            {
                // 成功转换，将子菜单Y坐标设置为锚点按钮的局部Y坐标
                newLocalPos.y = anchorLocalPos.y;
            }

            // 确保X偏移为正值
            newLocalPos.x = Mathf.Abs(newLocalPos.x);

            // 3. 预检查水平边界（基于右基准的菜单会向左延伸）
            if (TryGetRectTransformScreenSize(subMenu, canvasCamera, out Vector2 size))
            {
                // The candidate position is projected to screen space. The test then checks
                // whether the part of the sub-menu to the right of its pivot passes the screen
                // edge; if so, x is mirrored to the other side. For example, with pivot x 0, a
                // width of 200 px and a projected x of 1800 on a 1920 px screen, 1800 + 200 = 2000
                // > 1920, so x becomes negative.
                Vector3 subMenuWorldPosProjected = ((Transform)parent).TransformPoint(new Vector3(
                    newLocalPos.x,
                    newLocalPos.y,
                    0));
                Vector2 subMenuLocalLeft = RectTransformUtility.WorldToScreenPoint(canvasCamera, subMenuWorldPosProjected);

                bool isOverflowRight = subMenuLocalLeft.x + size.x * (1 - subMenu.pivot.x) > Screen.width;
                // Because x was made positive above, each opening starts on the positive side and
                // mirrors only when it overflows now; an earlier flip is not carried over.
                if (isOverflowRight) newLocalPos.x = -newLocalPos.x;
            }

            // 4. 应用新位置
            subMenu.anchoredPosition = newLocalPos;

            // 5. 将子菜单约束在屏幕边界内
            ClampSubMenuToScreen(subMenu, parent, canvasCamera);
        }

        /// <summary>
        /// 将子菜单约束在屏幕边界内
        /// </summary>
        private static void ClampSubMenuToScreen(RectTransform subMenu, RectTransform parent, Camera canvasCamera)
        {
            // 获取子菜单在屏幕空间的边界
            Vector3[] subMenuWorldCorners = new Vector3[4];
            // Corners 0 and 2 are the bottom-left and top-right world corners, which give the
            // sub-menu's box in screen space.
            subMenu.GetWorldCorners(subMenuWorldCorners);

            Vector2 subMenuScreenLeft = RectTransformUtility.WorldToScreenPoint(canvasCamera, subMenuWorldCorners[0]);
            Vector2 subMenuScreenRight = RectTransformUtility.WorldToScreenPoint(canvasCamera, subMenuWorldCorners[2]);

            // 计算需要调整的偏移量
            Vector2 adjustment = Vector2.zero;

            // 水平约束
            if (subMenuScreenRight.x > Screen.width)
            {
                // 右侧超出屏幕，向左调整
                adjustment.x = Screen.width - subMenuScreenRight.x;
            }

            // The right-side correction is applied first, and the left test includes it. A menu
            // wider than the screen therefore ends up flush with the left edge. For example, left
            // 1700 and right 2000 on 1920 give a shift of -80, and 1700 - 80 = 1620 ≥ 0, so the
            // shift is kept.
            if (subMenuScreenLeft.x + adjustment.x < 0)
            {
                // 左侧超出屏幕，向右调整
                adjustment.x = -subMenuScreenLeft.x;
            }

            // 垂直约束
            if (subMenuScreenRight.y > Screen.height)
            {
                // 顶部超出屏幕，向下调整
                adjustment.y = Screen.height - subMenuScreenRight.y;
            }

            // The vertical rules mirror the horizontal ones: the top correction comes first and a
            // bottom overflow overrides it, so a menu taller than the screen ends up flush with
            // the bottom.
            if (subMenuScreenLeft.y + adjustment.y < 0)
            {
                // 底部超出屏幕，向上调整
                adjustment.y = -subMenuScreenLeft.y;
            }

            // 应用调整
            if (adjustment != Vector2.zero)
            {
                // 将屏幕坐标调整转换为局部坐标
                Vector2 currentScreenPos = RectTransformUtility.WorldToScreenPoint(canvasCamera, subMenu.position);
                // The screen-space shift is turned into a local shift by converting both the
                // current point and the shifted point, then taking their difference, which
                // accounts for canvas scaling. If either conversion fails, no shift is applied.
                Vector2 targetScreenPos = currentScreenPos + adjustment;

                // 转换为局部坐标
                Vector2 currentLocalPos;
                Vector2 targetLocalPos;

                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, currentScreenPos, canvasCamera, out currentLocalPos) &&
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, targetScreenPos, canvasCamera, out targetLocalPos))
                {
                    // 应用相对偏移
                    Vector2 localOffset = targetLocalPos - currentLocalPos;
                    subMenu.anchoredPosition += localOffset;
                }
            }
        }

        /// <summary>
        /// 获取Canvas渲染相机
        /// </summary>
        private static Camera GetCanvasCamera(Component component)
        {
            // Uses the worldCamera of the nearest parent Canvas. When no Canvas is found, or none
            // is set, the RectTransformUtility calls in this class receive null.
            Canvas canvas = component != null ? component.GetComponentInParent<Canvas>() : null;
            return canvas != null ? canvas.worldCamera : null;
        }

        /// <summary>
        /// Size comes from the projected corners, so it includes the scaling of the transform and
        /// the canvas. Abs keeps both axes positive. The method returns false only for a null
        /// transform.
        /// </summary>
        private static bool TryGetRectTransformScreenSize(RectTransform rectTransform, Camera canvasCamera, out Vector2 screenSize)
        {
            if (rectTransform == null)
            {
                screenSize = Vector2.zero;
                return false;
            }

            Vector3[] worldCorners = new Vector3[4];
            rectTransform.GetWorldCorners(worldCorners);

            Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(canvasCamera, worldCorners[0]);
            Vector2 topRight = RectTransformUtility.WorldToScreenPoint(canvasCamera, worldCorners[2]);
            screenSize = new Vector2(Mathf.Abs(topRight.x - bottomLeft.x), Mathf.Abs(topRight.y - bottomLeft.y));
            return true;
        }

        #endregion

        #region Mouse Right

        private void OnTrayIconRightClicked()
        {
            // Opens a tray popup session on the window system and records it, so hiding or
            // destroying the menu can end it later.
            PetWindowSystem petWindow = this.GetSystem<PetWindowSystem>();
            petWindow.BeginTrayMenuPopup();
            mTrayMenuPopupActive = true;

            // The cursor position comes from the window system, not Input.mousePosition. The
            // overflow adjustment is applied only while the pet window is not topmost.
            Vector2 screenPosition = petWindow.GetCursorPosition();
            if (!this.GetModel<PetRuntimeModel>().IsTopmost.Value)
            {
                screenPosition = AdjustTrayMenuPositionToAvoidOverflow(screenPosition);
            }

            ShowUIPetMenu(screenPosition);
        }

        private void EndTrayMenuPopupIfNeeded()
        {
            // The flag is cleared before the architecture check, so the session is ended at most
            // once per flag set, and any later call returns immediately.
            if (!mTrayMenuPopupActive)
            {
                return;
            }

            mTrayMenuPopupActive = false;
            if (Architecture<GameApp>.Interface == null)
            {
                return;
            }

            this.GetSystem<PetWindowSystem>().EndTrayMenuPopup();
        }

        private Vector2 AdjustTrayMenuPositionToAvoidOverflow(Vector2 screenPosition)
        {
            // The position is returned unchanged when the menu cannot be measured, when the window
            // system reports no overflow rect, or when the predicted menu rect does not overlap
            // it.
            RectTransform menuTransform = UIPetMenu.transform as RectTransform;
            if (menuTransform == null)
            {
                return screenPosition;
            }

            if (!TryGetRectTransformScreenSize(menuTransform, GetCanvasCamera(menuTransform), out Vector2 menuScreenSize))
            {
                return screenPosition;
            }

            if (!this.GetSystem<PetWindowSystem>().TryGetTrayOverflowRect(out Rect overflowRect))
            {
                return screenPosition;
            }

            // Predicts where the menu will sit after SetPositionToScreenPoint's corner choice, so
            // the overlap test matches its final placement.
            Rect petMenuRect = BuildMenuScreenRect(screenPosition, menuScreenSize);
            if (!petMenuRect.Overlaps(overflowRect))
            {
                return screenPosition;
            }

            // The new y is TrayOverflowAvoidTopInset below the overflow rect's top, but never
            // below its bottom. It is then capped so the menu fits under the screen top and kept
            // at or above 0. For example, with an overflow rect spanning y 40 to 100, a 300 px
            // menu and a 1080 px screen: max(40, 86) = 86, min(86, 780) = 86; x is unchanged.
            float adjustedY = Mathf.Min(
                Mathf.Max(overflowRect.yMin, overflowRect.yMax - TrayOverflowAvoidTopInset),
                Screen.height - petMenuRect.height);
            adjustedY = Mathf.Max(0f, adjustedY);

            return new Vector2(screenPosition.x, adjustedY);
        }

        /// <summary>
        /// Uses the same overflow tests as SetPositionToScreenPoint. A menu that would pass the
        /// right or top edge is placed to the left of or below the point, as a right or top pivot
        /// would place it.
        /// </summary>
        private static Rect BuildMenuScreenRect(Vector2 screenPosition, Vector2 menuScreenSize)
        {
            bool isRightOverflow = screenPosition.x + menuScreenSize.x > Screen.width;
            bool isTopOverflow = screenPosition.y + menuScreenSize.y > Screen.height;
            float x = isRightOverflow ? screenPosition.x - menuScreenSize.x : screenPosition.x;
            float y = isTopOverflow ? screenPosition.y - menuScreenSize.y : screenPosition.y;
            return new Rect(x, y, menuScreenSize.x, menuScreenSize.y);
        }

        /// <summary>
        /// 将宠物菜单的左下角(或者右下)为中心设置为鼠标的位置
        /// </summary>
        /// <param name="rectTransform"></param>
        /// <param name="screenPos"></param>
        private void SetPositionToScreenPoint(RectTransform rectTransform, Vector2 screenPos)
        {
            if (rectTransform == null) return;

            if (!TryGetRectTransformScreenSize(rectTransform, GetCanvasCamera(rectTransform), out Vector2 menuScreenSize))
            {
                return;
            }

            // The pivot corner is picked so the menu opens toward free space. It is normally
            // bottom-left and moves to the right edge, the top edge or both when the menu would
            // pass the screen's right or top. For example, a 300 px wide menu at x 1700 on a 1920
            // px screen gets pivot x 1 and opens leftward.
            bool isRightOverflow = screenPos.x + menuScreenSize.x > Screen.width;
            bool isTopOverflow = screenPos.y + menuScreenSize.y > Screen.height;

            float pivotX = isRightOverflow ? 1f : 0f;   
            float pivotY = isTopOverflow ? 1f : 0f;


            // The pivot is set before the position, so the screen point lands on the chosen
            // corner. The point is converted into the parent's local space and used as the
            // anchored position.
            rectTransform.pivot = new Vector2(pivotX, pivotY);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform.parent as RectTransform, screenPos, GetCanvasCamera(rectTransform), out Vector2 localPoint);
            rectTransform.anchoredPosition = localPoint;
        }

        /// <summary>
        /// Offset in the overflow rect's screen units that AdjustTrayMenuPositionToAvoidOverflow
        /// subtracts from that rect's top.
        /// </summary>
        private const float TrayOverflowAvoidTopInset = 14f;
        #endregion

        /// <summary>
        /// Returns the GameApp architecture. OnDestroy and EndTrayMenuPopupIfNeeded check it for
        /// null before they use it.
        /// </summary>
        public IArchitecture GetArchitecture()
        {
            return Architecture<GameApp>.Interface;
        }
    }
}

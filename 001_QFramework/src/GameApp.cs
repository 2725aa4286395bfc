/*
 * Builds the application's single dependency container. It registers one instance each of the
 * app's systems, models and utilities under a type key, and later code retrieves them by that key.
 * The models come first, then the utilities, then the systems, which are grouped roughly by
 * feature: pet presentation, launch and account, economy, travel, language, desktop component and
 * AI. Systems find each other and the models through this container rather than holding
 * constructor references. For example, ZhaozhaoDesktopSystem looks up AccountSessionModel and
 * ZhaozhaoDesktopDeploymentSystem from here.
 */
using UnityEngine;
using System.IO;
using IngameDebugConsole;

using QFramework;
using QFramework.Example;

/// <summary>
/// The self-referencing type argument ties the architecture's static instance to GameApp. Anything
/// that asks GameApp for a system, model or utility is answered from the registrations made in
/// Init.
/// </summary>
public class GameApp : Architecture<GameApp>
{
    /// <summary>
    /// Init only constructs and registers objects and calls nothing on them. Work that depends on
    /// other registered objects happens later in each object's own init hook, as
    /// ZhaozhaoDesktopSystem.OnInit does with its GetModel and GetSystem calls.
    /// </summary>
    protected override void Init()
    {
        // ProcessLifetimeSystem is the one system registered before the model block. Every other
        // system follows the models and utilities.
        RegisterSystem<ProcessLifetimeSystem>(new ProcessLifetimeSystem());
        // Each model is keyed by its concrete class. A lookup such as
        // GetModel<AccountSessionModel>() must use exactly that class, because a base class or
        // interface key would not find these entries.
        RegisterModel<SettingModel>(new SettingModel());
        RegisterModel<LanguageRuntimeModel>(new LanguageRuntimeModel());
        RegisterModel<ContentLocaleModel>(new ContentLocaleModel());
        RegisterModel<LaunchModel>(new LaunchModel());
        RegisterModel<PetRuntimeModel>(new PetRuntimeModel());
        RegisterModel<PetDisplayModel>(new PetDisplayModel());
        RegisterModel<PetPresentationRuntimeModel>(new PetPresentationRuntimeModel());
        RegisterModel<MainPanelWindowFrameModel>(new MainPanelWindowFrameModel());
        RegisterModel<PetAssetModel>(new PetAssetModel());
        RegisterModel<PetEmotionBubbleModel>(new PetEmotionBubbleModel());
        RegisterModel<PetFloatingBubbleModel>(new PetFloatingBubbleModel());
        RegisterModel<PetBehaviorRuntimeModel>(new PetBehaviorRuntimeModel());
        RegisterModel<SteamModel>(new SteamModel());
        // ZhaozhaoDesktopSystem reads IsLoggedIn, AccessToken and AccountEpoch from this model,
        // both in its token callback and in its epoch callback. Removing this registration would
        // leave those lookups with nothing to return.
        RegisterModel<AccountSessionModel>(new AccountSessionModel());
        RegisterModel<DesktopTarotLoginModel>(new DesktopTarotLoginModel());
        RegisterModel<AffinityModel>(new AffinityModel());
        RegisterModel<WalletModel>(new WalletModel());
        RegisterModel<BenefitModel>(new BenefitModel());
        RegisterModel<EnergyModel>(new EnergyModel());
        RegisterModel<MonthlyCardModel>(new MonthlyCardModel());
        RegisterModel<NewsFeedModel>(new NewsFeedModel());
        RegisterModel<PaymentModel>(new PaymentModel());
        RegisterModel<RechargeModel>(new RechargeModel());
        RegisterModel<CreditsModel>(new CreditsModel());
        RegisterModel<WallpaperLibraryModel>(new WallpaperLibraryModel());
        RegisterModel<WallpaperRuntimeModel>(new WallpaperRuntimeModel());
        RegisterModel<WallpaperDownloadModel>(new WallpaperDownloadModel());
        RegisterModel<LaunchRemoteWarmupModel>(new LaunchRemoteWarmupModel());
        RegisterModel<AIBackendConfigModel>(new AIBackendConfigModel());
        RegisterModel<AIContextModel>(new AIContextModel());
        RegisterModel<AITextChatStoreModel>(new AITextChatStoreModel());
        RegisterModel<ChatToolEntryModel>(new ChatToolEntryModel());
        RegisterModel<SkillChatModel>(new SkillChatModel());
        RegisterModel<SkillLibraryModel>(new SkillLibraryModel());
        RegisterModel<CompanionModeModel>(new CompanionModeModel());
        RegisterModel<PetTravelRewardJournalModel>(new PetTravelRewardJournalModel());
        RegisterModel<TravelMapOverviewModel>(new TravelMapOverviewModel());
        RegisterModel<TravelPetLocationModel>(new TravelPetLocationModel());




        // The tooltip, inventory, red-dot, mail, memo and pomodoro audio models form a separate
        // group after the travel models. Their own systems are registered further down with the
        // other feature systems.
        RegisterModel<TooltipModel>(new TooltipModel());
        RegisterModel<InventoryModel>(new InventoryModel());
        RegisterModel<CollectionRedDotModel>(new CollectionRedDotModel());
        RegisterModel<GameMailModel>(new GameMailModel());
        RegisterModel<MemoModel>(new MemoModel());
        RegisterModel<PomodoroAudioPresetModel>(new PomodoroAudioPresetModel());

        // Utilities are keyed by interface rather than by implementation. Callers must request
        // IPlatformWindowService, ISettingStorage and the other interfaces, and swapping an
        // implementation only changes the constructor call on that line.
        RegisterUtility<IPlatformWindowService>(new UniWindowWindowService());
        RegisterUtility<ISteamPlatformService>(new SteamPlatformService());
        // The settings storage receives its file name as its only constructor argument. Every
        // piece of code that reads settings through ISettingStorage shares this one instance.
        RegisterUtility<ISettingStorage>(new ES3SettingStorage("SettingData.es3"));
        // The credential file path sits under Unity's Application.persistentDataPath, the per-user
        // writable data folder. Path.Combine inserts the separator appropriate to the platform.
        RegisterUtility<IAccountCredentialStorage>(new AccountCredentialStorage(
            Path.Combine(UnityEngine.Application.persistentDataPath, "account-session.bin")));
        RegisterUtility<IChatHistoryRepository>(new SqliteChatHistoryRepository());
        RegisterUtility<IWallpaperService>(new WindowWallpaperService());

        // MiniGameSystem is registered on its own, ahead of the configuration and pet systems.
        RegisterSystem<MiniGameSystem>(new MiniGameSystem());
        

        // Configuration systems come first in the pet block, followed by the pet window, load,
        // appearance, movement, bubble, state, animation, interaction and behavior systems. The
        // order here is only the order in which they are added to the container.
        RegisterSystem<ConfigSystem>(new ConfigSystem());
        RegisterSystem<PetPresentationConfigSystem>(new PetPresentationConfigSystem());
        RegisterSystem<PetInteractionAudioSystem>(new PetInteractionAudioSystem());
        RegisterSystem<PetPresentationSystem>(new PetPresentationSystem());
        RegisterSystem<PetWindowSystem>(new PetWindowSystem());
        RegisterSystem<PetLoadSystem>(new PetLoadSystem());
        RegisterSystem<PetAppearanceSystem>(new PetAppearanceSystem());
        RegisterSystem<PetMovementSystemFullScreen>(new PetMovementSystemFullScreen());
        RegisterSystem<PetDisplaySystem>(new PetDisplaySystem());
        RegisterSystem<PetEmotionBubbleSystem>(new PetEmotionBubbleSystem());
        RegisterSystem<PetFloatingBubbleSystem>(new PetFloatingBubbleSystem());
        RegisterSystem<PetStateSystem>(new PetStateSystem());
        RegisterSystem<PetTimerSystem>(new PetTimerSystem());
        RegisterSystem<PetAnimationSystem>(new PetAnimationSystem());
        RegisterSystem<PetAnimationLogicSystem>(new PetAnimationLogicSystem());
        RegisterSystem<PetTravelAnimationCfgSystem>(new PetTravelAnimationCfgSystem());
        RegisterSystem<PetInteractionPolicySystem>(new PetInteractionPolicySystem());
        RegisterSystem<PetBubbleLineCfgSystem>(new PetBubbleLineCfgSystem());
        RegisterSystem<PetInteractionSystem>(new PetInteractionSystem());
        RegisterSystem<PetBehaviorAnimationPlayer>(new PetBehaviorAnimationPlayer());
        RegisterSystem<PetTravelAnimationCarouselSystem>(new PetTravelAnimationCarouselSystem());
        RegisterSystem<PetAnimationCoordinator>(new PetAnimationCoordinator());
        RegisterSystem<PetBehaviorAnimationStateMachine>(new PetBehaviorAnimationStateMachine());
        RegisterSystem<PetBehaviorStateSystem>(new PetBehaviorStateSystem());
        RegisterSystem<PetTravelRewardNoticeSystem>(new PetTravelRewardNoticeSystem());



        // Hot update, launch flow, Steam facade and account systems are registered here, followed
        // by the economy systems: affinity, wallet, benefit, energy, monthly card, payment,
        // recharge, credits and shop.
        RegisterSystem<OfficialWebHotUpdateSystem>(new OfficialWebHotUpdateSystem());
        RegisterSystem<LaunchFlowSystem>(new LaunchFlowSystem());
        RegisterSystem<SteamFacadeSystem>(new SteamFacadeSystem());
        RegisterSystem<AccountSessionSystem>(new AccountSessionSystem());
        RegisterSystem<AccountAuthSystem>(new AccountAuthSystem());
        RegisterSystem<DesktopTarotLoginSystem>(new DesktopTarotLoginSystem());
        RegisterSystem<ChatHistorySystem>(new ChatHistorySystem());
        RegisterSystem<ClientBootstrapSystem>(new ClientBootstrapSystem());
        RegisterSystem<AffinitySystem>(new AffinitySystem());
        RegisterSystem<WalletSystem>(new WalletSystem());
        RegisterSystem<BenefitSystem>(new BenefitSystem());
        RegisterSystem<EnergySystem>(new EnergySystem());
        RegisterSystem<MonthlyCardSystem>(new MonthlyCardSystem());
        RegisterSystem<NewsFeedSystem>(new NewsFeedSystem());
        RegisterSystem<PaymentSystem>(new PaymentSystem());
        RegisterSystem<RechargeSystem>(new RechargeSystem());
        RegisterSystem<CreditsSystem>(new CreditsSystem());
        RegisterSystem<ShopSystem>(new ShopSystem());
        RegisterSystem<InventorySystem>(new InventorySystem());
        RegisterSystem<CollectionRedDotSystem>(new CollectionRedDotSystem());
        RegisterSystem<GameMailSystem>(new GameMailSystem(null, null));
        RegisterSystem<FeedbackSystem>(new FeedbackSystem());
        // The travel systems are registered as one run, from the map overview through footprint,
        // archive, event socket, pet location and equipment.
        RegisterSystem<TravelMapOverviewSystem>(new TravelMapOverviewSystem());
        RegisterSystem<TravelPageSystem>(new TravelPageSystem());
        RegisterSystem<TravelLetterSystem>(new TravelLetterSystem());
        RegisterSystem<TravelFootprintSystem>(new TravelFootprintSystem());
        RegisterSystem<TravelArchiveSystem>(new TravelArchiveSystem());
        RegisterSystem<TravelEventSocketSystem>(new TravelEventSocketSystem());
        RegisterSystem<TravelPetLocationSystem>(new TravelPetLocationSystem());
        RegisterSystem<TravelEquipmentSocketSystem>(new TravelEquipmentSocketSystem());
        RegisterSystem<TravelEquipmentSystem>(new TravelEquipmentSystem());
        RegisterSystem<TooltipSystem>(new TooltipSystem());
        RegisterSystem<HintTopToastSystem>(new HintTopToastSystem());
        RegisterSystem<MemoSystem>(new MemoSystem());
        RegisterSystem<RemoteImageSystem>(new RemoteImageSystem());
        RegisterSystem<RemoteAudioSystem>(new RemoteAudioSystem());
        RegisterSystem<RadioPlaybackSystem>(new RadioPlaybackSystem());
        RegisterSystem<WallpaperDownloadSystem>(new WallpaperDownloadSystem());
        RegisterSystem<WallpaperApplySystem>(new WallpaperApplySystem());
        RegisterSystem<WallpaperLibrarySystem>(new WallpaperLibrarySystem());
        RegisterSystem<LaunchRemoteWarmupSystem>(new LaunchRemoteWarmupSystem());
        // The language systems are registered together, followed by the pet model, pet animation
        // and AI backend configuration systems.
        RegisterSystem<LanguageFontSystem>(new LanguageFontSystem());
        RegisterSystem<LanguageSystem>(new LanguageSystem());
        RegisterSystem<ContentLocaleSystem>(new ContentLocaleSystem());
        RegisterSystem<LanguageCfgSystem>(new LanguageCfgSystem());
        RegisterSystem<PetModelCfgSystem>(new PetModelCfgSystem());
        RegisterSystem<PetAnimationCfgSystem>(new PetAnimationCfgSystem());
        RegisterSystem<AIBackendCfgSystem>(new AIBackendCfgSystem());
        RegisterSystem<AILocalMemoryServiceSystem>(new AILocalMemoryServiceSystem());
        // The deployment system is registered just before ZhaozhaoDesktopSystem.
        // ZhaozhaoDesktopSystem fetches it by type in OnInit and hands it to its manager, so both
        // entries must stay registered.
        RegisterSystem<ZhaozhaoDesktopDeploymentSystem>(new ZhaozhaoDesktopDeploymentSystem());
        RegisterSystem<ZhaozhaoDesktopSystem>(new ZhaozhaoDesktopSystem());
        // Game detection, observation, capture and analysis systems are registered alongside the
        // companion pointer. The AI voice, weather, chat and skill systems follow.
        RegisterSystem<GameDetectSystem>(new GameDetectSystem());
        RegisterSystem<GameObservationSystem>(new GameObservationSystem());
        RegisterSystem<CompanionPointerSystem>(new CompanionPointerSystem());
        RegisterSystem<GameCaptureServiceSystem>(new GameCaptureServiceSystem());
        RegisterSystem<GameObservationAnalyzeSystem>(new GameObservationAnalyzeSystem());
        RegisterSystem<AIVoiceSystem>(new AIVoiceSystem());
        RegisterSystem<AIVoicePreferenceSystem>(new AIVoicePreferenceSystem());
        RegisterSystem<AIVoiceLanguageSystem>(new AIVoiceLanguageSystem());
        RegisterSystem<AIWeatherSystem>(new AIWeatherSystem());
        RegisterSystem<AIChatSystem>(new AIChatSystem());
        RegisterSystem<ChatToolEntrySystem>(new ChatToolEntrySystem());
        RegisterSystem<SkillLibrarySystem>(new SkillLibrarySystem());
        RegisterSystem<SkillChatSystem>(new SkillChatSystem());
        RegisterSystem<CompanionModeSystem>(new CompanionModeSystem());
        RegisterSystem<LocalGuideSystem>(new LocalGuideSystem());
        RegisterSystem<PetBubbleSocketSystem>(new PetBubbleSocketSystem());
        // The wake word, orchestrator and realtime voice systems are the last registrations made
        // in Init.
        RegisterSystem<AIWakeWordSystem>(new AIWakeWordSystem());
        RegisterSystem<AIOrchestratorSystem>(new AIOrchestratorSystem());
        RegisterSystem<AIRealtimeVoiceSystem>(new AIRealtimeVoiceSystem());
    }
}

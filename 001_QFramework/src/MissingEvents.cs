// Events that the systems send and the pages listen to. None carries data: every listener
// re-reads the model that changed.

public struct CollectionRedDotSummaryUpdatedEvent { }

public struct ContentLocaleChangedEvent { }

public struct DesktopTarotLoginChangedEvent { }

public struct ExclusiveStationChangedEvent { }

public struct GameMailChangedEvent { }

public struct LanguageResourcesStateChangedEvent { }

public struct LaunchRemoteWarmupStateChangedEvent { }

public struct RadioSelectionChangedEvent { }

public struct SteamPaymentOverlayUnavailableEvent { }

public struct TravelEventForceCloseEvent { }

namespace QFramework.Example
{
    public struct ChatToolEntriesResetEvent { }
}

/*
 * Result of an attempt to open the desktop component. Factory methods fill in success, kind, auth
 * state and a localized user message, and failure results also carry a sanitized technical reason.
 * Each message is fetched from LanKit.GetLan with a key and a Chinese text.
 */
using Newtonsoft.Json.Linq;

public sealed class ZhaozhaoDesktopOpenResult
{
public bool Success;
public ZhaozhaoDesktopResultKind Kind;
public ZhaozhaoDesktopAuthState AuthState;
public string UserMessage;
public string TechnicalReason;

/// <summary>
/// A success result takes its message from the auth state rather than the kind, and has no
/// technical reason.
/// </summary>
public static ZhaozhaoDesktopOpenResult Ok(ZhaozhaoDesktopAuthState authState) =>
new ZhaozhaoDesktopOpenResult { Success = true, Kind = ZhaozhaoDesktopResultKind.Success, AuthState = authState, UserMessage = MapAuthStateMessage(authState) };

/// <summary>
/// Failures default to SignedOut, and the technical reason goes through ZhaozhaoDesktopLogSanitizer
/// before it is stored.
/// </summary>
public static ZhaozhaoDesktopOpenResult Fail(ZhaozhaoDesktopResultKind kind, string technicalReason = null, ZhaozhaoDesktopAuthState authState = ZhaozhaoDesktopAuthState.SignedOut) =>
new ZhaozhaoDesktopOpenResult
{
Success = false,
Kind = kind,
AuthState = authState,
UserMessage = MapFailureMessage(kind, authState),
TechnicalReason = ZhaozhaoDesktopLogSanitizer.Sanitize(technicalReason),
};

/// <summary>
/// Any auth state not listed shows the signed-out text.
/// </summary>
public static string MapAuthStateMessage(ZhaozhaoDesktopAuthState authState) => authState switch
{
ZhaozhaoDesktopAuthState.SignedOut => LanKit.GetLan("pet.signedOut", "朝朝 claw 未登录"),
ZhaozhaoDesktopAuthState.Authorizing => LanKit.GetLan("auth.loggingIn", "正在登录"),
ZhaozhaoDesktopAuthState.SignedIn => LanKit.GetLan("pet.signedIn", "朝朝 claw 已登录"),
ZhaozhaoDesktopAuthState.AuthFailed => LanKit.GetLan("pet.loginFailed", "登录失败，请重试"),
_ => LanKit.GetLan("pet.signedOut", "朝朝 claw 未登录")
};

/// <summary>
/// LoginFailed is the only kind whose text depends on auth state: while Authorizing it shows the
/// logging-in text. UnsupportedPlatform reuses the incompatible-version text, and kinds not listed
/// fall back to the login-failed text.
/// </summary>
private static string MapFailureMessage(ZhaozhaoDesktopResultKind kind, ZhaozhaoDesktopAuthState authState) => kind switch
{
ZhaozhaoDesktopResultKind.TemporarilyUnavailable => LanKit.GetLan("work.unavailable", "朝朝 Work 暂时不可用"),
ZhaozhaoDesktopResultKind.AlreadyOpening => LanKit.GetLan("pet.alreadyOpening", "正在打开朝朝 claw"),
ZhaozhaoDesktopResultKind.DeploymentCancelled => LanKit.GetLan("pet.installCancelled", "已取消安装朝朝 claw"),
ZhaozhaoDesktopResultKind.DeploymentFailed => LanKit.GetLan("pet.installFailed", "朝朝 claw 安装失败，请检查磁盘空间和目录权限后重试"),
ZhaozhaoDesktopResultKind.ComponentDamaged => LanKit.GetLan("pet.clawDamaged", "朝朝 claw 组件损坏，请重新安装"),
ZhaozhaoDesktopResultKind.Incompatible => LanKit.GetLan("pet.incompatible", "版本不兼容，请更新客户端"),
ZhaozhaoDesktopResultKind.LoginFailed => authState == ZhaozhaoDesktopAuthState.Authorizing ? LanKit.GetLan("auth.loggingIn", "正在登录") : LanKit.GetLan("pet.loginFailed", "登录失败，请重试"),
ZhaozhaoDesktopResultKind.StartupTimeout => LanKit.GetLan("pet.startupTimeout", "朝朝 claw 启动超时，请稍候重试"),
ZhaozhaoDesktopResultKind.ProcessStartFailed => LanKit.GetLan("pet.processFailed", "朝朝 claw 进程启动失败，请查看日志"),
ZhaozhaoDesktopResultKind.HandshakeFailed => LanKit.GetLan("pet.handshakeFailed", "朝朝 claw 启动通信失败，请查看日志"),
ZhaozhaoDesktopResultKind.ConnectionFailed => LanKit.GetLan("pet.connectionFailed", "朝朝 claw 连接失败，请稍后重试"),
ZhaozhaoDesktopResultKind.UnsupportedPlatform => LanKit.GetLan("pet.incompatible", "版本不兼容，请更新客户端"),
_ => LanKit.GetLan("pet.loginFailed", "登录失败，请重试")
};
}

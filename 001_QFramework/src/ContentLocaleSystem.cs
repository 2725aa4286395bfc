/*
 * Keeps the signed-in account's content locale in step with the server. Refresh and Save only
 * queue work (readPending, pending) and call Pump. Pump runs one async loop at a time, guarded by
 * model.IsBusy. The loop reads the confirmed state when asked or when none is held. It then writes
 * either the queued save or, for an account not yet initialized, the current interface language,
 * sending the confirmed Revision. After every await it checks IsCurrent, so a session change or
 * deinit, which bumps sessionVersion, makes a running loop drop its results.
 */
using System.Threading.Tasks;
using QFramework;
/// <summary>内容语言读取、保存与账号收敛。</summary>
public sealed class ContentLocaleSystem : AbstractSystem
{
    private ContentLocaleModel model;
    private SaveRequest pending;
    private bool readPending;
    /// <summary>
    /// Set when initialization cannot map the interface language to a locale; the resource-state
    /// handler retries Refresh once remote resources are ready.
    /// </summary>
    private bool waitingForResources;
    private bool disposed;
    /// <summary>
    /// Bumped on each session change and on deinit; a Pump loop that captured an older value stops
    /// committing to the model.
    /// </summary>
    private int sessionVersion;
    /// <summary>
    /// Bumped by each Save and each session change; a finished write reports its error only if its
    /// Version still equals this.
    /// </summary>
    private int selectionVersion;
    private IUnRegister sessionSubscription;
    private IUnRegister resourceSubscription;

    protected override void OnInit()
    {
        model=this.GetModel<ContentLocaleModel>();
        sessionSubscription=this.RegisterEvent<AccountSessionChangedEvent>(OnSessionChanged);
        resourceSubscription=this.RegisterEvent<LanguageResourcesStateChangedEvent>(_ =>
        {
            // Refresh sets readPending, so the retry rereads the server state before trying
            // initialization again.
            if(waitingForResources&&!model.IsBusy&&this.GetModel<LanguageRuntimeModel>().RemoteReady)Refresh();
        });
    }
    protected override void OnDeinit()
    {
        disposed=true;
        // Makes any in-flight Pump fail IsCurrent after its await; the queued save then completes
        // with null, which releases its caller without an error message.
        sessionVersion++;
        sessionSubscription?.UnRegister();
        resourceSubscription?.UnRegister();
        pending?.Completed?.Invoke(null);
        pending=null;
    }

    private void OnSessionChanged(AccountSessionChangedEvent e)
    {
        this.GetSystem<LanguageSystem>().InvalidateSession(e.IsLoggedIn);
        sessionVersion++;selectionVersion++;
        pending?.Completed?.Invoke(null);
        pending=null;readPending=waitingForResources=false;
        // Confirmed is cleared so the next loop must read the new account's state before it
        // writes.
        model.Confirmed=null;model.IsBusy=false;model.LastError=null;
        this.SendEvent<ContentLocaleChangedEvent>();
        // Only a login starts a read; after a logout the model stays empty.
        if(e.IsLoggedIn)Refresh();
    }

    /// <summary>读取账号语言；忙碌时合并至当前账号代次完成。</summary>
    public void Refresh()
    {
        if(disposed||!this.GetModel<AccountSessionModel>().IsLoggedIn)return;
        // Calls made while a loop runs collapse into this one flag, which the running loop
        // consumes.
        readPending=true;
        Pump();
    }

    /// <summary>保存最后一次可解析的 BCP 47 值。</summary>
    public void Save(LanguageType language,System.Action<string> completed)
    {
        // Neither early exit touches pending, so a save queued earlier stays queued.
        if(disposed||!this.GetModel<AccountSessionModel>().IsLoggedIn)
        {
            completed?.Invoke(LanKit.GetLan("locale.loginToSave","界面语言已切换；登录后才能保存内容语言。"));
            return;
        }
        if(!this.GetSystem<LanguageSystem>().TryGetContentLocale(language,out var locale))
        {
            completed?.Invoke(LanKit.GetLan("locale.manifestUnavailableSave","界面语言已切换；语言清单暂不可用，内容语言尚未保存。"));
            return;
        }
        // Only the last save is kept: a replaced request completes with null, and
        // ++selectionVersion gives the new one a fresh Version.
        pending?.Completed?.Invoke(null);
        pending=new SaveRequest{Locale=locale,Completed=completed,Version=++selectionVersion};
        Pump();
    }

    private bool IsCurrent(int version,string token)
    {
        // The token comparison also catches a changed access token while the session version stays
        // the same.
        return !disposed&&version==sessionVersion&&this.GetModel<AccountSessionModel>().IsLoggedIn&&token==this.GetModel<AccountSessionModel>().AccessToken;
    }

    private async void Pump()
    {
        if(model.IsBusy||disposed)return;
        // Captured once; every later IsCurrent check compares against these values.
        var version=sessionVersion;var token=this.GetModel<AccountSessionModel>().AccessToken;
        if(!IsCurrent(version,token))return;
        model.IsBusy=true;model.LastError=null;this.SendEvent<ContentLocaleChangedEvent>();
        SaveRequest active=null;
        try
        {
            var api=new ContentLocaleApi(AIChannelFactory.CreateBackendHttpChannel());
            // Keeps going while work is queued, so requests made during an await are served by
            // this same run.
            while(IsCurrent(version,token)&&(readPending||pending!=null))
            {
                var doRead=readPending;readPending=false;
                // A read also happens when Confirmed is null, because the write needs its
                // Revision.
                if(doRead||model.Confirmed==null)
                {
                    // On a stale result the loop returns, and the finally then leaves IsBusy
                    // untouched.
                    var read=await Read(api);if(!IsCurrent(version,token))return;
                    if(read.State==null)
                    {
                        // 读取失败不能把上次确认值伪装成当前账号结果。
                        model.Confirmed=null;
                        FailPending(LanKit.GetLan("locale.readFailed","内容语言读取失败，请重新打开设置后重试。"));
                        return;
                    }
                    model.Confirmed=read.State;
                }
                active=pending;pending=null;
                // Example: pending is null and Confirmed.Initialized is false, so initializing is
                // true and the current interface language is written as the first value.
                var initializing=active==null&&!model.Confirmed.Initialized;
                waitingForResources=false;
                if(initializing)
                {
                    // 初始化原子写入最终确认的界面语言。
                    if(!this.GetSystem<LanguageSystem>().TryGetContentLocale(this.GetModel<SettingModel>().CurrentLanguage.Value,out var locale))
                    {
                        // 清单目录尚未确认时保持未初始化，不能把本地回退写成服务器决策。
                        waitingForResources=true;
                        return;
                    }
                    // Takes the current selectionVersion, so a Save made during this write makes
                    // the request stale and its error is not shown.
                    active=new SaveRequest{Locale=locale,Version=selectionVersion};
                }
                if(active!=null)
                {
                    var result=await Write(api,active.Locale,model.Confirmed.Revision);if(!IsCurrent(version,token))return;
                    // A failure that carries the server's Current state is treated as a revision
                    // conflict.
                    var conflict=result.Failure?.Current!=null;
                    string error=null;
                    if(result.State!=null)model.Confirmed=result.State;
                    else if(conflict)
                    {
                        model.Confirmed=result.Failure.Current;
                        // 冲突决策成立，但用户本次选择未被该决策覆盖。
                        if(!initializing||pending!=null)
                        {
                            // A user save, or a save queued during an initializing write, is
                            // failed; an initializing write with nothing queued accepts the other
                            // device's value silently.
                            error=LanKit.GetLan("locale.conflict","界面语言已切换；其他设备已修改内容语言，请再次选择后保存。");
                            FailPending(error);
                        }
                    }
                    else if(result.Failure?.RequiresReadBack==true)
                    {
                        // After an ambiguous failure the state is reread; the save counts as done
                        // only if the server now shows Initialized with the sent locale.
                        var read=await Read(api);if(!IsCurrent(version,token))return;
                        model.Confirmed=read.State;
                        if(read.State==null||!read.State.Initialized||read.State.ContentLocale!=active.Locale)
                        {
                            error=LanKit.GetLan("locale.saveUnconfirmed","界面语言已切换；内容语言保存未确认，请重试。");
                            FailPending(error);
                        }
                    }
                    else error=LanKit.GetLan("locale.saveFailed","界面语言已切换；内容语言保存失败，请重试。");
                    // Example: Save A gets Version 3, then Save B during A's write raises
                    // selectionVersion to 4, so A completes with null and only B's result reaches
                    // LastError.
                    if(active.Version==selectionVersion)
                    {
                        model.LastError=error;
                        active.Completed?.Invoke(error);
                    }
                    else active.Completed?.Invoke(null);
                    // Cleared so the finally does not complete the same request a second time.
                    active=null;
                }
            }
        }
        catch(System.Exception)
        {
            if(IsCurrent(version,token))
            {
                // An exception fails both the queued save and the active one with the same
                // message, but only while the loop is still current.
                var error=LanKit.GetLan("locale.syncFailed","内容语言同步失败，请重试。");
                FailPending(error);
                active?.Completed?.Invoke(error);
                active=null;
            }
        }
        finally
        {
            // 失效代次不再提交模型；未完成请求只解除调用方生命周期。
            active?.Completed?.Invoke(null);
            // A loop made stale by a session change leaves IsBusy to the new session, which already
            // reset it, and does not restart.
            if(!disposed&&version==sessionVersion)
            {
                model.IsBusy=false;this.SendEvent<ContentLocaleChangedEvent>();
                // Restarts if a request is still queued when the loop ends.
                if(readPending||pending!=null)Pump();
            }
        }
    }

    private void FailPending(string error)
    {
        // One failure ends all outstanding work: the queued read and save are both dropped, and
        // the save's caller receives the error.
        model.LastError=error;
        var request=pending;pending=null;readPending=false;
        request?.Completed?.Invoke(error);
    }

    private sealed class SaveRequest{public string Locale;public System.Action<string> Completed;public int Version;}
    /// <summary>
    /// Read and Write set exactly one of State or Failure.
    /// </summary>
    private sealed class Result{public ContentLocaleState State;public ContentLocaleFailure Failure;}

    private static Task<Result> Read(ContentLocaleApi api)
    {
        var done=new TaskCompletionSource<Result>();
        // Adapts the callback API to a Task; TrySetResult ignores any completion after the first.
        api.Read(AIRuntimeDriver.Instance,state=>done.TrySetResult(new Result{State=state}),error=>done.TrySetResult(new Result{Failure=error}));
        return done.Task;
    }
    private static Task<Result> Write(ContentLocaleApi api,string locale,long revision)
    {
        var done=new TaskCompletionSource<Result>();
        api.Set(AIRuntimeDriver.Instance,locale,revision,state=>done.TrySetResult(new Result{State=state}),error=>done.TrySetResult(new Result{Failure=error}));
        return done.Task;
    }
}

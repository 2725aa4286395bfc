using System;
using System.IO;
using System.Linq;
using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Account
{
    public class SessionTests
    {
        static AccountSessionModel Session => ProgramRun.App.GetModel<AccountSessionModel>();
        static bool AtState(LaunchState state) => ProgramRun.App.GetModel<LaunchModel>().CurrentState.Value == state;

        /// <summary>Sends a request over the program's backend channel and runs frames until it answers.</summary>
        static ChannelResponse Request(ProgramRun run, AIHttpMethod method, string path)
        {
            ChannelResponse answer = null;
            AIChannelFactory.CreateBackendHttpChannel().Send(AIRuntimeDriver.Instance,
                new ChannelRequest { Path = path, Method = method, Body = method == AIHttpMethod.Get ? null : "{}" },
                ok => answer = ok, failed => answer = failed);
            Assert.True(run.RunUntil(() => answer != null, 15), run.Log);
            return answer;
        }

        [Fact]
        public void SignInWarmsUpEntersTheGameAndTokenExpiryReturnsToTheLogin()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13700137000");
            var warmup = ProgramRun.App.GetModel<LaunchRemoteWarmupModel>();
            Assert.Equal(LaunchRemoteWarmupStage.Completed, warmup.Stage);
            Assert.True(warmup.TotalCount > 0, run.Log);

            // A password reset ends every session of the account on the server.
            run.Server("POST", "/auth/phone/code/send", new { phone = "13700137000", purpose = "reset_password" });
            run.Server("POST", "/auth/password/reset/phone", new { phone = "13700137000", new_password = "secret123", verification_code = run.Code("13700137000") });
            Assert.False(Request(run, AIHttpMethod.Get, "/notifications/summary").IsSuccess);
            Assert.True(run.RunUntil(() => AtState(LaunchState.AccountCheck) && LaunchLoginEntry.ActivePanel != null), run.Log);
            Assert.False(Session.HasAccessToken);
        }

        [Fact]
        public void UnauthorizedRequestRefreshesOnceAndRetriesOnlyAGet()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13700137001");
            run.Server("POST", "/__test/expire-access?account=13700137001");
            var token = Session.AccessToken;
            Assert.True(Request(run, AIHttpMethod.Get, "/notifications/summary").IsSuccess, run.Log);
            Assert.NotEqual(token, Session.AccessToken);
            Assert.Equal("2", Session.HostSession.credential_revision);

            run.Server("POST", "/__test/expire-access?account=13700137001");
            var post = Request(run, AIHttpMethod.Post, "/notifications/read");
            Assert.Equal("登录已恢复，本次操作未自动重发，请确认结果后重试。", post.Error);
            Assert.Equal("3", Session.HostSession?.credential_revision);
        }

        [Fact]
        public void LogoutReturnsToTheLoginAndQueuesTheRevocationOnlyForHttps()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13700137002");
            var sessionId = Session.HostSession.session_id;
            var done = false;
            ProgramRun.App.GetSystem<AccountAuthSystem>().LogoutWithRemoteWait(() => { done = true; LaunchLoginEntry.Open(); });
            Assert.True(run.RunUntil(() => done && AtState(LaunchState.AccountCheck) && LaunchLoginEntry.ActivePanel != null), run.Log);

            // The stand-in is http, so the background loop marks the revocation for attention instead of sending it.
            var pending = Session.Revocations.Single();
            Assert.Equal(sessionId, pending.SessionId);
            Assert.True(run.RunUntil(() => pending.RequiresAttention), run.Log);
            Assert.Contains(pending.Token, File.ReadAllText(Path.Combine(UnityEngine.Application.persistentDataPath, "account-session.bin")));

            // Pointed at the stand-in's https address, the loop sends it: the server ends that session and the entry is done.
            using (var standIn = new Tests.Pet.TrustedStandIn(run))
            {
                pending.Endpoint = standIn.Https.GetLeftPart(UriPartial.Authority) + "/";
                pending.RequiresAttention = false;
                Assert.True(run.RunUntil(() => Session.Revocations.Count == 0, 15), run.Log);
            }
            Assert.True(run.Store.Sessions.Values.Single(s => s.Id == sessionId).Revoked);
            run.SignInByPhone("13700137003");
        }
    }
}

using System.Linq;
using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Mail
{
    public class MailTests
    {
        [Fact]
        public void MailPushesRefreshTheListAndAMailIsReadClaimedIntoTheInventoryAndDeleted()
        {
            using var run = ProgramRun.Start();
            const string phone = "13800000090";
            run.SignInByPhone(phone);
            var mail = ProgramRun.App.GetModel<GameMailModel>();
            // Waiting for a connected socket as well, so the push below has a receiver.
            Assert.True(run.RunUntil(() => mail.HasSnapshot && !mail.Loading && (int)run.Server("GET", "/__test/sockets?account=" + phone)["data"]["count"] > 0), run.Log);
            int version = mail.SnapshotVersion;
            // The push makes the model load a new snapshot, which is seen as a higher
            // SnapshotVersion.
            run.Server("POST", "/__test/push?account=" + phone, new { type = "system_mail.updated", data = new { eventId = "evt_test", refreshWindowMs = 0 } });
            Assert.True(run.RunUntil(() => mail.SnapshotVersion > version), run.Log);
            // The test endpoint adds a mail with three cookies and returns its id.
            string id = (string)run.Server("POST", "/__test/mail?account=" + phone, new
            {
                title = "t", body = "b", attachments = new[] { new { assetType = "item", assetId = "food_matcha_cookie", quantity = 3 } }
            })["data"]["mailId"];
            Assert.True(run.RunUntil(() => mail.Find(id) != null), run.Log);
            ProgramRun.App.SendCommand(new GameMailDetailCommand { MailId = id });
            Assert.True(run.RunUntil(() => mail.Detail(id) != null), run.Log);
            ProgramRun.App.SendCommand(new GameMailReadCommand { MailId = id });
            // Reading the mail clears its red dot.
            Assert.True(run.RunUntil(() => mail.Find(id).reddot == null), run.Log);
            ProgramRun.App.SendCommand(new GameMailOperateCommand { Operation = "claim", MailIds = new[] { id } });
            var inventory = ProgramRun.App.GetModel<InventoryModel>();
            Assert.True(run.RunUntil(() => inventory.Items.Any(i => i.itemId == "food_matcha_cookie" && i.quantity == 3)), run.Log);
            ProgramRun.App.SendCommand(new GameMailOperateCommand { Operation = "delete", MailIds = new[] { id } });
            Assert.True(run.RunUntil(() => mail.Find(id) == null && !mail.Operating), run.Log);
        }

        [Fact]
        public void AClaimCutOffByLogoutIsResentFromTheJournalOnceWithItsRequestId()
        {
            using var run = ProgramRun.Start();
            var launch = ProgramRun.App.GetModel<LaunchModel>();
            const string email = "journal@example.com", password = "Secret123";
            var register = run.LoginPanel.RegisterForm;
            ProgramRun.Click(run.LoginPanel.BtnRegister);
            register.Fields[0].Input.text = email;
            Assert.True(run.Press(register.BtnSendCode).Success);
            Assert.True(run.Submit(register, email, run.Code(email), password, password).SignedIn, run.Log);
            var mail = ProgramRun.App.GetModel<GameMailModel>();
            Assert.True(run.RunUntil(() => launch.CurrentState.Value == LaunchState.EnterGame && mail.HasSnapshot && !mail.Loading, 20), run.Log);
            // A newly registered account has exactly one claimable mail. Single throws otherwise.
            string id = mail.Items.Single(m => m.canClaim).mailId;
            ProgramRun.App.SendCommand(new GameMailOperateCommand { Operation = "claim", MailIds = new[] { id } });
            string requestId = mail.Pending.RequestId;
            // A second claim while the first is pending keeps the same request id and does not
            // start another.
            ProgramRun.App.SendCommand(new GameMailOperateCommand { Operation = "claim", MailIds = new[] { id } });
            Assert.Equal(requestId, mail.Pending.RequestId);
            ProgramRun.App.GetSystem<AccountAuthSystem>().LogoutWithRemoteWait(null);
            // Logout clears Pending at once, but the journal keeps the claim.
            Assert.Null(mail.Pending);
            Assert.True(run.RunUntil(() => launch.CurrentState.Value == LaunchState.AccountCheck && LaunchLoginEntry.ActivePanel != null), run.Log);
            var login = run.SignInByEmail(email, password);
            Assert.True(login.SignedIn, login.Message + "\n" + run.Log);
            Assert.True(run.RunUntil(() => mail.LastResult != null), run.Log);
            // After signing in again, the claim is resent once with its original request id.
            Assert.Equal(requestId, mail.LastResult.requestId);
            Assert.Equal(1, mail.LastResult.succeededCount);
            var inventory = ProgramRun.App.GetModel<InventoryModel>();
            // The claimed quantity is the starter mail's own, 2.
            Assert.True(run.RunUntil(() => inventory.Items.Any(i => i.itemId == "food_matcha_cookie" && i.quantity == 2)), run.Log);
        }
    }
}

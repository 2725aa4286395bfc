using QFramework;
using Xunit;

namespace Tests.Account
{
    public class PhoneBindingTests
    {
        [Fact]
        public void BindAPhoneThenUnbindIt()
        {
            using var run = ProgramRun.Start();
            Stand.EmailAccount(run.Server, "eve@example.com", "secret123");
            Assert.True(run.SignInByEmail("eve@example.com", "secret123").SignedIn);
            var auth = ProgramRun.App.GetSystem<AccountAuthSystem>();
            var session = ProgramRun.App.GetModel<AccountSessionModel>();
            // Stays null until the binding event is raised, so the checks below also prove the
            // event fired.
            string heard = null;
            ProgramRun.App.RegisterEvent<AccountPhoneBindingChangedEvent>(e => heard = e.PhoneBinding);
            object reply = null;

            // What the bind popup's send-code and confirm buttons call.
            auth.SendPhoneCode("13600136000", AccountAuthSystem.PhoneCodePurposeBindPhone, r => reply = r, e => reply = e);
            Assert.True(run.RunUntil(() => reply != null) && reply is AccountPhoneCodeSendResponse, reply?.ToString());
            reply = null;
            auth.BindPhone("13600136000", run.Code("13600136000"), r => reply = r, e => reply = e);
            Assert.True(run.RunUntil(() => reply != null) && (reply as AccountPhoneBindResponse)?.data.bound == true, reply?.ToString());
            // The event carries the masked number: the first three and last four digits are kept
            // and the middle is starred.
            Assert.Equal("136****6000", heard);

            // The unbind popup sends the masked number the session holds.
            reply = null;
            auth.SendPhoneCode(session.PhoneBinding, AccountAuthSystem.PhoneCodePurposeUnbindPhone, r => reply = r, e => reply = e);
            Assert.True(run.RunUntil(() => reply != null) && reply is AccountPhoneCodeSendResponse, reply?.ToString());
            reply = null;
            // The session holds only the masked number, so the code is still looked up under the
            // full number.
            auth.UnbindPhone(session.PhoneBinding, run.Code("13600136000"), r => reply = r, e => reply = e);
            Assert.True(run.RunUntil(() => reply != null) && (reply as AccountPhoneUnbindResponse)?.data.unbound == true, reply?.ToString());
            // After unbinding, the event carries an empty string rather than null.
            Assert.Equal("", heard);
            Assert.False(session.HasPhoneBinding);
        }
    }
}

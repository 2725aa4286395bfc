using Newtonsoft.Json;
using Xunit;

namespace Tests.Account
{
    public class RulesTests
    {
        [Fact]
        public void CredentialRulesAndTheHostedLoginReplyCheck()
        {
            // The messages come from the program's language table, so the program runs (no server needed).
            using var run = ProgramRun.Start(withServer: false);
            Assert.True(AccountCredentialRules.TryValidateEmail("amy.b+tag@mail.example.com", out _));
            // Refused here: a domain without a dot, a doubled dot, a leading plus, and a numeric
            // last label.
            foreach (var email in new[] { "amy@example", "amy..b@example.com", "+amy@example.com", "amy@example.123" })
                Assert.False(AccountCredentialRules.TryValidateEmail(email, out _), email);
            // The country prefix, spaces and dashes are accepted; "0086" becomes "+86" and every
            // separator is removed.
            Assert.True(AccountCredentialRules.TryValidateMainlandChinaPhone("+86 138-0013-8000", out _));
            Assert.Equal("+8613800138000", AccountCredentialRules.NormalizePhoneNumber("0086 138 0013 8000"));
            // A masked number like the one a session holds must fail, as must a wrong second digit
            // and a ten-digit number.
            foreach (var phone in new[] { "12800138000", "1380013800", "138****8000" })
                Assert.False(AccountCredentialRules.TryValidateMainlandChinaPhone(phone, out _), phone);
            Assert.True(AccountCredentialRules.TryValidatePassword("Abc123!~", out _));
            // Too short, containing a space, containing non-ASCII letters, and 33 characters long
            // must all be refused.
            foreach (var password in new[] { "abc12", "abc 1234", "密码abc123", new string('a', 33) })
                Assert.False(AccountCredentialRules.TryValidatePassword(password, out _), password);
            Assert.True(AccountCredentialRules.TryValidateLoginAccount("13800138000", "official", out _));
            // The same number that passes for the official channel is refused for steam, with the
            // steam rule's own message.
            Assert.False(AccountCredentialRules.TryValidateLoginAccount("13800138000", "steam", out var steam));
            Assert.Equal(AccountCredentialRules.LoginAccountSteamRuleMessage, steam);

            var reply = JsonConvert.DeserializeObject<AccountLoginPasswordResponse>(@"{""code"":200,""data"":{
                ""host_session"":{""uuid"":""u1"",""session_id"":""s1"",""credential_revision"":""1"",""refresh_replay_window_seconds"":120,
                    ""access_expires_at"":""2030-01-01T00:00:00Z"",""refresh_expires_at"":""2030-02-01T00:00:00Z"",""revocation_token"":""rv""},
                ""token_type"":""Bearer"",""access_token"":""at"",""refresh_token"":""rt"",""expires_in"":3600,""refresh_expires_in"":86400,""memory_namespace_id"":""m1""}}").data;
            // A complete hosted reply passes; a null host_session alone is enough to make it fail.
            Assert.True(AccountHostedProtocol.IsValid(reply.host_session, reply.access_token, reply.refresh_token, reply.memory_namespace_id, reply.expires_in, reply.refresh_expires_in, reply.token_type));
            Assert.False(AccountHostedProtocol.IsValid(null, reply.access_token, reply.refresh_token, reply.memory_namespace_id, reply.expires_in, reply.refresh_expires_in, reply.token_type));
        }
    }
}

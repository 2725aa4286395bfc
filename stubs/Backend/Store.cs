// Plain stand-in of the program's server: the in-memory state (accounts, sessions, codes and each user's game state).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public sealed class BackendOptions
    {
        public int AccessTokenSeconds = 3600;
        public int RefreshTokenSeconds = 30 * 24 * 3600;
        public int RefreshReplayWindowSeconds = 120;
        public int CodeCooldownSeconds = 60;
        public int CodeLifetimeSeconds = 600;
        public int OrderLifetimeSeconds = 15 * 60;
        public bool LogRequests = true;
        // Where the https certificate's public part is written (PEM), so a program started beside the stand-in can trust it.
        public string CertificateFile;
    }

    public sealed class Account
    {
        public string Id;
        public string Email;
        public string Phone;
        public byte[] PasswordSalt;
        public byte[] PasswordHash;
        public DateTimeOffset CreatedAt;
        // Day zero of the pet's journeys (the sign-up day; a test may move it back to let days pass).
        public DateTimeOffset TravelStart;
        public string MemoryNamespace;
        public readonly UserState State = new UserState();

        public void SetPassword(string password)
        {
            PasswordSalt = RandomNumberGenerator.GetBytes(16);
            PasswordHash = Derive(password, PasswordSalt);
        }

        public bool CheckPassword(string password) =>
            PasswordHash != null && password != null && CryptographicOperations.FixedTimeEquals(PasswordHash, Derive(password, PasswordSalt));

        static byte[] Derive(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10000, HashAlgorithmName.SHA256, 32);

        public string MaskedPhone => string.IsNullOrEmpty(Phone) || Phone.Length < 7 ? string.Empty
            : Phone.Substring(0, 3) + "****" + Phone.Substring(Phone.Length - 4);
    }

    public sealed class Session
    {
        public string Id;
        public Account Account;
        public string DeviceId;
        public long Revision;
        public string AccessToken;
        public DateTimeOffset AccessExpiresAt;
        public string RefreshToken;
        public DateTimeOffset RefreshExpiresAt;
        public string RevocationToken;
        public bool Revoked;
        // The last refresh, kept for a retry of the same refresh_request_id inside the replay window.
        public string LastRefreshRequestId;
        public string PreviousRefreshToken;
        public DateTimeOffset LastRefreshAt;
        public JObject LastRefreshData;
    }

    public sealed class CodeEntry
    {
        public string Target;
        public string Purpose;
        public string Code;
        public DateTimeOffset SentAt;
        public DateTimeOffset ExpiresAt;
        public bool Used;
        public int FailedAttempts;
    }

    public sealed class Notice
    {
        public string Id;
        public string Category;
        public DateTimeOffset Time;
        public bool Read;
    }

    public sealed class OwnedItem
    {
        public string ItemId;
        public int Quantity;
        public DateTimeOffset ObtainedAt;
        public string ObtainedLocation;
        public string ReddotId;
    }

    public sealed class Memo
    {
        public string Id;
        public string Content;
        public JObject Schedule;
        public int Priority;
        public int? RemindOffsetMinutes;
        public bool Completed;
        public DateTimeOffset CreatedAt;
        public DateTimeOffset UpdatedAt;
        public int Version = 1;
        public string LastReminderKey;
    }

    public sealed class MemoConfirmation
    {
        public string Id;
        public string SourceRequestId;
        public string SkillId;
        public string Action;
        public JObject Memo;
        public string TargetMemoId;
        public DateTimeOffset ExpiresAt;
        public string Decision;
        public JObject Result;
    }

    public sealed class MailAttachment
    {
        public string AttachmentId;
        public string AssetType;
        public string AssetId;
        public int Quantity;
    }

    public sealed class Mail
    {
        public string Id;
        public string Title;
        public string Body;
        public string SenderName;
        public string Signature;
        public string ContentLocale;
        public DateTimeOffset SentAt;
        public DateTimeOffset ExpiresAt;
        public List<MailAttachment> Attachments = new List<MailAttachment>();
        public bool Claimed;
        public string ClaimId;
        public DateTimeOffset? ClaimedAt;
        public string ReddotId;
    }

    public sealed class CreditsGroup
    {
        public string GroupId;
        public string SourceType;
        public string Label;
        public string PeriodId;
        public decimal Remaining;
        public DateTimeOffset? ExpiresAt;
    }

    public sealed class Order
    {
        public string Id;
        public Account Account;
        public string ProductId;
        public string Channel;
        public string Method;
        public string Status;
        public long Version = 1;
        public string ClientRequestId;
        public string CancelRequestId;
        public DateTimeOffset CreatedAt;
        public DateTimeOffset ExpiresAt;
        public DateTimeOffset? PaidAt;
        public DateTimeOffset? FulfilledAt;
        public long? CreditsVersion;
        public long? SubscriptionVersion;
    }

    public sealed class Quote
    {
        public string Id;
        public Account Account;
        public string ProductId;
        public string Channel;
        public string Method;
        public DateTimeOffset ExpiresAt;
    }

    public sealed class TarotLaunch
    {
        public string Id;
        public string Secret;
        public Account Account;
        public string Status;
        public DateTimeOffset ExpiresAt;
    }

    public sealed class VoiceSession
    {
        public string Id;
        public Account Account;
        public string Ticket;
        public DateTimeOffset TicketExpiresAt;
        public bool TicketUsed;
        public bool Active;
        public bool Ended;
    }

    public sealed class TravelEvent
    {
        public string EventId;
        public string RunId;
        public JObject Payload;
        public DateTimeOffset ExpiresAt;
    }

    public sealed class UserState
    {
        public bool TtsEnabled = true;
        public int OutputLanguage = 1;
        public string ContentLocale = "zh-CN";
        public bool LocaleInitialized;
        public long LocaleRevision;
        public readonly Dictionary<string, long> Wallet = new Dictionary<string, long>();
        public long WalletSeq = 1;
        public long StaminaNatural = 60;
        public long StaminaVersion = 1;
        public readonly Dictionary<string, Memo> Memos = new Dictionary<string, Memo>();
        public readonly Dictionary<string, MemoConfirmation> MemoConfirmations = new Dictionary<string, MemoConfirmation>();
        public readonly Dictionary<string, Notice> Notices = new Dictionary<string, Notice>();
        public readonly Dictionary<string, OwnedItem> Inventory = new Dictionary<string, OwnedItem>();
        public readonly Dictionary<string, OwnedItem> Wallpapers = new Dictionary<string, OwnedItem>();
        public readonly HashSet<string> FavoriteWallpapers = new HashSet<string>();
        public string CurrentWallpaperId = string.Empty;
        public readonly List<Mail> Mails = new List<Mail>();
        public readonly Dictionary<string, DateTimeOffset> DeletedMails = new Dictionary<string, DateTimeOffset>();
        public readonly Dictionary<string, JObject> MailRequests = new Dictionary<string, JObject>();
        public readonly List<CreditsGroup> Credits = new List<CreditsGroup>();
        public long CreditsVersion = 1;
        public long SubscriptionVersion = 1;
        public string MembershipTierId;
        public string MembershipProductId;
        public DateTimeOffset? MembershipStartsAt;
        public DateTimeOffset? MembershipEndsAt;
        public int AffinityLevel = 1;
        public int AffinityExp;
        public long AffinitySeq = 1;
        public string CompanionMode = "daily";
        public int PetClicks;
        public readonly HashSet<string> PinnedCities = new HashSet<string>();
        public readonly HashSet<string> ReadLetters = new HashSet<string>();
        public int RewardedRuns;
        public readonly List<JObject> UnshownRewards = new List<JObject>();
        public readonly List<TravelEvent> TravelEvents = new List<TravelEvent>();
        public readonly Dictionary<string, string> Equipment = new Dictionary<string, string>();
        public string TravelPhaseKey;
        public readonly HashSet<string> PinnedSpots = new HashSet<string>();
        public readonly List<MemoryEntry> CloudMemories = new List<MemoryEntry>();
        public readonly List<string> Feedback = new List<string>();
        // Owned skills (id -> expiry) and the two chat skill slots; shop purchases per goods and replies per requestId.
        public readonly Dictionary<string, DateTimeOffset> Skills = new Dictionary<string, DateTimeOffset>();
        public readonly string[] SkillSlots = new string[2];
        public readonly Dictionary<string, int> ShopPurchases = new Dictionary<string, int>();
        public readonly Dictionary<string, JObject> ShopRequests = new Dictionary<string, JObject>();
        // The skill id of each chat message answered, in order (read by GET /__test/chat/skills).
        public readonly List<string> ChatSkillIds = new List<string>();
    }

    public sealed class Store
    {
        public readonly object Gate = new object();
        public readonly BackendOptions Options;
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        public readonly Dictionary<string, CodeEntry> Codes = new Dictionary<string, CodeEntry>();
        public readonly List<CodeEntry> CodeLog = new List<CodeEntry>();
        public readonly Dictionary<string, Order> Orders = new Dictionary<string, Order>();
        public readonly Dictionary<string, Quote> Quotes = new Dictionary<string, Quote>();
        public readonly Dictionary<string, TarotLaunch> Tarot = new Dictionary<string, TarotLaunch>();
        public readonly Dictionary<string, VoiceSession> Voice = new Dictionary<string, VoiceSession>();
        // Name prefixes of generated images that the media host answers 404 for (a test's missing CDN files).
        public readonly HashSet<string> MissingMedia = new HashSet<string>();
        public readonly ChatHub Hub;

        public Store(BackendOptions options)
        {
            Options = options ?? new BackendOptions();
            Hub = new ChatHub(this);
        }

        public static void Log(string text) => Console.WriteLine("[backend] " + text);

        public Account FindByEmail(string email) =>
            email == null ? null : Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

        public Account FindByPhone(string phone) =>
            phone == null ? null : Accounts.Values.FirstOrDefault(a => a.Phone == phone);

        // A test's way to name an account: its uuid, e-mail or phone.
        public Account FindAccount(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            key = key.Trim();
            if (Accounts.TryGetValue(key, out var byId)) return byId;
            return FindByEmail(key) ?? FindByPhone(Accounts.Values.Any(a => a.Phone == key) ? key : Phones.Normalize(key));
        }

        public Session FindByAccess(string token) =>
            string.IsNullOrEmpty(token) ? null : Sessions.Values.FirstOrDefault(s => s.AccessToken == token);

        public Account CreateAccount(string email, string phone, string password)
        {
            var account = new Account
            {
                Id = Guid.NewGuid().ToString("D"),
                Email = email,
                Phone = phone,
                CreatedAt = Time.Now
            };
            account.TravelStart = account.CreatedAt;
            account.MemoryNamespace = "mem_" + account.Id.Replace("-", "").Substring(0, 16);
            if (password != null) account.SetPassword(password);
            Accounts[account.Id] = account;
            Game.SetUpNewAccount(this, account);
            Log("account created " + account.Id + " (" + (email ?? phone) + ")");
            return account;
        }
    }

    public static class Phones
    {
        // Digits only, without a leading +86 / 86 country code.
        public static string Normalize(string phone)
        {
            if (phone == null) return null;
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            if (digits.Length == 13 && digits.StartsWith("86")) digits = digits.Substring(2);
            return digits;
        }

        public static bool IsValid(string phone) =>
            phone != null && phone.Length == 11 && phone[0] == '1' && phone[1] >= '3' && phone[1] <= '9';
    }
}

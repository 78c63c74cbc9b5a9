using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A login session of an account (dbo.Session): created by Login, bound again by
    /// ConnectSession on later requests, ended by LogOut.
    /// </summary>
    public class Session : InShopItem
    {
        private readonly BusinessCore _core;
        private Account _userAccount;
        private Nest _userNest;
        private int _idNest;

        private Session(BusinessCore core)
        {
            _core = core;
        }

        public int IDSession { get; private set; }

        public int IDAccount { get; private set; }

        public DateTime CreatedOn { get; private set; }

        public DateTime LastAccessOn { get; private set; }

        /// <summary>
        /// False once the session was logged out.
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// The account the session belongs to.
        /// </summary>
        public Account UserAccount
        {
            get
            {
                if (_userAccount == null)
                    _userAccount = new Account(_core, IDAccount);
                return _userAccount;
            }
        }

        /// <summary>
        /// The nest changes of this session are stamped with; stored with the session.
        /// </summary>
        public Nest UserNest
        {
            get
            {
                if (_userNest == null && _idNest > 0)
                    _userNest = new Nest(_core, _idNest);
                return _userNest;
            }
            set
            {
                _userNest = value;
                _idNest = value != null ? value.IDNest : 0;
                _core.DBEngineMod.ExecuteNonQuery(CommandType.Text,
                    "UPDATE dbo.Session SET intIDNest = @intIDNest WHERE intIDSession = @intIDSession",
                    new SqlParameter("@intIDNest", _idNest > 0 ? (object)_idNest : DBNull.Value),
                    new SqlParameter("@intIDSession", IDSession));
            }
        }

        internal static Session Create(BusinessCore core, Account account)
        {
            DateTime now = DateTime.Now;
            object id = core.DBEngineMod.ExecuteScalar(CommandType.Text,
                "INSERT INTO dbo.Session (intIDAccount, datCreatedOn, datLastAccessOn, bitActive) VALUES (@intIDAccount, @now, @now, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                new SqlParameter("@intIDAccount", account.IDAccount),
                new SqlParameter("@now", now));
            Session session = new Session(core);
            session.IDSession = Convert.ToInt32(id);
            session.IDAccount = account.IDAccount;
            session._userAccount = account;
            session.CreatedOn = now;
            session.LastAccessOn = now;
            session.IsActive = true;
            return session;
        }

        internal static Session Load(BusinessCore core, int idSession)
        {
            using (SqlDataReader r = core.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT intIDSession, intIDAccount, intIDNest, datCreatedOn, datLastAccessOn, bitActive FROM dbo.Session WHERE intIDSession = @intIDSession",
                new SqlParameter("@intIDSession", idSession)))
            {
                if (!r.Read())
                    return null;
                Session session = new Session(core);
                session.IDSession = BaseBusinessObject.ReadInt(r, "intIDSession");
                session.IDAccount = BaseBusinessObject.ReadInt(r, "intIDAccount");
                session._idNest = BaseBusinessObject.ReadInt(r, "intIDNest");
                session.CreatedOn = BaseBusinessObject.ReadDate(r, "datCreatedOn");
                session.LastAccessOn = BaseBusinessObject.ReadDate(r, "datLastAccessOn");
                session.IsActive = BaseBusinessObject.ReadBool(r, "bitActive");
                return session;
            }
        }

        /// <summary>
        /// Stamps the last access of the session.
        /// </summary>
        internal void Touch()
        {
            LastAccessOn = DateTime.Now;
            _core.DBEngineMod.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.Session SET datLastAccessOn = @now WHERE intIDSession = @intIDSession",
                new SqlParameter("@now", LastAccessOn),
                new SqlParameter("@intIDSession", IDSession));
        }

        /// <summary>
        /// Ends the session in the database.
        /// </summary>
        internal void Deactivate()
        {
            IsActive = false;
            _core.DBEngineMod.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.Session SET bitActive = 0, datLoggedOutOn = @now WHERE intIDSession = @intIDSession",
                new SqlParameter("@now", DateTime.Now),
                new SqlParameter("@intIDSession", IDSession));
        }
    }

    /// <summary>
    /// Values of the visitor's front-end session: the ASP.NET session of the current request,
    /// or an own store where there is none (background work) or after
    /// <see cref="CopyToInternal"/> detached a copy from the request.
    /// </summary>
    public class InshopSessionState : IEnumerable
    {
        private Hashtable _internal;

        private HttpSessionState http
        {
            get
            {
                if (_internal != null)
                    return null;
                HttpContext context = HttpContext.Current;
                return context != null ? context.Session : null;
            }
        }

        private Hashtable store
        {
            get
            {
                if (_internal == null)
                    _internal = new Hashtable(StringComparer.OrdinalIgnoreCase);
                return _internal;
            }
        }

        /// <summary>
        /// Value of the key, or null.
        /// </summary>
        public object this[string key]
        {
            get
            {
                HttpSessionState s = http;
                return s != null ? s[key] : store[key];
            }
            set
            {
                HttpSessionState s = http;
                if (s != null)
                    s[key] = value;
                else
                    store[key] = value;
            }
        }

        /// <summary>
        /// Number of stored values.
        /// </summary>
        public int Count
        {
            get
            {
                HttpSessionState s = http;
                return s != null ? s.Count : store.Count;
            }
        }

        /// <summary>
        /// True for the first request of an ASP.NET session; outside a request true until
        /// something is stored.
        /// </summary>
        public bool IsNewSession
        {
            get
            {
                HttpSessionState s = http;
                if (s != null)
                    return s.IsNewSession;
                return store.Count == 0;
            }
        }

        public void Add(string key, object value)
        {
            HttpSessionState s = http;
            if (s != null)
                s.Add(key, value);
            else
                store[key] = value;
        }

        public bool ContainsKey(string key)
        {
            HttpSessionState s = http;
            if (s != null)
            {
                foreach (string k in s.Keys)
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                        return true;
                return false;
            }
            return store.ContainsKey(key);
        }

        public void Remove(string key)
        {
            HttpSessionState s = http;
            if (s != null)
                s.Remove(key);
            else
                store.Remove(key);
        }

        /// <summary>
        /// Copies the keys into the array from the given index.
        /// </summary>
        public void CopyTo(string[] keys, int index)
        {
            HttpSessionState s = http;
            if (s != null)
                s.CopyTo(keys, index);
            else
                store.Keys.CopyTo(keys, index);
        }

        /// <summary>
        /// Detaches the state from the request: the values of the ASP.NET session are copied
        /// into the own store, which is used from now on (for work that outlives the request).
        /// </summary>
        public void CopyToInternal()
        {
            HttpSessionState s = http;
            Hashtable copy = new Hashtable(StringComparer.OrdinalIgnoreCase);
            if (s != null)
            {
                foreach (string key in s.Keys)
                    copy[key] = s[key];
            }
            else if (_internal != null)
            {
                foreach (DictionaryEntry e in _internal)
                    copy[e.Key] = e.Value;
            }
            _internal = copy;
        }

        /// <summary>
        /// Enumerates the keys (strings).
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            HttpSessionState s = http;
            if (s != null)
            {
                string[] keys = new string[s.Count];
                s.CopyTo(keys, 0);
                return keys.GetEnumerator();
            }
            object[] own = new object[store.Count];
            store.Keys.CopyTo(own, 0);
            return own.GetEnumerator();
        }
    }

    /// <summary>
    /// One-time tokens that carry a login to another web or catalogue of the shop: a token is
    /// registered for an account and may be redeemed once within <see cref="Validity"/>.
    /// </summary>
    public class LoginSharingTable
    {
        /// <summary>
        /// How long a registered token stays valid.
        /// </summary>
        public static readonly TimeSpan Validity = TimeSpan.FromMinutes(5);

        private struct Entry
        {
            public int IDAccount;
            public DateTime Expires;
        }

        private readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>
        /// Registers the token for the account.
        /// </summary>
        public void RegisterUserID(string userID, int idAccount)
        {
            removeExpired();
            _entries[userID] = new Entry { IDAccount = idAccount, Expires = DateTime.Now + Validity };
        }

        /// <summary>
        /// Redeems the token: the account ID, or 0 for an unknown, used or expired token.
        /// </summary>
        public int GetValidIDAccount(string userID)
        {
            if (string.IsNullOrEmpty(userID))
                return 0;
            Entry entry;
            if (!_entries.TryRemove(userID, out entry))
                return 0;
            return entry.Expires >= DateTime.Now ? entry.IDAccount : 0;
        }

        private void removeExpired()
        {
            DateTime now = DateTime.Now;
            foreach (var pair in _entries)
            {
                if (pair.Value.Expires < now)
                {
                    Entry removed;
                    _entries.TryRemove(pair.Key, out removed);
                }
            }
        }
    }
}

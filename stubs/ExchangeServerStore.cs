// Stand-in for the Exchange server behind the EWS client stand-in (ExchangeWebServices.cs): the
// server's endpoint, version, autodiscover redirection and mailboxes, read from the JSON store file
// named by the environment variable EWS_STUB_STORE. The README describes the file's format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    internal class ExchangeServerStore
    {
        public string Url { get; set; }
        public string Version { get; set; }
        public string AutodiscoverUrl { get; set; }
        public List<StoreMailbox> Mailboxes { get; set; } = new List<StoreMailbox>();

        /// <summary>
        /// Reads the store file and gives every folder and item its place, from which the ids
        /// are derived.
        /// </summary>
        internal static ExchangeServerStore Load()
        {
            string path = Environment.GetEnvironmentVariable("EWS_STUB_STORE");
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("EWS_STUB_STORE does not name an Exchange store file.");
            }
            ExchangeServerStore store = JsonConvert.DeserializeObject<ExchangeServerStore>(File.ReadAllText(path));
            foreach (StoreMailbox mailbox in store.Mailboxes)
            {
                mailbox.Contacts.Place(mailbox, "");
            }
            return store;
        }

        internal StoreMailbox Find(string SmtpAddress)
        {
            return this.Mailboxes.FirstOrDefault(m => string.Equals(m.SmtpAddress, SmtpAddress, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Answers as the server does to credentials that match no mailbox: 401.
        /// </summary>
        internal StoreMailbox Authenticate(WebCredentials Credentials)
        {
            StoreMailbox mailbox = Credentials == null ? null : this.Find(Credentials.UserName);
            if (mailbox == null || mailbox.Password != Credentials.Password)
            {
                throw new HttpRequestException("The remote server returned an error: (401) Unauthorized.", null, HttpStatusCode.Unauthorized);
            }
            return mailbox;
        }
    }

    internal class StoreMailbox
    {
        public string SmtpAddress { get; set; }
        public string Password { get; set; }
        public string UserDN { get; set; }
        public string InternalRpcClientServer { get; set; }
        public StoreFolder Contacts { get; set; }

        internal byte[] StoreEntryId
        {
            get { return StoreItem.EntryIdOf("store:" + this.SmtpAddress); }
        }

        internal IEnumerable<StoreItem> AllItems()
        {
            return this.Contacts.AllItems();
        }
    }

    internal class StoreFolder
    {
        public string DisplayName { get; set; }
        public List<StoreItem> Items { get; set; } = new List<StoreItem>();
        public List<StoreFolder> Folders { get; set; } = new List<StoreFolder>();

        internal void Place(StoreMailbox Mailbox, string Place)
        {
            for (int i = 0; i < this.Items.Count; i++)
            {
                this.Items[i].Mailbox = Mailbox;
                this.Items[i].Place = Mailbox.SmtpAddress + "/" + Place + "#" + i;
            }
            for (int i = 0; i < this.Folders.Count; i++)
            {
                this.Folders[i].Place(Mailbox, Place + i + "/");
            }
        }

        internal IEnumerable<StoreItem> AllItems()
        {
            return this.Items.Concat(this.Folders.SelectMany(f => f.AllItems()));
        }
    }

    /// <summary>
    /// A contact, unless ItemClass names another kind such as IPM.DistList.
    /// </summary>
    internal class StoreItem
    {
        public string ItemClass { get; set; }
        public string FullName { get; set; }
        public string CompanyName { get; set; }
        public Dictionary<PhoneNumberKey, string> PhoneNumbers { get; set; } = new Dictionary<PhoneNumberKey, string>();

        internal StoreMailbox Mailbox { get; set; }
        internal string Place { get; set; }

        internal bool IsContact
        {
            get { return this.ItemClass == null || this.ItemClass == "IPM.Contact"; }
        }

        internal string UniqueId
        {
            get { return Convert.ToBase64String(Encoding.UTF8.GetBytes("item:" + this.Place)); }
        }

        internal byte[] EntryId
        {
            get { return EntryIdOf("item:" + this.Place); }
        }

        /// <summary>
        /// Four flag bytes, then the place.
        /// </summary>
        internal static byte[] EntryIdOf(string Place)
        {
            return new byte[4].Concat(Encoding.UTF8.GetBytes(Place)).ToArray();
        }
    }
}

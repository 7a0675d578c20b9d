// Stand-in for the EWS managed client library (namespaces Microsoft.Exchange.WebServices.Data and
// .Autodiscover), which no registry serves. It has only the types and members that src/ calls; each
// call that would reach the Exchange server is answered from the store in ExchangeServerStore.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace Microsoft.Exchange.WebServices.Data
{
    #region Enumerations
    public enum ExchangeVersion
    {
        Exchange2010_SP2,
        Exchange2013
    }

    public enum WellKnownFolderName
    {
        Contacts
    }

    public enum BasePropertySet
    {
        IdOnly,
        FirstClassProperties
    }

    public enum MapiPropertyType
    {
        Binary
    }

    public enum IdFormat
    {
        EwsId,
        EntryId
    }

    public enum PhoneNumberKey
    {
        AssistantPhone,
        BusinessFax,
        BusinessPhone,
        BusinessPhone2,
        Callback,
        CarPhone,
        CompanyMainPhone,
        HomeFax,
        HomePhone,
        HomePhone2,
        Isdn,
        MobilePhone,
        OtherFax,
        OtherTelephone,
        Pager,
        PrimaryPhone,
        RadioPhone,
        Telex,
        TtyTddPhone
    }
    #endregion

    public class AutodiscoverLocalException : Exception
    {
        public AutodiscoverLocalException(string message) : base(message)
        {
        }
    }

    public class WebCredentials
    {
        public WebCredentials(string UserName, string Password)
        {
            this.UserName = UserName;
            this.Password = Password;
        }

        internal string UserName { get; }
        internal string Password { get; }
    }

    public class ExchangeService
    {
        private ExchangeServerStore _store;

        /// <summary>
        /// RequestedServerVersion is ignored here; the library keeps it as the service's
        /// RequestedServerVersion.
        /// </summary>
        public ExchangeService(ExchangeVersion RequestedServerVersion)
        {
        }

        public WebCredentials Credentials { get; set; }
        public Uri Url { get; set; }

        /// <summary>
        /// The server's version, from the store.
        /// </summary>
        public ExchangeServerInfo ServerInfo
        {
            // The value is read from the store at any time, whereas the library fills ServerInfo
            // from server responses, so it is null there before the first call. The second version
            // part, the minor version, is skipped: "15.1.2507.6" gives MajorVersion 15,
            // MajorBuildNumber 2507 and MinorBuildNumber 6.
            get
            {
                int[] parts = this.Store.Version.Split('.').Select(int.Parse).ToArray();
                return new ExchangeServerInfo(parts[0], parts[2], parts[3]);
            }
        }

        /// <summary>
        /// The store is read when a call first needs the server.
        /// </summary>
        internal ExchangeServerStore Store
        {
            get { return this._store ?? (this._store = ExchangeServerStore.Load()); }
        }

        /// <summary>
        /// Discovery for the address's domain is redirected to the store's AutodiscoverUrl, which
        /// the callback must accept.
        /// </summary>
        public void AutodiscoverUrl(string EmailAddress, Func<string, bool> ValidateRedirectionUrlCallback)
        {
            string domain = EmailAddress.Substring(EmailAddress.IndexOf('@') + 1);
            if (!this.Store.Mailboxes.Any(m => m.SmtpAddress.EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase)))
            {
                throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
            }
            if (!ValidateRedirectionUrlCallback(this.Store.AutodiscoverUrl))
            {
                throw new AutodiscoverLocalException("Autodiscover blocked a potentially insecure redirection to " + this.Store.AutodiscoverUrl + ".");
            }
            this.Store.Authenticate(this.Credentials);
            this.Url = new Uri(this.Store.Url);
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName ParentFolderName, ItemView View)
        {
            // ParentFolderName is ignored: the search always runs in the connected mailbox's
            // Contacts folder, where the library searches the named folder.
            return this.FindItems(this.Connect().Contacts, View);
        }

        public FindFoldersResults FindFolders(FolderId ParentFolderId, FolderView View)
        {
            this.Connect();
            return new FindFoldersResults(ParentFolderId.Folder.Folders.Select(f => new Folder(this, f)).ToList(), View.Offset, View.PageSize);
        }

        /// <summary>
        /// Turns an entry id (base64) into the item's unique id, or a unique id into its entry id.
        /// </summary>
        public AlternateId ConvertId(AlternateId Id, IdFormat DestinationFormat)
        {
            this.Connect();
            StoreMailbox mailbox = this.Store.Find(Id.Mailbox);
            StoreItem item = mailbox == null ? null : mailbox.AllItems().FirstOrDefault(i => Id.UniqueId == (Id.Format == IdFormat.EntryId ? Convert.ToBase64String(i.EntryId) : i.UniqueId));
            if (item == null)
            {
                throw new InvalidOperationException("The specified object was not found in the store.");
            }
            return new AlternateId
            {
                Format = DestinationFormat,
                Mailbox = Id.Mailbox,
                UniqueId = DestinationFormat == IdFormat.EntryId ? Convert.ToBase64String(item.EntryId) : item.UniqueId
            };
        }

        internal FindItemsResults<Item> FindItems(StoreFolder Folder, ItemView View)
        {
            this.Connect();
            List<Item> items = Folder.Items.Select(i => i.IsContact ? new Contact(this, i, View.PropertySet) : new Item(this, i, View.PropertySet)).ToList();
            return new FindItemsResults<Item>(items, View.Offset, View.PageSize);
        }

        /// <summary>
        /// Every call that reaches the server: the Url must be the server's, and the credentials
        /// those of a mailbox, which is the one read.
        /// </summary>
        internal StoreMailbox Connect()
        {
            if (!new Uri(this.Store.Url).Equals(this.Url))
            {
                throw new HttpRequestException(HttpRequestError.NameResolutionError, "No such host is known. (" + (this.Url == null ? "no Url" : this.Url.Host) + ")");
            }
            return this.Store.Authenticate(this.Credentials);
        }
    }

    public class ExchangeServerInfo
    {
        internal ExchangeServerInfo(int MajorVersion, int MajorBuildNumber, int MinorBuildNumber)
        {
            this.MajorVersion = MajorVersion;
            this.MajorBuildNumber = MajorBuildNumber;
            this.MinorBuildNumber = MinorBuildNumber;
        }

        public int MajorVersion { get; }
        public int MajorBuildNumber { get; }
        public int MinorBuildNumber { get; }
    }

    #region Properties
    public abstract class PropertyDefinitionBase
    {
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
    }

    /// <summary>
    /// Two definitions with the same tag and type name the same property.
    /// </summary>
    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        private readonly int _tag;
        private readonly MapiPropertyType _type;

        public ExtendedPropertyDefinition(int Tag, MapiPropertyType MapiType)
        {
            this._tag = Tag;
            this._type = MapiType;
        }

        public override bool Equals(object obj)
        {
            ExtendedPropertyDefinition other = obj as ExtendedPropertyDefinition;
            return other != null && other._tag == this._tag && other._type == this._type;
        }

        public override int GetHashCode()
        {
            return this._tag;
        }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition StoreEntryId = new PropertyDefinition();
        public static readonly PropertyDefinition WebClientReadFormQueryString = new PropertyDefinition();
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition();
        public static readonly PropertyDefinition TotalCount = new PropertyDefinition();
    }

    /// <summary>
    /// Folder properties, names and phone numbers are always loaded; the entry ids and the read
    /// form query string only where a property set names them.
    /// </summary>
    public class PropertySet
    {
        private readonly List<PropertyDefinitionBase> _properties = new List<PropertyDefinitionBase>();

        /// <summary>
        /// BasePropertySet is ignored and only the additional properties are recorded, so a set
        /// names just what it lists, also for FirstClassProperties.
        /// </summary>
        public PropertySet(BasePropertySet BasePropertySet, params PropertyDefinitionBase[] AdditionalProperties)
        {
            this._properties.AddRange(AdditionalProperties);
        }

        public PropertySet(params PropertyDefinitionBase[] AdditionalProperties) : this(BasePropertySet.IdOnly, AdditionalProperties)
        {
        }

        public void Add(PropertyDefinitionBase Property)
        {
            this._properties.Add(Property);
        }

        internal bool Names(PropertyDefinitionBase Property)
        {
            return this._properties.Contains(Property);
        }
    }
    #endregion

    #region Views and Results
    public class ItemView
    {
        private int _pageSize;

        public ItemView(int PageSize)
        {
            this.PageSize = PageSize;
        }

        /// <summary>
        /// Like the library, a page size below one is refused.
        /// </summary>
        public int PageSize
        {
            get { return this._pageSize; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("The page size must be greater than 0.");
                }
                this._pageSize = value;
            }
        }
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public class FolderView
    {
        public FolderView(int PageSize)
        {
            this.PageSize = PageSize;
        }

        /// <summary>
        /// There is no check here, unlike the library, whose page size setter throws
        /// ArgumentException for values below one.
        /// </summary>
        public int PageSize { get; set; }
        public int Offset { get; set; }
    }

    /// <summary>
    /// One page: at most PageSize entries from Offset; NextPageOffset is null on the last page.
    /// </summary>
    public abstract class PagedResults<T> : IEnumerable<T>
    {
        private readonly List<T> _page;

        internal PagedResults(List<T> All, int Offset, int PageSize)
        {
            this._page = All.Skip(Offset).Take(PageSize).ToList();
            this.TotalCount = All.Count;
            this.MoreAvailable = Offset + this._page.Count < All.Count;
            this.NextPageOffset = this.MoreAvailable ? Offset + this._page.Count : (int?)null;
        }

        public int TotalCount { get; }
        public bool MoreAvailable { get; }
        public int? NextPageOffset { get; }

        public IEnumerator<T> GetEnumerator()
        {
            return this._page.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public class FindItemsResults<T> : PagedResults<T>
    {
        internal FindItemsResults(List<T> All, int Offset, int PageSize) : base(All, Offset, PageSize)
        {
        }
    }

    public class FindFoldersResults : PagedResults<Folder>
    {
        internal FindFoldersResults(List<Folder> All, int Offset, int PageSize) : base(All, Offset, PageSize)
        {
        }

        public IEnumerable<Folder> Folders
        {
            get { return this; }
        }
    }
    #endregion

    #region Folders
    public class FolderId
    {
        internal FolderId(StoreFolder Folder)
        {
            this.Folder = Folder;
        }

        internal StoreFolder Folder { get; }
    }

    public class Folder
    {
        private readonly ExchangeService _service;

        internal Folder(ExchangeService Service, StoreFolder Folder)
        {
            this._service = Service;
            this.Id = new FolderId(Folder);
        }

        public FolderId Id { get; }

        public string DisplayName
        {
            get { return this.Id.Folder.DisplayName; }
        }

        public int TotalCount
        {
            get { return this.Id.Folder.Items.Count; }
        }

        public int ChildFolderCount
        {
            get { return this.Id.Folder.Folders.Count; }
        }

        public static Folder Bind(ExchangeService Service, WellKnownFolderName Name)
        {
            // Name is ignored, and the result is always the Contacts folder as a ContactsFolder;
            // the library binds the named well-known folder.
            return ContactsFolder.Bind(Service, Name, null);
        }

        public FindItemsResults<Item> FindItems(ItemView View)
        {
            return this._service.FindItems(this.Id.Folder, View);
        }
    }

    public class ContactsFolder : Folder
    {
        internal ContactsFolder(ExchangeService Service, StoreFolder Folder) : base(Service, Folder)
        {
        }

        public static ContactsFolder Bind(ExchangeService Service, WellKnownFolderName Name, PropertySet PropertySet)
        {
            // Name and PropertySet are ignored; every bind connects and returns the Contacts
            // folder of the mailbox the credentials match.
            return new ContactsFolder(Service, Service.Connect().Contacts);
        }
    }
    #endregion

    #region Items
    public class ItemId
    {
        internal ItemId(string UniqueId)
        {
            this.UniqueId = UniqueId;
        }

        public string UniqueId { get; }
    }

    public class AlternateId
    {
        public IdFormat Format { get; set; }
        public string Mailbox { get; set; }
        public string UniqueId { get; set; }
    }

    public class Item
    {
        private static readonly ExtendedPropertyDefinition EntryIdProperty = new ExtendedPropertyDefinition(4095, MapiPropertyType.Binary);
        private readonly ExchangeService _service;
        private readonly List<PropertySet> _loaded = new List<PropertySet>();

        internal Item(ExchangeService Service, StoreItem StoreItem, PropertySet PropertySet)
        {
            this._service = Service;
            this.StoreItem = StoreItem;
            this._loaded.Add(PropertySet);
        }

        internal StoreItem StoreItem { get; }

        public ItemId Id
        {
            get { return new ItemId(this.StoreItem.UniqueId); }
        }

        public string WebClientReadFormQueryString
        {
            get
            {
                if (!this.isLoaded(ItemSchema.WebClientReadFormQueryString))
                {
                    throw new InvalidOperationException("WebClientReadFormQueryString was not loaded.");
                }
                return "?ItemID=" + HttpUtility.UrlEncode(this.StoreItem.UniqueId) + "&exvsurl=1&viewmodel=ReadContactItem";
            }
        }

        public void Load(PropertySet PropertySet)
        {
            this._service.Connect();
            this._loaded.Add(PropertySet);
        }

        public bool TryGetProperty<T>(PropertyDefinitionBase PropertyDefinition, out T PropertyValue)
        {
            object value = null;
            if (this.isLoaded(PropertyDefinition))
            {
                if (PropertyDefinition.Equals(EntryIdProperty))
                {
                    value = this.StoreItem.EntryId;
                }
                else if (PropertyDefinition == ItemSchema.StoreEntryId)
                {
                    value = this.StoreItem.Mailbox.StoreEntryId;
                }
                else if (PropertyDefinition == ItemSchema.WebClientReadFormQueryString)
                {
                    value = this.WebClientReadFormQueryString;
                }
            }
            PropertyValue = value is T ? (T)value : default(T);
            return value is T;
        }

        private bool isLoaded(PropertyDefinitionBase PropertyDefinition)
        {
            return this._loaded.Any(p => p != null && p.Names(PropertyDefinition));
        }
    }

    public class Contact : Item
    {
        internal Contact(ExchangeService Service, StoreItem StoreItem, PropertySet PropertySet) : base(Service, StoreItem, PropertySet)
        {
        }

        public CompleteName CompleteName
        {
            get { return new CompleteName(this.StoreItem.FullName); }
        }

        public string CompanyName
        {
            get { return this.StoreItem.CompanyName; }
        }

        public PhoneNumberDictionary PhoneNumbers
        {
            get { return new PhoneNumberDictionary(this.StoreItem.PhoneNumbers); }
        }

        /// <summary>
        /// Reads one contact of the connected mailbox by its unique id.
        /// </summary>
        public static Contact Bind(ExchangeService Service, ItemId Id)
        {
            StoreItem item = Service.Connect().AllItems().FirstOrDefault(i => i.UniqueId == Id.UniqueId && i.IsContact);
            if (item == null)
            {
                throw new InvalidOperationException("The specified object was not found in the store.");
            }
            return new Contact(Service, item, new PropertySet(BasePropertySet.FirstClassProperties));
        }
    }

    public class CompleteName
    {
        internal CompleteName(string FullName)
        {
            this.FullName = FullName;
        }

        public string FullName { get; }
    }

    public class PhoneNumberDictionary
    {
        private readonly Dictionary<PhoneNumberKey, string> _numbers;

        internal PhoneNumberDictionary(Dictionary<PhoneNumberKey, string> Numbers)
        {
            this._numbers = Numbers;
        }

        public string this[PhoneNumberKey Key]
        {
            get { return this._numbers[Key]; }
        }

        public bool Contains(PhoneNumberKey Key)
        {
            return this._numbers.ContainsKey(Key);
        }
    }
    #endregion
}

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    using Microsoft.Exchange.WebServices.Data;

    public enum UserSettingName
    {
        UserDN,
        InternalRpcClientServer
    }

    public class GetUserSettingsResponse
    {
        public Dictionary<UserSettingName, object> Settings { get; } = new Dictionary<UserSettingName, object>();
    }

    public class AutodiscoverService
    {
        private readonly string _domain;

        public AutodiscoverService(string Domain, ExchangeVersion RequestedServerVersion)
        {
            this._domain = Domain;
        }

        public WebCredentials Credentials { get; set; }
        public bool EnableScpLookup { get; set; }
        /// <summary>
        /// This callback is stored but never called, because GetUserSettings here follows no
        /// redirection; the library asks it before following one.
        /// </summary>
        public Func<string, bool> RedirectionUrlValidationCallback { get; set; }
        public bool PreAuthenticate { get; set; }
        public bool KeepAlive { get; set; }

        /// <summary>
        /// The named settings that the address's mailbox has; none for an unknown address.
        /// </summary>
        public GetUserSettingsResponse GetUserSettings(string UserSmtpAddress, params UserSettingName[] UserSettingNames)
        {
            ExchangeServerStore store = ExchangeServerStore.Load();
            if (!string.Equals(new Uri(store.Url).Authority, this._domain, StringComparison.OrdinalIgnoreCase))
            {
                throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
            }
            store.Authenticate(this.Credentials);
            GetUserSettingsResponse response = new GetUserSettingsResponse();
            StoreMailbox mailbox = store.Find(UserSmtpAddress);
            foreach (UserSettingName name in mailbox == null ? new UserSettingName[0] : UserSettingNames)
            {
                string value = name == UserSettingName.UserDN ? mailbox.UserDN : mailbox.InternalRpcClientServer;
                if (value != null)
                {
                    response.Settings[name] = value;
                }
            }
            return response;
        }
    }
}

/*
 * Reads contacts from an Exchange mailbox through EWS so that a datasource can consume them in
 * batches of a chosen size. InitializeEWS connects, either to a configured endpoint or to one
 * found by autodiscover, and builds a store id for the user. GetContactFolders then lists the
 * Contacts folder and its subfolders. For each folder, InitializeFolder resets the paging state,
 * and ReadNextContactsFromFolder is called repeatedly until FinishedFolder is true. The helper
 * methods render a contact's binary ids as hex strings and build its web read URL, and FinalizeEWS
 * drops the service and folder references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Interface;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Exchange.WebServices.Autodiscover;
using BravaLor.Datasources.RUS2015.Support;
using System.Web;

namespace BravaLor.Datasources.ExchangeWebServices.RUS2015
{
    /// <summary>
    /// A plain settable holder pairing a contact's display name, folder, store and entry ids and
    /// web URL with one phone label and number; it has no behavior.
    /// </summary>
    public class ExchangeContactPhoneRecord
    {
        public string DisplayName { get; set; }
        public string FolderName { get; set; }
        public string StoreId { get; set; }
        public string EntryId { get; set; }
        public string OwaUrl { get; set; }
        public string PhoneLabel { get; set; }
        public string PhoneNumber { get; set; }
    }

    /// <summary>
    /// Holds one connection and one current folder at a time, so folder reads must not be
    /// interleaved on the same instance.
    /// </summary>
    public abstract class ExchangeWebservicesContactsDatasourceBase : DatasourceBase, IDatasource
    {
        private ExchangeWebservicesSettings _settings;
        private ExchangeService _service;
        private Folder _folder;
        private string _storeId;
        /// <summary>
        /// Item offset of the next page to request from the server, taken from the previous page's
        /// NextPageOffset.
        /// </summary>
        private int _offset;
        /// <summary>
        /// True once the server reports no more pages; contacts may still be waiting in the buffer.
        /// </summary>
        private bool _finishedDownloading;
        /// <summary>
        /// True only once downloading is finished and the final batch has emptied the buffer.
        /// </summary>
        private bool _finishedReadingFolder;
        /// <summary>
        /// Buffer of contacts downloaded but not yet handed out; InitializeFolder must create it
        /// before any read.
        /// </summary>
        private List<Contact> _contacts;

        #region Public Properties
        public string StoreId
        {
            get { return _storeId; }
        }

        protected bool FinishedFolder
        {
            get { return _finishedReadingFolder; }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Connects Exchange Service
        /// Gets the current user store id
        /// </summary>
        protected void InitializeEWS(ExchangeWebservicesSettings Settings)
        {
            // Keeps the caller's settings object, whose Url is overwritten below with the resolved
            // endpoint.
            _settings = Settings;
            _service = new ExchangeService(ExchangeVersion.Exchange2013);
            _service.Credentials = new WebCredentials(_settings.UserName, _settings.Password);
            try
            {
                // A configured Url skips autodiscover; otherwise autodiscover uses the user name
                // and accepts only redirections that pass the https check.
                if (!string.IsNullOrEmpty(_settings.Url))
                {
                    _service.Url = new Uri(_settings.Url);
                }
                else
                {
                    _service.AutodiscoverUrl(_settings.UserName, redirectionUrlValidationCallback);
                }
                // Storing the resolved Url in the shared settings lets a later initialization with
                // the same object go straight to the endpoint.
                _settings.Url = _service.Url.ToString();
                this.fireLog(DatasourceLogLevel.DEBUG, string.Format("Exchange service endpoint initialized at Url={0}", _settings.Url));

                // Must run after the Url is set, because getStoreID builds its autodiscover
                // service from _service.Url.Authority.
                _storeId = getStoreID(_settings.UserName);

            }
            catch (Exception E)
            {
                // Every failure, including autodiscover or a bad Url, is logged with its own
                // message and then rethrown as the same authentication exception.
                this.fireLog(DatasourceLogLevel.ERROR, E.Message);
                throw new AuthenticationFailedException("Unable to connect to Exchange Webservices");
            }

        }

        /// <summary>
        /// Dispose Exchange Service
        /// </summary>
        protected void FinalizeEWS()
        {
            // Only clears references; GetContactFolders throws afterwards, and the other helpers
            // need InitializeEWS again.
            if (_folder != null)
            {
                _folder = null;
            }
            if (_service != null)
            {
                _service = null;
            }
        }

        /// <summary>
        /// Get the Contacts folder and all its subfolders
        /// </summary>
        /// <returns></returns>
        protected List<Folder> GetContactFolders()
        {
            if (_service != null)
            {
                List<Folder> folders = new List<Folder>();
                // Order is the Contacts root first (when it holds items), then its subfolders
                // depth first.
                folders.AddRange(getFolders(WellKnownFolderName.Contacts));
                return folders;
            }
            else
            {
                throw new InvalidOperationException("Initialize Exchange Webservices first");
            }
        }

        /// <summary>
        /// Initialize Folder to read, resets all pagination related parameters
        /// </summary>
        /// <param name="Folder"></param>
        protected void InitializeFolder(Folder Folder)
        {
            this.fireLog(DatasourceLogLevel.DEBUG, string.Format("Initialize folder \"{0}\"", Folder.DisplayName));
            // Replaces any folder in progress; contacts still buffered from it are discarded with
            // the old list.
            _folder = Folder;
            _offset = 0;
            _contacts = new List<Contact>();
            _finishedReadingFolder = false;
            _finishedDownloading = false;
        }

       /// <summary>
       /// Reads next items from currently selected folder, Only Contact objects are filtered and returned
       /// </summary>
       /// <param name="Portion"></param>
       /// <param name="ItemView"></param>
       /// <returns></returns>
        protected IEnumerable<Contact> ReadNextContactsFromFolder(int Portion, ItemView ItemView)
        {
            // Fills the buffer until it holds at least Portion contacts or the server has no more
            // pages; one page may overshoot Portion, and the surplus is kept for the next call.
            while (_contacts.Count < Portion && !_finishedDownloading)
            {
                //Recommended pattern for ItemView.PageSize is up to 1000 items
                int FetchItems = Portion < 1000 ? Portion : 1000; 
                if (_folder.TotalCount < FetchItems)
                {
                    FetchItems = _folder.TotalCount;
                }
                // Page size comes from the caller's ItemView; only the offset is managed here.
                ItemView.Offset = _offset;

                FindItemsResults<Item> FindResults = _folder.FindItems(ItemView);
                this.fireLog(DatasourceLogLevel.DEBUG, string.Format("Found Items: {0}",FindResults.TotalCount));
                // Items that are not Contact objects are dropped here, while the offset still
                // moves past them.
                _contacts.AddRange(FindResults.Where<Item>(i => i is Contact).Select(c => c as Contact));

                if (FindResults.MoreAvailable)
                {
                    _offset = (int)FindResults.NextPageOffset;
                }
                else
                {
                    _finishedDownloading = true;
                }
            }

            // For example, with Portion 50 and one page that yields 120 contacts, calls return 50,
            // 50 and then 20, and the third call sets FinishedFolder because 20 <= 50 and
            // downloading is done.
            int RemainingSearch = _contacts.Count;
            int TakeItems = Portion;
            // An exact fit, such as 50 buffered with Portion 50 and more pages left, returns all
            // 50 without finishing, so the next call fetches again.
            if (RemainingSearch <= Portion)
            {
                TakeItems = RemainingSearch;
                if (_finishedDownloading)
                {
                    _finishedReadingFolder = true;
                }
            }
                       
            // Returns the oldest buffered contacts in server order; Portion 0 with contacts
            // buffered returns an empty list.
            List<Contact> Result = _contacts.GetRange(0, TakeItems);
            _contacts.RemoveRange(0, TakeItems);
            return Result;
        }

        /// <summary>
        /// Get hex value for given Contact
        /// </summary>
        /// <param name="contact"></param>
        /// <returns></returns>
        protected string GetContactEntryId(Contact contact, ExtendedPropertyDefinition mapiEntryId)
        {
            // The caller supplies the extended property definition, which must already be loaded
            // on the contact for a value to be found.
            this.fireLog(DatasourceLogLevel.TRACE, "Retrieve contact mapiEntryId");
            byte[] entryIdBytes = null;
            string entryid = "";
            if (contact.TryGetProperty<byte[]>(mapiEntryId, out entryIdBytes))
            {
                // BitConverter yields pairs such as "0A-1B"; removing the dashes gives "0A1B". A
                // missing property leaves the empty string.
                entryid = BitConverter.ToString(entryIdBytes).Replace("-", "");
                this.fireLog(DatasourceLogLevel.TRACE, "mapiPropertyEntryId converted to HexEntryId=" + entryid);
            }
            return entryid;
        }

        protected string GetOwaUrl(Contact contact)
        {
            ExchangeServerInfo serverInfo = _service.ServerInfo;
            string owa_param = string.Empty;
            string id = contact.Id.UniqueId;
            string owaReadAccessUrl = string.Empty;

            // Binds the item again to load the server-built web read query string, one extra call
            // per contact.
            Contact boundContact = Contact.Bind(_service, contact.Id);
            boundContact.Load(new PropertySet(ItemSchema.WebClientReadFormQueryString));

            // For servers matching these version numbers, the URL is assembled by hand from the
            // service scheme and host and the URL-encoded item id; all others use the query string
            // loaded above.
            if (serverInfo.MajorVersion == 15 && serverInfo.MajorBuildNumber < 775 && serverInfo.MinorBuildNumber < 9)
            {                
                owa_param = @"#viewmodel=_y.$Ep&ItemID=" + HttpUtility.UrlEncode(id, Encoding.UTF8);
                Uri u = _service.Url;

                owaReadAccessUrl = u.Scheme + @"://" + u.Host + @"/owa/" + owa_param;
            }
            else
            {
                owaReadAccessUrl = boundContact.WebClientReadFormQueryString;
            }
            this.fireLog(DatasourceLogLevel.TRACE, "owaReadAccessUrl=" + owaReadAccessUrl);
            return owaReadAccessUrl;
         }

        /// <summary>
        /// Get hex value for given Contact
        /// </summary>
        /// <param name="contact"></param>
        /// <returns></returns>
        protected string GetStoreId(Contact contact)
        {
            this.fireLog(DatasourceLogLevel.TRACE, "Retrieve contact StoreEntryId");
            byte[] entryIdBytes = null;
            string entryid = "";
            // Same hex conversion as GetContactEntryId, applied to the store entry id of the
            // contact's mailbox.
            if (contact.TryGetProperty<byte[]>(ItemSchema.StoreEntryId, out entryIdBytes))
            {
                entryid = BitConverter.ToString(entryIdBytes).Replace("-", "");
                this.fireLog(DatasourceLogLevel.TRACE, "StoreEntryId converted to StoreId=" + entryid);
            }
            return entryid;
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// Connects to exchange to retrieve Folder object
        /// </summary>
        /// <param name="WellKnownFolderName"></param>
        /// <returns></returns>
        private List<Folder> getFolders(WellKnownFolderName WellKnownFolderName)
        {
            List<Folder> result = new List<Folder>();
            // Page size used for every FindFolders call during the recursive walk.
            int batch = 10;
            Folder rootFolder = Folder.Bind(_service, WellKnownFolderName);
            
            // The root is listed only when it holds items, while subfolders are added whatever
            // their item count.
            if (rootFolder.TotalCount > 0)
            {
                result.Add(rootFolder);
            }
            result.AddRange(getSubFolders(rootFolder, batch));
            return result;
        }

        /// <summary>
        /// Collects Folder subfolders
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        private List<Folder> getSubFolders(Folder Folder, int pageSize)
        {
            // Walks the tree depth first, paging through each folder's children and recursing into
            // any child that has children, so a parent always comes before its descendants.
            bool noMoreFolders = false;
            List<Folder> ResultFolders = new List<Folder>();
            var folderview = new FolderView(pageSize);
            var childFolders = _service.FindFolders(Folder.Id, folderview);
            while (!noMoreFolders)
            {

                foreach (Folder folder in childFolders.Folders)
                {
                    ResultFolders.Add(folder);
                    if (folder.ChildFolderCount > 0)
                    {
                        ResultFolders.AddRange(getSubFolders(folder, pageSize));
                    }
                }
                // A null NextPageOffset ends paging; otherwise the same view is reused with the
                // new offset.
                if (childFolders.NextPageOffset != null)
                {
                    folderview.Offset = (int)childFolders.NextPageOffset;
                    childFolders = _service.FindFolders(Folder.Id, folderview);
                }
                else
                    noMoreFolders = true;

            }

            return ResultFolders;
        }

        /// <summary>
        /// Uses user settings to retrieve storeid
        /// If not found returns empty value
        /// </summary>
        /// <param name="UserName">User for which the storeid should be known</param>
        /// <returns></returns>
        private string getStoreID(string UserName)
        {
            // Stays empty when autodiscover fails, throws, or returns fewer than two settings, and
            // InitializeEWS carries on with that empty value.
            string storeid = "";
            try
            {
                // A separate autodiscover service aimed at the resolved endpoint's host, reusing
                // the EWS credentials and the same https redirection check.
                AutodiscoverService auService = new AutodiscoverService(_service.Url.Authority, ExchangeVersion.Exchange2013);
                auService.Credentials = _service.Credentials;
                auService.EnableScpLookup = false;
                auService.RedirectionUrlValidationCallback = redirectionUrlValidationCallback;
                auService.PreAuthenticate = true;
                auService.KeepAlive = false;

                // to enable the mailboxuser to be autodiscover we have to use the InternalRpcClientServer and UserDN 
                var userSettingsResponse = auService.GetUserSettings(UserName, UserSettingName.UserDN, UserSettingName.InternalRpcClientServer);
                // Both requested settings must be present before they are read.
                if (userSettingsResponse.Settings.Count >= 2)
                {
                    string userdn = (string)userSettingsResponse.Settings[UserSettingName.UserDN];
                    string rpcserver = (string)userSettingsResponse.Settings[UserSettingName.InternalRpcClientServer];

                    string flags = "00000000";
                    string providerUID = "38A1BB1005E5101AA1BB08002B2A56C2";
                    string versionAndFlag = "0000"; //version 0, flag 0
                    string dllFileName = "454D534D44422E444C4C00000000";
                    string wrappedFlags = "00000000";
                    string wrappedProviderUID = "1B55FA20AA6611CD9BC800AA002FC45A";
                    string wrappedType = "0C000000"; //mailbox store
                    // Use this code to support autodiscover for mailbox users
                    storeid = flags + providerUID + versionAndFlag + dllFileName + wrappedFlags + wrappedProviderUID + wrappedType +
                               stringToHex(rpcserver) + @"00" + stringToHex(userdn) + @"00";

                }

            }
            catch (AutodiscoverLocalException E ) {
                this.fireLog(DatasourceLogLevel.WARN, "AutodiscoverLocalException in getStoreId() Message=" + E.Message);
			}
			catch (Exception E1)
			{
                this.fireLog(DatasourceLogLevel.WARN, "Exception in getStoreId() Message=" + E1.Message);
			}
            return storeid;

        }

        /// <summary>
        /// Returns id based on AlternateId given by service and mailbox and checks supported format and converts id
        /// </summary>
        /// <param name="service"></param>
        /// <param name="sID"></param>
        /// <param name="strSMTPAdd"></param>
        /// <param name="Format"></param>
        /// <returns></returns>
        private string getConvertedEWSID(ExchangeService service, string sID, string strSMTPAdd, IdFormat Format)
        {
            // Declares the input as an entry id in the given mailbox and asks the server to
            // convert it into the requested format, returning the converted id string.
            AlternateId Alt = new AlternateId();
            Alt.Format = IdFormat.EntryId;
            Alt.Mailbox = strSMTPAdd;
            Alt.UniqueId = sID;

            return ((AlternateId)service.ConvertId(Alt, Format)).UniqueId;
        }

        /// <summary>
        /// Validator for autodiscover uri callback method
        /// </summary>
        /// <param name="redirectionUrl"></param>
        /// <returns></returns>
        private bool redirectionUrlValidationCallback(string redirectionUrl)
        {
            if (string.IsNullOrEmpty(redirectionUrl)) return false;
            Uri redirectionUri;
            if (!Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri)) return false;
            return string.Equals(redirectionUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes each character's code as lowercase hex of at least two digits; for example, "AB"
        /// becomes "4142", and a code above 0xFF gives more than two digits.
        /// </summary>
        private static string stringToHex(string asciiString)
        {
            string hex = "";

            foreach (char c in asciiString)
            {
                hex += String.Format("{0:x2}", System.Convert.ToUInt32(c));
            }
            return hex;
        }


        #endregion
    }
}

/*
 * Exposes the Contacts folder of one Exchange mailbox as a datasource of phone records, one record
 * per non-empty phone number of each contact. DatasourceInitialize parses and checks the JSON
 * settings, connects the ExchangeService through a set URL or Autodiscover, and derives a store
 * ID. The contacts folder is bound lazily before counting or reading. DatasourcePrepareForRead
 * resets the paging state. Each DatasourceReadNextData call then pages through the folder with
 * FindItems and buffers surplus records between calls, until the server reports no more items and
 * the buffer is drained. DatasourceFinalize drops the service and folder references.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace BravaLor.Datasources.ExchangeWebServices.RUS2015
{
    /// <summary>
    /// The paging state (_offset, _moreAvailable) and the record buffer are shared by
    /// DatasourcePrepareForRead and later DatasourceReadNextData calls, so reads must follow a
    /// prepare on the same instance.
    /// </summary>
    public class ExchangeWebservicesDatasource : DatasourceBase, IDatasource
    {
        /// <summary>
        /// Holds the parsed settings; its Url is overwritten with the resolved endpoint during
        /// initialization.
        /// </summary>
        private ExchangeWebservicesSettings _settings = null;
        private ExchangeService _service = null;
        private ContactsFolder _contactsFolder = null;
        /// <summary>
        /// Hex store ID computed once at initialization and copied into every record; it is empty
        /// when it could not be derived.
        /// </summary>
        private string _storeId = null;
        /// <summary>
        /// Item offset of the next FindItems page, taken from NextPageOffset of the previous page.
        /// </summary>
        private int _offset;
        /// <summary>
        /// Becomes false once the server reports the last page; together with an empty buffer this
        /// ends reading.
        /// </summary>
        private bool _moreAvailable;
        /// <summary>
        /// Records built from fetched pages but not yet returned, because one page can yield more
        /// records than a Portion asks for.
        /// </summary>
        private List<ExchangeContactPhoneRecord> _readContactPhoneRecords;

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Validates the settings before any network call: a null parse result, an empty UserName
        /// or an empty Password each throws. Returns the settings re-serialized, now carrying the
        /// resolved endpoint in Url.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _settings = JsonConvert.DeserializeObject<ExchangeWebservicesSettings>(JsonDatasourceSettings);
            if (_settings == null)
            {
                throw new ArgumentException("Invalid Exchange Web services settings.");
            }
            if (string.IsNullOrEmpty(_settings.UserName))
            {
                throw new ArgumentNullException("UserName");
            }
            if (string.IsNullOrEmpty(_settings.Password))
            {
                throw new ArgumentNullException("Password");
            }

            _service = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
            _service.Credentials = new WebCredentials(_settings.UserName, _settings.Password);

            try
            {
                if (!string.IsNullOrEmpty(_settings.Url))
                {
                    //Set the manual URL, overriding Autodiscover.ws2 - faster and alt-way of connecting.
                    _service.Url = new Uri(_settings.Url);
                }
                else
                {
                    // Autodiscover resolves the endpoint from the user name. Redirects are
                    // followed only when redirectionUrlValidationCallback accepts them, that is,
                    // for absolute https URLs.
                    _service.AutodiscoverUrl(_settings.UserName, redirectionUrlValidationCallback);
                }
                // Written back so the JSON returned to the caller carries the endpoint actually
                // used, whether it was set or discovered.
                _settings.Url = _service.Url.ToString();

                fireLog(DatasourceLogLevel.Info, string.Format("Exchange service endpoint initialized at Url={0}", _settings.Url));

                // GetStoreObjectEntryID catches its own exceptions and returns an empty string, so
                // a failed store lookup does not end initialization.
                _storeId = GetStoreObjectEntryID(_settings.UserName);
            }
            catch (Exception ex)
            {
                // Errors from URL parsing or Autodiscover are logged with their message and
                // replaced by AuthenticationFailedException, so callers see one failure type; the
                // original exception is not attached.
                fireLog(DatasourceLogLevel.Error, ex.Message);
                throw new AuthenticationFailedException("Unable to connect to Exchange Webservices");
            }

            return JsonConvert.SerializeObject(_settings);
        }

        /// <summary>
        /// Declares the output fields; each identifier matches a property that
        /// DatasourceReadNextData sets on ExchangeContactPhoneRecord.
        /// </summary>
        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return new List<DatasourceField>()
            {
                new DatasourceField()
                {
                    FieldLabel = "DisplayName",
                    FieldType = DatasourceFieldType.Name,
                    Identifier = "DisplayName"
                },
                new DatasourceField()
                {
                    FieldLabel = "StoreId",
                    FieldType = DatasourceFieldType.String,
                    Identifier = "StoreId"
                },
                new DatasourceField()
                {
                    FieldLabel = "EntryId",
                    FieldType = DatasourceFieldType.String,
                    Identifier = "EntryId"
                },
                new DatasourceField()
                {
                    FieldLabel = "OwaUrl",
                    FieldType = DatasourceFieldType.String,
                    Identifier = "OwaUrl"
                }, 
                 new DatasourceField()
                {
                    FieldLabel = "PhoneLabel",
                    FieldType = DatasourceFieldType.String,
                    Identifier = "PhoneLabel"
                },
                new DatasourceField()
                {
                    FieldLabel = "PhoneNumber",
                    FieldType = DatasourceFieldType.Number,
                    Identifier = "PhoneNumber"
                },
           };
        }

        /// <summary>
        /// Binds the folder on first use and returns its item count. This counts folder items,
        /// while reading yields one record per phone number, so the two totals can differ.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            if (_contactsFolder == null)
            {
                this.bindToContactsFolder();
            }

            return _contactsFolder.TotalCount;
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Resets paging to offset zero and empties the buffer, so a new read pass starts again
        /// from the first contact.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            this.FinishedReading = false;
            _offset = 0;
            _moreAvailable = true;
            this._readContactPhoneRecords = new List<ExchangeContactPhoneRecord>();

            if (_contactsFolder == null)
            {
                this.bindToContactsFolder();
            }
        }

        /// <summary>
        /// Fetches pages until the buffer holds at least Portion records or the server has no more,
        /// then returns up to Portion records from the front of the buffer. For example, with
        /// Portion 100 a page of 100 contacts may yield 180 records. Then 100 are returned and 80
        /// wait for the next call, which fetches further pages only while fewer than 100 are
        /// buffered and more items exist.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            while (_moreAvailable && _readContactPhoneRecords.Count < Portion)
            {
                // The page size is capped at 1000 items: Portion 5000 gives 1000, and Portion 200
                // gives 200.
                int pageSize = Portion >= 1000 ? 1000 : Portion;


                // The page size is clamped to the folder count; an empty folder keeps the full page
                // size, as a page of size zero is refused.
                var view = new ItemView(_contactsFolder.TotalCount > 0 && _contactsFolder.TotalCount < pageSize ? _contactsFolder.TotalCount : pageSize);
                // The offset counts folder items, not records, so it advances by the number of
                // contacts fetched.
                view.Offset = _offset;
                PropertySet psPropSet = new PropertySet(BasePropertySet.FirstClassProperties);
                // Requests the binary extended property with tag 4095, along with the store entry
                // ID, so that getHexEntryId can read it from the returned item without another
                // request.
                ExtendedPropertyDefinition MapiPropEntryId = new ExtendedPropertyDefinition(4095,  MapiPropertyType.Binary);
                psPropSet.Add(ItemSchema.StoreEntryId);
                psPropSet.Add(MapiPropEntryId);
                view.PropertySet = psPropSet;


                FindItemsResults<Item> findResults = _service.FindItems(WellKnownFolderName.Contacts, view);
                fireLog(DatasourceLogLevel.Info, string.Format("Found Items: {0}", findResults.TotalCount));

                // Progress continues from the current offset, so it counts items across pages
                // instead of restarting at each page.
                int progressCounter = _offset;
                foreach (Item item in findResults)
                {
                    if (item is Contact)
                    {
                        Contact contact = item as Contact;

                        string hexEntryId = getHexEntryId(contact, MapiPropEntryId);
                        fireLog(DatasourceLogLevel.Verbose, "Retreive contact hexEntryId");

                        // getOWAURLFromContact binds the contact again, so each contact costs one
                        // further server request.
                        string owaURL = getOWAURLFromContact(contact);

                        
                       
                        // Walks every PhoneNumberKey value. A record is added only when the
                        // contact has that key and its number is non-empty, so a contact with no
                        // numbers adds nothing.
                        foreach (PhoneNumberKey key in Enum.GetValues(typeof(PhoneNumberKey)))
                        {
                            if (contact.PhoneNumbers.Contains(key))
                            {
                                if (!string.IsNullOrEmpty(contact.PhoneNumbers[key]))
                                {
                                    ExchangeContactPhoneRecord rec = new ExchangeContactPhoneRecord()
                                    {
                                        DisplayName = contact.CompleteName.FullName,
                                        FolderName = _contactsFolder.DisplayName,
                                        EntryId = hexEntryId,
                                        StoreId = _storeId,
                                        PhoneLabel = key.ToString(),
                                        PhoneNumber = contact.PhoneNumbers[key],
                                        OwaUrl = owaURL
                                    };

                                    _readContactPhoneRecords.Add(rec);
                                }

                            }
                        }

                    }
                    else
                    {
                        fireLog(DatasourceLogLevel.Warning, string.Format("Item is a Contact, but a {0}", item.GetType()));
                    }
                    fireProgressInfo("Read contact item", ++progressCounter, findResults.TotalCount);
                }

                // The offset moves only while more pages exist; on the last page it stays put and
                // the loop exits through _moreAvailable.
                this._moreAvailable = findResults.MoreAvailable;
                if (this._moreAvailable)
                {
                    this._offset = (int)findResults.NextPageOffset;
                }

                fireProgressInfo("Read from contacts folder", _offset, _contactsFolder.TotalCount);
               
            }

            // Takes the smaller of Portion and the buffer size, so a final call can return a short
            // or empty list.
            int maxCount = _readContactPhoneRecords.Count;
            int count = Portion;
            if (maxCount < Portion)
            {
                count = maxCount;
            }

            List<ExchangeContactPhoneRecord> consumeContactList = _readContactPhoneRecords.GetRange(0, count);
            _readContactPhoneRecords.RemoveRange(0, count);

            // Reading ends only once the server is exhausted and the buffer is drained; records
            // left in the buffer keep FinishedReading false.
            if (!this._moreAvailable && this._readContactPhoneRecords.Count == 0)
            {
                this.FinishedReading = true;
            }

            return consumeContactList;
        }



        /// <summary>
        /// Only clears the folder and service references. A later count or read needs
        /// DatasourceInitialize again, because bindToContactsFolder throws without a service.
        /// </summary>
        protected override void DatasourceFinalize()
        {
            if (this._contactsFolder != null)
            {
                this._contactsFolder = null;
            }

            if (this._service != null)
            {
                this._service = null;
            }
        }

        /// <summary>
        /// Binds the well-known Contacts folder, loading only its ID, display name and total count,
        /// which are the folder properties read elsewhere. Throws InvalidOperationException when
        /// called before DatasourceInitialize has created the service.
        /// </summary>
        private void bindToContactsFolder()
        {

            if (this._service != null)
            {
                fireProgressInfo("Bind to Contacts folder");
                this._contactsFolder = ContactsFolder.Bind(
                                    _service,
                                    WellKnownFolderName.Contacts,
                                    new PropertySet(BasePropertySet.IdOnly,
                                                    FolderSchema.DisplayName,
                                                    FolderSchema.TotalCount));
            }
            else
            {
                throw new InvalidOperationException("Exchange service is not initialized.");
            }
        }

        /// <summary>
        /// Builds the same item view as DatasourceReadNextData with a fixed cap of 1000, or the
        /// folder count when that is smaller and non-zero, and returns one page from the given
        /// offset.
        /// </summary>
        private FindItemsResults<Item> readContactItems(int Offset)
        {
            var view = new ItemView(_contactsFolder.TotalCount > 0 && _contactsFolder.TotalCount < 1000 ? _contactsFolder.TotalCount : 1000);
            view.Offset = Offset;
            PropertySet psPropSet = new PropertySet(BasePropertySet.FirstClassProperties);
            ExtendedPropertyDefinition MapiPropEntryId = new ExtendedPropertyDefinition(4095, MapiPropertyType.Binary);
            psPropSet.Add(ItemSchema.StoreEntryId);
            psPropSet.Add(MapiPropEntryId);
            view.PropertySet = psPropSet;

            return _service.FindItems(WellKnownFolderName.Contacts, view);
        }

        /// <summary>
        /// Returns the contact's extended entry ID as uppercase hex without separators, or an empty
        /// string when the property is absent.
        /// </summary>
        private string getHexEntryId(Contact contact, ExtendedPropertyDefinition mapiPropertyEntryId)
        {
            String HexEntryId = "";
            fireLog(DatasourceLogLevel.Verbose, "Retrieve contact mapiPropertyEntryId");

            byte[] EntryId = null;
            if (contact.TryGetProperty<byte[]>(mapiPropertyEntryId, out EntryId))
            {
                // BitConverter gives dash-separated pairs such as 0A-1B; removing the dashes
                // leaves 0A1B.
                HexEntryId = BitConverter.ToString(EntryId).Replace("-", "");
                fireLog(DatasourceLogLevel.Verbose, "mapiPropertyEntryId converted to HexEntryId=" + HexEntryId);
            }

            return HexEntryId;
        }

        /// <summary>
        /// Builds an OWA link from the scheme and host of the service URL, plus a query string
        /// chosen by server version.
        /// </summary>
        private string getOWAURLFromContact(Contact contact)
        {
            var info = _service.ServerInfo;
            string versionURLString = string.Empty;
            string itemId = contact.Id.UniqueId;
            string owaURL = string.Empty;

            // Re-binds the contact to load WebClientReadFormQueryString, which the FindItems
            // property set does not request.
            var boundContact = Contact.Bind(_service, contact.Id);
            boundContact.Load(new PropertySet(ItemSchema.WebClientReadFormQueryString));

            // For major version 15 with a major build below 775 and a minor build below 9, a
            // viewmodel fragment with the UTF-8 URL-encoded item ID is used; otherwise the
            // server-supplied read-form query string is used.
            if (info.MajorVersion == 15 && info.MajorBuildNumber < 775 && info.MinorBuildNumber < 9)
            {
                versionURLString = string.Format("#viewmodel=_y.$Ep&ItemID={0}", System.Web.HttpUtility.UrlEncode(itemId, System.Text.Encoding.UTF8));
            }
            else
            {
                versionURLString = boundContact.WebClientReadFormQueryString;
            }

            var uri = _service.Url;

            owaURL = string.Format("{0}://{1}/owa/{2}", uri.Scheme, uri.Host, versionURLString);
            fireLog(DatasourceLogLevel.Verbose, "owaReadAccessUrl=" + owaURL);
            return owaURL;
        }


        /// <summary>
        /// Accepts an Autodiscover redirect only when the URL is non-empty, parses as absolute and
        /// uses https; for example, an http redirect returns false.
        /// </summary>
        private bool redirectionUrlValidationCallback(string redirectionUrl)
        {
            // The default for the validation callback is to reject the URL.
            bool result = false;

            if (!string.IsNullOrEmpty(redirectionUrl))
            {
                Uri redirectionUri;
                if (Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri))
                {
                    result = redirectionUri.Scheme == Uri.UriSchemeHttps;
                }
            }

            return result;
        }

        /// <summary>
        /// Asks Autodiscover for the user's UserDN and InternalRpcClientServer settings and builds
        /// a hex store entry ID from them. Returns an empty string when fewer than two settings
        /// come back or when any exception occurs; an exception is also logged as a warning.
        /// </summary>
        private string GetStoreObjectEntryID(string UserName)
        {
            string hexStoreObjectEntryId = "";

            try
            {
                // Autodiscover is aimed directly at the authority of the already resolved EWS URL
                // and reuses its credentials. SCP lookup is off, and redirects face the same
                // https-only check.
                AutodiscoverService service = new AutodiscoverService(_service.Url.Authority, ExchangeVersion.Exchange2013);
                service.Credentials = _service.Credentials;
                service.EnableScpLookup = false;
                service.RedirectionUrlValidationCallback = redirectionUrlValidationCallback;
                service.PreAuthenticate = true;
                service.KeepAlive = false;

                //launch service request
                GetUserSettingsResponse response = service.GetUserSettings(UserName, new UserSettingName[] { UserSettingName.UserDN, UserSettingName.InternalRpcClientServer });

                // Both requested settings must be present before their values are read and cast to
                // string.
                if (response.Settings.Count >= 2)
                {
                    // based on http://stackoverflow.com/a/17730937/1111800
                    string userDN = (string)response.Settings[UserSettingName.UserDN];
                    string rpcClientServer = (string)response.Settings[UserSettingName.InternalRpcClientServer];

                    string flags = "00000000";
                    string providerUID = "38A1BB1005E5101AA1BB08002B2A56C2";
                    string versionAndFlag = "0000";
                    string dllFileName = "454D534D44422E444C4C00000000"; //"454D53" + "4d44422e444c4c" + "00000000";
                    string wrappedFlags = "00000000";
                    string wrappedProviderUID = "1B55FA20AA6611CD9BC800AA002FC45A";
                    string wrappedType = "0C000000";

                    // Concatenates the fixed hex segments with the hex-encoded server name and
                    // user DN, each of the two followed by a 00 terminator.
                    hexStoreObjectEntryId = flags + providerUID + versionAndFlag + dllFileName + wrappedFlags + wrappedProviderUID + wrappedType +
                                            StringToHex(rpcClientServer) + "00" + StringToHex(userDN) + "00";
                }
            }
            catch (AutodiscoverLocalException ex)
            {
                hexStoreObjectEntryId = "";
                fireLog(DatasourceLogLevel.Warning, "AutodiscoverLocalException in GetStoreId() Message=" + ex.Message);
            }
            catch (Exception ex)
            {
                hexStoreObjectEntryId = "";
                fireLog(DatasourceLogLevel.Warning, "Exception in GetStoreId() Message=" + ex.Message);
            }

            return hexStoreObjectEntryId;
        }

        /// <summary>
        /// Encodes each character's code as lowercase hex with at least two digits; for example, ab
        /// gives 6162, and an empty input gives an empty result.
        /// </summary>
        private static string StringToHex(string asciiString)
        {
            string hexValues = "";
            foreach (char eachChar in asciiString)
            {
                hexValues += String.Format("{0:x2}", Convert.ToUInt32(eachChar));
            }
            return hexValues;
        }
    }

    /// <summary>
    /// Settings parsed from JSON by both datasources. UserName and Password are required; Url is
    /// optional and is replaced by the resolved endpoint after initialization.
    /// </summary>
    public class ExchangeWebservicesSettings
    {
        public string UserName
        {
            get;
            set;
        }
        public string Password
        {
            get;
            set;
        }

        public string Url
        {
            get;
            set;
        }

        public string AutoDiscoverUrl
        {
            get;
            set;
        }
    }
}

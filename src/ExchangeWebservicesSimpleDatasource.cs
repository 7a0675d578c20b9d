/*
 * Reads phone records from every contact folder the base class supplies, visiting the folders one
 * after another through a single enumerator. DatasourceInitialize validates the settings, opens
 * the service through InitializeEWS, fetches the folder list and reports the sum of the folders'
 * TotalCount as the total. DatasourcePrepareForRead creates the shared ItemView and enters the
 * first folder. Each DatasourceReadNextData call then pulls contacts from the current folder,
 * turns them into one record per phone key, and moves on when the base reports FinishedFolder.
 * Records beyond Portion stay buffered in _data for later calls.
 */
using BravaLor.Datasources.RUS2015.Support;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.ExchangeWebServices.RUS2015
{
    public class ExchangeWebservicesSimpleDatasource : ExchangeWebservicesContactsDatasourceBase
    {
        #region Declarations
        private ExchangeWebservicesSettings _settings;
        /// <summary>
        /// Folder list fetched once at initialization; its order decides the order in which records
        /// are returned.
        /// </summary>
        private List<Folder> _contactFolders = null;
        private IEnumerator<Folder> _contactFoldersEnumerator = null;
        /// <summary>
        /// Set once the enumerator passes the last folder; together with an empty buffer this ends
        /// reading.
        /// </summary>
        private bool _contactFoldersDone;
        /// <summary>
        /// Stays -1 until DatasourceInitialize sums the folder counts.
        /// </summary>
        private int _totalCount = -1;
        private List<ExchangeContactPhoneRecord> _data;
        /// <summary>
        /// Count of contacts processed across all folders, reported as progress against
        /// _totalCount.
        /// </summary>
        private int _progress;
        private ItemView _itemView;
        /// <summary>
        /// One definition of the binary extended property is shared by the item view and
        /// GetContactEntryId, so both refer to the same property.
        /// </summary>
        private ExtendedPropertyDefinition _mapiExtPropDef  = new ExtendedPropertyDefinition(4095, MapiPropertyType.Binary);
        #endregion


        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Validation matches ExchangeWebservicesDatasource: a null parse result, an empty UserName
        /// or an empty Password throws before any connection. The reported total counts folder
        /// items, while reads yield one record per phone number.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _settings = Newtonsoft.Json.JsonConvert.DeserializeObject<ExchangeWebservicesSettings>(JsonDatasourceSettings);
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

            InitializeEWS(_settings);

            //CT-17702
            _contactFolders = GetContactFolders();

            //We now know how many items in total we're dealing with.
            this._totalCount = _contactFolders.Sum(f => f.TotalCount);

            return Newtonsoft.Json.JsonConvert.SerializeObject(_settings);
        }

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
                    FieldLabel = "FolderName",
                    FieldType = DatasourceFieldType.String,
                    Identifier = "FolderName"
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
                    FieldType = DatasourceFieldType.URL,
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

        protected override int DatasourceGetTotalRecords()
        {
            return this._totalCount;
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Must run after DatasourceInitialize, since it enumerates the folder list built there. It
        /// steps to the first folder and initializes it, so the first read has a current folder.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            //Local result data
            this._data = new List<ExchangeContactPhoneRecord>();

            this._itemView = createContactItemView();

            this._progress = 0;
            this._contactFoldersDone = false;

            this._contactFoldersEnumerator = _contactFolders.GetEnumerator();
            this._contactFoldersEnumerator.MoveNext();
            initializeFolder(_contactFoldersEnumerator.Current);
        }

        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            // The shared view's page size follows each call's Portion, replacing the 1000 set in
            // createContactItemView.
            this._itemView.PageSize = Portion;

            // Keeps reading while fewer than Portion records are buffered and folders remain; one
            // pass may finish a folder and switch to the next.
            while (_data.Count < Portion & !_contactFoldersDone)
            {
                var contactItems = ReadNextContactsFromFolder(Portion, _itemView);

                var availableKeys = Enum.GetValues(typeof(PhoneNumberKey)).Cast<PhoneNumberKey>();
                foreach (Contact contact in contactItems)
                {
                    // Lazy query over all PhoneNumberKey values, keeping each key the contact
                    // contains; Count and Select each evaluate it again.
                    var availablePhoneKeys = availableKeys.Where(p => contact.PhoneNumbers.Contains(p));

                    string displayName = string.Empty;
                    // The display name falls back from the full name to the company name. A
                    // contact with neither, or with no phone keys, adds no records but still
                    // counts toward progress.
                    if (contact.CompleteName != null)
                    {
                        displayName = contact.CompleteName.FullName;
                    }
                    else if (contact.CompanyName != null) {
                        displayName = contact.CompanyName;
                    }
                    
                    if ((!string.IsNullOrEmpty(displayName)) && availablePhoneKeys.Count() > 0)
                    {


                        //CT-17702
                        string hexEntryId = GetContactEntryId(contact, _mapiExtPropDef);

                        // Select is lazy, so the records are actually built inside AddRange within
                        // this block. Any failure while reading a number is rethrown as
                        // InvalidOperationException carrying the original exception.
                        try
                        {
                            var phoneRecords = availablePhoneKeys.Select(k => new ExchangeContactPhoneRecord()
                            {
                                DisplayName = displayName,
                                FolderName = _contactFoldersEnumerator.Current.DisplayName,
                                EntryId = hexEntryId,
                                StoreId = this.StoreId,
                                PhoneLabel = k.ToString(),
                                PhoneNumber = contact.PhoneNumbers[k],
                                OwaUrl =contact.WebClientReadFormQueryString
                            });

                            _data.AddRange(phoneRecords);
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException(string.Format("Error occurred while convert to ExchangeContactPhoneRecord, message=\"{0}\"", ex.Message), ex);
                        }
                    }

                    fireProgressInfo("Read item", ++_progress, _totalCount);
                }

                // When the base reports the current folder read through, the enumerator advances;
                // after the last folder, _contactFoldersDone stops the loop.
                if (this.FinishedFolder)
                {
                    if (_contactFoldersEnumerator.MoveNext())
                    {
                        this.InitializeFolder(_contactFoldersEnumerator.Current);
                    }
                    else
                    {
                        _contactFoldersDone = true;
                    }
                }
            }

            int maxCount = _data.Count;
            int count = Portion;

            // FinishedReading is set when the buffer fits in this call and no folders remain. With
            // Portion 100 and 100 records left it is set now; with 101 left, 100 are returned and
            // it is set on the next call.
            if (maxCount <= Portion)
            {
                count = maxCount;

                if (_contactFoldersDone)
                {
                    this.FinishedReading = true;
                }
            }

            List<ExchangeContactPhoneRecord> consumeContactList = _data.GetRange(0, count);
            _data.RemoveRange(0, count);

            return consumeContactList;
        }



        /// <summary>
        /// Clears the buffer and leaves the connection cleanup to FinalizeEWS.
        /// </summary>
        protected override void DatasourceFinalize()
        {
            this._data = null;
            this.FinalizeEWS();
        }

        #region Implementation

        /// <summary>
        /// Loads the first-class properties plus the store entry ID, the read-form query string
        /// used as OwaUrl, and the shared extended entry ID property.
        /// </summary>
        private ItemView createContactItemView()
        {
            ItemView view = new ItemView(1000);
            var psPropSet = new PropertySet(BasePropertySet.FirstClassProperties);
            psPropSet.Add(ItemSchema.StoreEntryId);
            psPropSet.Add(ItemSchema.WebClientReadFormQueryString);
            psPropSet.Add(_mapiExtPropDef);
            view.PropertySet = psPropSet;
            return view;
        }

        /// <summary>
        /// Logs the folder name before handing the folder to the base's InitializeFolder.
        /// </summary>
        private void initializeFolder(Folder Folder)
        {
            fireLog(DatasourceLogLevel.Info, string.Format("Read data from Folder \"{0}\"", Folder.DisplayName));
            this.InitializeFolder(Folder);
        }

        #endregion
    }
}

// Stand-in for the datasource host's SDK (namespaces BravaLor.Datasources.RUS2015.*), which no
// registry serves. It holds only what the datasources in src/ and the example host use: the field
// and log types, the exception for a failed connection, the base class whose public calls drive the
// protected Datasource* steps, and the interface the host works through.
using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Support
{
    public enum DatasourceFieldType
    {
        String,
        Number,
        Name,
        URL
    }

    /// <summary>
    /// Both the upper case and the mixed case names are in use by datasources.
    /// </summary>
    public enum DatasourceLogLevel
    {
        TRACE,
        DEBUG,
        WARN,
        ERROR,
        Verbose,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// One column that a datasource offers to the host.
    /// </summary>
    public class DatasourceField
    {
        public string FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
        public string Identifier { get; set; }
    }
}

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string message) : base(message)
        {
        }
    }
}

namespace BravaLor.Datasources.RUS2015.Interface
{
    /// <summary>
    /// What the host calls, in this order: Initialize, AutoCreateFields, GetTotalRecords,
    /// PrepareForRead, ReadNextData until FinishedReading, FinalizeDatasource.
    /// </summary>
    public interface IDatasource
    {
        event Action<DatasourceLogLevel, string> Log;

        /// <summary>
        /// Message, current position and total; both numbers are 0 when the step has no position.
        /// </summary>
        event Action<string, int, int> ProgressInfo;

        bool FinishedReading { get; }

        /// <summary>
        /// Returns the settings JSON that the host stores for the next run.
        /// </summary>
        string Initialize(string JsonDatasourceSettings, bool FullImport);

        IEnumerable<DatasourceField> AutoCreateFields();

        int GetTotalRecords();

        void PrepareForRead();

        IEnumerable<object> ReadNextData(int Portion);

        void FinalizeDatasource();
    }
}

namespace BravaLor.Datasources.RUS2015
{
    /// <summary>
    /// Each public call of the host runs the matching protected step of the datasource.
    /// </summary>
    public abstract class DatasourceBase
    {
        public event Action<DatasourceLogLevel, string> Log;
        public event Action<string, int, int> ProgressInfo;

        /// <summary>
        /// Set by the datasource once the last portion has been handed out.
        /// </summary>
        public bool FinishedReading { get; protected set; }

        #region Host Calls
        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return this.DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return this.DatasourceAutoCreateFields();
        }

        public int GetTotalRecords()
        {
            return this.DatasourceGetTotalRecords();
        }

        public void PrepareForRead()
        {
            this.DatasourcePrepareForRead();
        }

        public IEnumerable<object> ReadNextData(int Portion)
        {
            return this.DatasourceReadNextData(Portion);
        }

        public void FinalizeDatasource()
        {
            this.DatasourceFinalize();
        }
        #endregion

        #region Datasource Steps
        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract int DatasourceGetTotalRecords();
        protected abstract void DatasourcePrepareForPreview(int PreviewSize);
        protected abstract void DatasourcePrepareForRead();
        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract void DatasourceFinalize();
        #endregion

        #region Events
        protected void fireLog(DatasourceLogLevel Level, string Message)
        {
            this.Log?.Invoke(Level, Message);
        }

        protected void fireProgressInfo(string Message)
        {
            this.fireProgressInfo(Message, 0, 0);
        }

        protected void fireProgressInfo(string Message, int Current, int Total)
        {
            this.ProgressInfo?.Invoke(Message, Current, Total);
        }
        #endregion
    }
}

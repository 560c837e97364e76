// Stand-in for the Genetec Security Center SDK reports: the cardholder configuration query (filtered by
// custom field values) and custom queries, answered by the handler registered for their report id.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomFields;

namespace Genetec.Sdk.Queries
{
    public enum FieldRangeType
    {
        Equal
    }

    public class ReportManager
    {
        private readonly Engine m_engine;
        private readonly ConcurrentDictionary<Guid, Func<string, DataTable, Task>> m_customReportHandlers = new ConcurrentDictionary<Guid, Func<string, DataTable, Task>>();

        internal ReportManager(Engine engine)
        {
            m_engine = engine;
        }

        public ReportQuery CreateReportQuery(ReportType reportType)
        {
            return reportType switch
            {
                ReportType.CardholderConfiguration => new CardholderConfigurationQuery(m_engine),
                ReportType.Custom => new CustomQuery(this),
                _ => throw new NotSupportedException(reportType.ToString())
            };
        }

        /// <summary>Registers the handler that fills the result table of a custom report from its filter data.</summary>
        public void AddCustomReportHandler(Guid customReportId, Func<string, DataTable, Task> handler)
        {
            m_customReportHandlers[customReportId] = handler;
        }

        internal Func<string, DataTable, Task> GetCustomReportHandler(Guid customReportId)
        {
            return m_customReportHandlers.TryGetValue(customReportId, out var handler) ? handler : null;
        }
    }

    public abstract class ReportQuery
    {
        public IAsyncResult BeginQuery(AsyncCallback callback, object state)
        {
            var completion = new TaskCompletionSource<QueryCompletedEventArgs>(state);
            Task.Run(() => ExecuteAsync()).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    completion.SetException(t.Exception.InnerExceptions);
                }
                else
                {
                    completion.SetResult(new QueryCompletedEventArgs(t.Result));
                }
                callback?.Invoke(completion.Task);
            }, TaskScheduler.Default);
            return completion.Task;
        }

        public QueryCompletedEventArgs EndQuery(IAsyncResult asyncResult)
        {
            return ((Task<QueryCompletedEventArgs>)asyncResult).GetAwaiter().GetResult();
        }

        protected abstract Task<DataTable> ExecuteAsync();
    }

    public class CardholderConfigurationQuery : ReportQuery
    {
        private readonly Engine m_engine;

        internal CardholderConfigurationQuery(Engine engine)
        {
            m_engine = engine;
        }

        public List<CustomFieldFilter> CustomFields { get; } = new List<CustomFieldFilter>();

        protected override Task<DataTable> ExecuteAsync()
        {
            var table = new DataTable();
            table.Columns.Add("Guid", typeof(Guid));
            foreach (var cardholder in m_engine.GetEntities<Cardholder>(EntityType.Cardholder))
            {
                if (CustomFields.All(f => f.Matches(m_engine.CustomFieldService.GetValue(f.CustomField, cardholder.Guid))))
                {
                    table.Rows.Add(cardholder.Guid);
                }
            }
            return Task.FromResult(table);
        }
    }

    public class CustomQuery : ReportQuery
    {
        private readonly ReportManager m_reportManager;

        internal CustomQuery(ReportManager reportManager)
        {
            m_reportManager = reportManager;
        }

        public Guid CustomReportId { get; set; }
        public string FilterData { get; set; }

        protected override async Task<DataTable> ExecuteAsync()
        {
            var handler = m_reportManager.GetCustomReportHandler(CustomReportId)
                ?? throw new InvalidOperationException($"No handler is registered for custom report {CustomReportId}");
            var table = new DataTable();
            await handler(FilterData, table);
            return table;
        }
    }

    public class CustomFieldFilter
    {
        public CustomFieldFilter(CustomField customField, object value, FieldRangeType rangeType)
        {
            CustomField = customField;
            Value = value;
            RangeType = rangeType;
        }

        public CustomField CustomField { get; }
        public object Value { get; }
        public FieldRangeType RangeType { get; }

        /// <summary>
        /// RangeType is not read: every filter is an equality test of both values as
        /// invariant-culture strings, unlike the SDK, where the range type chooses the comparison.
        /// </summary>
        internal bool Matches(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) == Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    public class QueryCompletedEventArgs : EventArgs
    {
        public QueryCompletedEventArgs(DataTable data)
        {
            Data = data;
        }

        public DataTable Data { get; }
    }
}

/*
 * Moves cardholder biometrics between SQL tables, a DataTable and response objects.
 * FillBiometricData reads face and fingerprint records newer than a given time for each cardholder
 * Guid and appends one DataTable row per face slot or fingerprint template. Face rows get Type 0
 * and fingerprint rows Type 1. GetBiometricDataFromExtractor sends a serialized request as a
 * Genetec custom report query and groups the returned rows by cardholder Guid and Type. It
 * rebuilds each group as UserFaces or UserFingerprints, reading the same column names
 * FillBiometricData writes. Both paths log exceptions and return normally instead of rethrowing.
 */
using Genetec.Sdk;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Workflows;
using Newtonsoft.Json;
using TorvinixDeviceSyncer.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace TorvinixDeviceSyncer.GscRequests
{

    /// <summary>
    /// Answers biometrics requests through a completion delegate and fills a caller's DataTable
    /// from the face and fingerprint tables reached through the connector delegate.
    /// </summary>
    public class BiometricsDataActionProvider
    {
        private readonly Genetec.Sdk.Diagnostics.Logging.Core.Logger _logger;
        /// <summary>
        /// Static, so it is shared by every instance of the class, not held per object.
        /// </summary>
        private static Func<SqlConnection> _dbConnector;

        public BiometricsDataActionProvider(Func<SqlConnection> dbConnector)
        {
            // Because the field is static, each new instance replaces the connector that all
            // existing instances use in FillBiometricData.
            _dbConnector = dbConnector;
            _logger = Genetec.Sdk.Diagnostics.Logging.Core.Logger.CreateInstanceLogger(this);
        }

        /// <summary>
        /// Returns onRequest as a delegate with the request/completion signature; each call through
        /// it answers with an empty response.
        /// </summary>
        public Action<BiometricsDataRequest, RequestCompletion<BiometricsDataResponse>> CreateAction()
        {
            return onRequest;
        }

        /// <summary>
        /// Reads nothing from the request and returns a newly created, empty response.
        /// </summary>
        public async Task<BiometricsDataResponse> TestRequestHandler(BiometricsDataRequest request)
        {
            BiometricsDataResponse response = new BiometricsDataResponse();

            try
            {
                return response;
            }
            catch (Exception ex)
            {
                _logger.TraceError($"BiometricsDataRequest : BiometricsDataActionProvider : {ex}");
            }

            return null; // Return null if an error occurs
        }

        /// <summary>
        /// async void gives callers nothing to await and no way to see a failure, so exceptions are
        /// caught and logged here. The completer receives a fresh, empty BiometricsDataResponse
        /// unless SetResponse itself throws.
        /// </summary>
        async void onRequest(BiometricsDataRequest request, RequestCompletion<BiometricsDataResponse> responseCompleter)
        {
            try
            {
                BiometricsDataResponse response = new BiometricsDataResponse();
                responseCompleter.SetResponse(response);
            }
            catch (Exception ex)
            {
                _logger.TraceError($"BiometricsDataRequest : BiometricsDataActionProvider : {ex}");
            }
        }

        /// <summary>
        /// Precondition: dataTable already defines every column written below, because setting a
        /// missing column throws. The exception is then logged, and rows added before it stay in
        /// the table. For each cardholder, face rows are added before fingerprint rows. Callers
        /// can't tell a failed connection or query from "no new data", since both return normally.
        /// </summary>
        public async Task FillBiometricData(BiometricsDataRequest request, DataTable dataTable)
        {
            try
            {
                // A null list throws at the loop after the connection opens and is logged; an
                // empty list opens the connection and adds no rows.
                List<Tuple<Guid, DateTime>> cardholderGuidsWithTimestamp = request.userIdsWithTimestamp;

                using (SqlConnection connection = _dbConnector.Invoke())
                {
                    // Only a closed connection is opened, so a connector that returns an open
                    // connection is used as is; the using block disposes it either way.
                    if (connection.State == ConnectionState.Closed)
                        await connection.OpenAsync();

                    // Query face data
                    foreach (var cardholderInfo in cardholderGuidsWithTimestamp)
                    {
                        Guid cardholderGuid = cardholderInfo.Item1;
                        DateTime lastFetchTime = cardholderInfo.Item2;

                        // Both filters use a strict greater-than, so a record whose
                        // LASTUPDATEDDATE equals the passed timestamp is not returned again. Both
                        // commands are rebuilt for every cardholder.
                        using (SqlCommand faceCommand = new SqlCommand(@"SELECT * FROM [dbo].[TBL_CARDHOLDER_FACEDATA] WHERE [CARDHOLDERGUID] = @guid AND [LASTUPDATEDDATE] > @lastUpdatedDate", connection))
                        using (SqlCommand fingerprintCommand = new SqlCommand(@"SELECT * FROM [dbo].[TBL_CARDHOLDER_FINGERPRINTDATA] WHERE [CARDHOLDERGUID] = @guid AND [LASTUPDATEDDATE] > @lastUpdatedDate", connection))
                        {
                            faceCommand.Parameters.AddWithValue("@guid", cardholderGuid);
                            faceCommand.Parameters.AddWithValue("@lastUpdatedDate", lastFetchTime);

                            fingerprintCommand.Parameters.AddWithValue("@guid", cardholderGuid);
                            fingerprintCommand.Parameters.AddWithValue("@lastUpdatedDate", lastFetchTime);

                            // The face reader is disposed before the fingerprint command runs. A
                            // SqlConnection allows only one open reader at a time unless multiple
                            // active result sets are enabled.
                            using (SqlDataReader faceReader = await faceCommand.ExecuteReaderAsync())
                            {
                                while (await faceReader.ReadAsync())
                                {
                                    // DBNull columns become null, which lets the slot checks below
                                    // test for null.
                                    faceDBData data = new faceDBData
                                    {
                                        FACEIMG_1 = faceReader["FACEIMG_1"] is DBNull ? null : (byte[])faceReader["FACEIMG_1"],
                                        FACETMPL_1 = faceReader["FACETMPL_1"] is DBNull ? null : (byte[])faceReader["FACETMPL_1"],
                                        FACEIMG_2 = faceReader["FACEIMG_2"] is DBNull ? null : (byte[])faceReader["FACEIMG_2"],
                                        FACETMPL_2 = faceReader["FACETMPL_2"] is DBNull ? null : (byte[])faceReader["FACETMPL_2"],
                                        FACEIMG_EX_1 = faceReader["FACEIMG_EX_1"] is DBNull ? null : (byte[])faceReader["FACEIMG_EX_1"],
                                        FACETMPL_EX_1 = faceReader["FACETMPL_EX_1"] is DBNull ? null : (byte[])faceReader["FACETMPL_EX_1"],
                                        FACEIMG_EX_2 = faceReader["FACEIMG_EX_2"] is DBNull ? null : (byte[])faceReader["FACEIMG_EX_2"],
                                        FACETMPL_EX_2 = faceReader["FACETMPL_EX_2"] is DBNull ? null : (byte[])faceReader["FACETMPL_EX_2"],
                                        FACE_IR_IMG_1 = faceReader["FACE_IR_IMG_1"] is DBNull ? null : (byte[])faceReader["FACE_IR_IMG_1"],
                                        FACE_IR_IMG_2 = faceReader["FACE_IR_IMG_2"] is DBNull ? null : (byte[])faceReader["FACE_IR_IMG_2"],
                                        FACE_IR_TEMP_1 = faceReader["FACE_IR_TEMP_1"] is DBNull ? null : (byte[])faceReader["FACE_IR_TEMP_1"],
                                        FACE_IR_TEMP_2 = faceReader["FACE_IR_TEMP_2"] is DBNull ? null : (byte[])faceReader["FACE_IR_TEMP_2"]
                                    };
                                    // A NULL date becomes DateTime.MinValue, and this one value is
                                    // stamped on every row built from this face record.
                                    DateTime lastUpdatedDate = faceReader["LASTUPDATEDDATE"] is DBNull ? DateTime.MinValue : (DateTime)faceReader["LASTUPDATEDDATE"];

                                    // First standard slot, added when either the image or the
                                    // template is present: FaceIndex 0, FaceFlag 0.
                                    if (data.FACEIMG_1 != null || data.FACETMPL_1 != null)
                                    {
                                        DataRow userRow = dataTable.NewRow();
                                        userRow["Guid"] = cardholderGuid;
                                        userRow["Type"] = 0;
                                        userRow["FaceIndex"] = 0;
                                        userRow["FaceFlag"] = 0;

                                        // Integer division, then a byte cast: a 90-byte template
                                        // gives 3, and a 95-byte one also gives 3. From 7680 bytes
                                        // the count passes 255, and the unchecked cast keeps only
                                        // the low byte, so 7710 bytes gives 257, stored as 1.
                                        userRow["NumOfTemplate"] = (byte)(data.FACETMPL_1 == null ? 0 : data.FACETMPL_1.Length / 30);
                                        // ImageLen wraps the same way past 65535 bytes: a
                                        // 70000-byte image stores 4464.
                                        userRow["ImageLen"] = (UInt16)(data.FACEIMG_1 == null ? 0 : data.FACEIMG_1.Length);

                                        userRow["ImageData"] = data.FACEIMG_1;
                                        userRow["TemplateData"] = data.FACETMPL_1;
                                        userRow["LASTUPDATEDDATE"] = lastUpdatedDate;
                                        dataTable.Rows.Add(userRow);
                                    }

                                    // Second standard slot; it differs from the first only in
                                    // FaceIndex 1.
                                    if (data.FACEIMG_2 != null || data.FACETMPL_2 != null)
                                    {
                                        DataRow userRow = dataTable.NewRow();
                                        userRow["Guid"] = cardholderGuid;
                                        userRow["Type"] = 0;
                                        userRow["FaceIndex"] = 1;
                                        userRow["FaceFlag"] = 0;

                                        userRow["NumOfTemplate"] = (byte)(data.FACETMPL_2 == null ? 0 : data.FACETMPL_2.Length / 30);
                                        userRow["ImageLen"] = (UInt16)(data.FACEIMG_2 == null ? 0 : data.FACEIMG_2.Length);

                                        userRow["ImageData"] = data.FACEIMG_2;
                                        userRow["TemplateData"] = data.FACETMPL_2;
                                        userRow["LASTUPDATEDDATE"] = lastUpdatedDate;
                                        dataTable.Rows.Add(userRow);
                                    }

                                    // Extended slots set FaceFlag 1 and also fill Flag, Reserved
                                    // and Reserved2. The standard slots leave those columns at
                                    // their default, which GetValueOrDefault later reads as 0 when
                                    // it is DBNull. One face record can yield up to four rows.
                                    if (data.FACEIMG_EX_1 != null || data.FACETMPL_EX_1 != null)
                                    {
                                        DataRow userRow = dataTable.NewRow();
                                        userRow["Guid"] = cardholderGuid;
                                        userRow["Type"] = 0;
                                        userRow["FaceIndex"] = 0;
                                        userRow["FaceFlag"] = 1;
                                        userRow["Flag"] = 0;
                                        userRow["Reserved"] = 3;
                                        userRow["Reserved2"] = 3;

                                        userRow["NumOfTemplate"] = (byte)(data.FACETMPL_EX_1 == null ? 0 : data.FACETMPL_EX_1.Length / 30);
                                        userRow["ImageLen"] = (UInt16)(data.FACEIMG_EX_1 == null ? 0 : data.FACEIMG_EX_1.Length);
                                        userRow["ImageData"] = data.FACEIMG_EX_1;
                                        userRow["TemplateData"] = data.FACETMPL_EX_1;
                                        userRow["LASTUPDATEDDATE"] = lastUpdatedDate;
                                        dataTable.Rows.Add(userRow);
                                    }

                                    // Second extended slot: FaceIndex 1, FaceFlag 1.
                                    if (data.FACEIMG_EX_2 != null || data.FACETMPL_EX_2 != null)
                                    {
                                        DataRow userRow = dataTable.NewRow();
                                        userRow["Guid"] = cardholderGuid;
                                        userRow["Type"] = 0;
                                        userRow["FaceIndex"] = 1;
                                        userRow["FaceFlag"] = 1;
                                        userRow["Flag"] = 0;
                                        userRow["Reserved"] = 3;
                                        userRow["Reserved2"] = 3;

                                        userRow["NumOfTemplate"] = (byte)(data.FACETMPL_EX_2 == null ? 0 : data.FACETMPL_EX_2.Length / 30);
                                        userRow["ImageLen"] = (UInt16)(data.FACEIMG_EX_2 == null ? 0 : data.FACEIMG_EX_2.Length);
                                        userRow["ImageData"] = data.FACEIMG_EX_2;
                                        userRow["TemplateData"] = data.FACETMPL_EX_2;
                                        userRow["LASTUPDATEDDATE"] = lastUpdatedDate;
                                        dataTable.Rows.Add(userRow);
                                    }
                                }
                            }

                            using (var fingerprintReader = await fingerprintCommand.ExecuteReaderAsync())
                            {
                                while (await fingerprintReader.ReadAsync())
                                {
                                    // Columns FINGERSCAN_TMPL_1 to FINGERSCAN_TMPL_10 are read by
                                    // name, and each non-null one becomes its own row whose Index
                                    // is the 1-based column number. A record with templates only
                                    // in columns 2 and 7 yields two rows, with Index 2 and Index
                                    // 7.
                                    for (int i = 1; i <= 10; i++)
                                    {
                                        byte[] fingerScanTemp = fingerprintReader[$"FINGERSCAN_TMPL_{i}"] is DBNull ? null : (byte[])fingerprintReader[$"FINGERSCAN_TMPL_{i}"];

                                        if (fingerScanTemp != null)
                                        {
                                            DataRow userRow = dataTable.NewRow();
                                            userRow["Guid"] = cardholderGuid;
                                            userRow["Type"] = 1;
                                            userRow["Flag"] = 0;
                                            userRow["Index"] = (byte)i;
                                            userRow["Data"] = fingerScanTemp;
                                            // Every template row from one fingerprint record gets
                                            // that record's date, or DateTime.MinValue when it is
                                            // NULL.
                                            userRow["LASTUPDATEDDATE"] = fingerprintReader["LASTUPDATEDDATE"] is DBNull ? DateTime.MinValue : (DateTime)fingerprintReader["LASTUPDATEDDATE"];
                                            dataTable.Rows.Add(userRow);
                                        }
                                    }
                                }
                            }
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                // Any failure stops the whole fill, including cardholders the loop has not reached
                // yet.
                _logger.TraceError($"BiometricsDataRequest : BiometricsDataActionProvider : {ex}");
            }
        }

        /// <summary>
        /// Holds one face record's binary columns, with NULL already turned into null, for the slot
        /// checks in FillBiometricData.
        /// </summary>
        private class faceDBData
        {
            public byte[] FACEIMG_1 { get; set; }
            public byte[] FACETMPL_1 { get; set; }
            public byte[] FACEIMG_2 { get; set; }
            public byte[] FACETMPL_2 { get; set; }
            public byte[] FACEIMG_EX_1 { get; set; }
            public byte[] FACETMPL_EX_1 { get; set; }
            public byte[] FACEIMG_EX_2 { get; set; }
            public byte[] FACETMPL_EX_2 { get; set; }
            public byte[] FACE_IR_IMG_1 { get; set; }
            public byte[] FACE_IR_IMG_2 { get; set; }
            public byte[] FACE_IR_TEMP_1 { get; set; }
            public byte[] FACE_IR_TEMP_2 { get; set; }
        }

        private class fingerDBData
        {
            public byte[] FingerScanTemp_1 { get; set; }
            public byte[] FingerScanTemp_2 { get; set; }
            public byte[] FingerScanTemp_3 { get; set; }
            public byte[] FingerScanTemp_4 { get; set; }
            public byte[] FingerScanTemp_5 { get; set; }
            public byte[] FingerScanTemp_6 { get; set; }
            public byte[] FingerScanTemp_7 { get; set; }
            public byte[] FingerScanTemp_8 { get; set; }
            public byte[] FingerScanTemp_9 { get; set; }
            public byte[] FingerScanTemp_10 { get; set; }
        }
    }

    /// <summary>
    /// Extension methods that fetch biometrics through a Genetec custom report and rebuild its rows
    /// into per-cardholder face and fingerprint sets.
    /// </summary>
    public static class BiometricExtension
    {
        /// <summary>
        /// The response is created first and returned even after a failure. Its two lists are
        /// assigned only after the query completes. An exception while creating or running the
        /// query therefore leaves them as the response's own defaults, while a later exception
        /// leaves whatever groups were already added.
        /// </summary>
        public static async Task<BiometricsDataResponse> GetBiometricDataFromExtractor(this IEngine engine, BiometricsDataRequest request, Genetec.Sdk.Diagnostics.Logging.Core.Logger logger)
        {
            BiometricsDataResponse biometricsDataResponse = new BiometricsDataResponse();
            try
            {
                // If the report manager returns something other than a CustomQuery, the cast
                // throws InvalidCastException, which the catch below logs.
                CustomQuery customQuery = (CustomQuery)engine.ReportManager.CreateReportQuery(ReportType.Custom);
                // The serialized request travels as FilterData, and CustomReportId selects the
                // report that receives it.
                var serialized = request.Serialize();
                customQuery.CustomReportId = CustomReportId.Value;
                customQuery.FilterData = serialized;
                var data = await customQuery.QueryAsync();
                var dataRows = data.Data.Rows;

                biometricsDataResponse.faces = new List<Tuple<Guid, UserFaces>>();
                biometricsDataResponse.fingerprints = new List<Tuple<Guid, UserFingerprints>>();

                // A null or empty row set leaves both lists empty but not null.
                if (dataRows != null && dataRows.Count > 0)
                {
                    // Forms one group per (Guid, Type) pair, so a cardholder with both faces and
                    // fingerprints gets one entry in each list. Field<int> unboxes, so the Type
                    // column must hold an int; any other numeric type throws InvalidCastException.
                    var groupedData = dataRows.Cast<DataRow>().GroupBy(row => new { Guid = row.Field<Guid>("Guid"), Type = row.Field<int>("Type") });

                    foreach (var group in groupedData)
                    {
                        Guid cardholderGuid = group.Key.Guid;
                        int type = group.Key.Type;
                        // The timestamp comes from the group's first row, not its latest: rows
                        // dated 10:00 then 11:00 give 10:00, because GroupBy keeps source order.
                        DateTime lastFetchTime = group.First().Field<DateTime>("LASTUPDATEDDATE");

                        List<UserFingerprint> fingerprints = new List<UserFingerprint>();
                        List<UserFace> faces = new List<UserFace>();

                        foreach (var row in group)
                        {
                            // Every column is read for every row, whatever its type, so the result
                            // table must contain all of them. A missing column throws
                            // ArgumentException, which ends the whole conversion, not just this
                            // group.
                            var faceIndex = GetValueOrDefault<byte>(row, "FaceIndex", 0);
                            var faceFlag = GetValueOrDefault<byte>(row, "FaceFlag", 0);
                            var flag = GetValueOrDefault<byte>(row, "Flag", 0);
                            var reserved = GetValueOrDefault<byte>(row, "Reserved", 0);
                            var reserved2 = GetValueOrDefault<ushort>(row, "Reserved2", 0);
                            var numOfTemplate = GetValueOrDefault<byte>(row, "NumOfTemplate", 0);
                            var imageLen = GetValueOrDefault<ushort>(row, "ImageLen", 0);
                            var imageData = GetValueOrDefault<byte[]>(row, "ImageData", new byte[0]);
                            var templateData = GetValueOrDefault<byte[]>(row, "TemplateData", new byte[0]);
                            var fingerIndex = GetValueOrDefault<byte>(row, "Index", 0);
                            var fingerData = GetValueOrDefault<byte[]>(row, "Data", new byte[0]);

                            // Any Type other than 0, not only 1, is treated as a fingerprint.
                            if (type == 0)
                            {
                                var face = new UserFace
                                {
                                    FaceIndex = faceIndex,
                                    FaceFlag = faceFlag,
                                    Flag = flag,
                                    Reserved = reserved,
                                    Reserved2 = reserved2,
                                    NumOfTemplate = numOfTemplate,
                                    ImageLen = imageLen,
                                    ImageData = imageData,
                                    TemplateData = templateData
                                };
                                faces.Add(face);
                            }
                            else
                            {
                                var fingerprint = new UserFingerprint
                                {
                                    Flag = flag,
                                    Index = fingerIndex,
                                    Data = fingerData
                                };
                                fingerprints.Add(fingerprint);
                            }
                        }

                        // Create UserFaces or UserFingerprints instance based on type
                        if (type == 0)
                        {
                            // Create and add UserFaces instance
                            var userFaces = new UserFaces(lastFetchTime)
                            {
                                Faces = faces.ToArray()
                            };
                            biometricsDataResponse.faces.Add(new Tuple<Guid, UserFaces>(cardholderGuid, userFaces));
                        }
                        else
                        {
                            // Create and add UserFingerprints instance
                            var userFingerprints = new UserFingerprints(lastFetchTime)
                            {
                                Fingerprints = fingerprints.ToArray()
                            };
                            biometricsDataResponse.fingerprints.Add(new Tuple<Guid, UserFingerprints>(cardholderGuid, userFingerprints));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.TraceError($"BiometricsDataRequest : BiometricsDataActionProvider : {ex}");
            }

            return biometricsDataResponse;
        }

        /// <summary>
        /// Wraps the BeginQuery/EndQuery pair in a Task with TaskFactory.FromAsync; an exception
        /// from EndQuery surfaces when the task is awaited.
        /// </summary>
        public static Task<QueryCompletedEventArgs> QueryAsync(this CustomQuery query)
        {
            return Task.Factory.FromAsync(query.BeginQuery, query.EndQuery, null);
        }

        /// <summary>
        /// Returns defaultValue only for DBNull; otherwise it unboxes, so T must match the stored
        /// type exactly (a byte value read as ushort throws InvalidCastException). A missing column
        /// throws rather than yielding the default.
        /// </summary>
        internal static T GetValueOrDefault<T>(DataRow row, string columnName, T defaultValue)
        {
            return row[columnName] == DBNull.Value ? defaultValue : (T)row[columnName];
        }
    }

    /// <summary>
    /// Fixed Guid that GetBiometricDataFromExtractor assigns as CustomReportId on each biometrics
    /// query.
    /// </summary>
    public static class CustomReportId
    {
        public static Guid Value { get; } = new Guid("5923ECF7-E8BF-42D7-9E30-F14EECC49DBA");
    }

}

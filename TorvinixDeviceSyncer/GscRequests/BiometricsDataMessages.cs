using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using TorvinixDeviceSyncer.Models;

namespace TorvinixDeviceSyncer.GscRequests
{
    /// <summary>Biometrics asked of the extractor: per cardholder, the time of the data already had.</summary>
    public class BiometricsDataRequest
    {
        /// <summary>
        /// The extractor returns only rows strictly newer than Item2, so sending the time of the
        /// data already held skips what was fetched before.
        /// </summary>
        public List<Tuple<Guid, DateTime>> userIdsWithTimestamp { get; set; } = new List<Tuple<Guid, DateTime>>();

        /// <summary>The request as the filter data of the custom report.</summary>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>The request from the filter data of the custom report (the extractor's side).</summary>
        public static BiometricsDataRequest Deserialize(string filterData)
        {
            return JsonConvert.DeserializeObject<BiometricsDataRequest>(filterData);
        }
    }

    /// <summary>
    /// The result table of the custom report: the columns BiometricsDataActionProvider.FillBiometricData writes
    /// and BiometricExtension.GetBiometricDataFromExtractor reads (Type 0 = face, 1 = fingerprint).
    /// </summary>
    public static class BiometricsDataTable
    {
        /// <summary>
        /// Names and types must match the reads in GetValueOrDefault, whose unboxing cast throws on
        /// any other type, for example a byte column read as int. Returns the same table.
        /// </summary>
        public static DataTable AddColumns(DataTable table)
        {
            table.Columns.Add("Guid", typeof(Guid));
            table.Columns.Add("Type", typeof(int));
            // Face rows leave Index and Data empty, and fingerprint rows leave the face columns
            // empty; the reader substitutes defaults for them.
            foreach (var name in new[] { "FaceIndex", "FaceFlag", "Flag", "Reserved", "NumOfTemplate", "Index" })
            {
                table.Columns.Add(name, typeof(byte));
            }
            table.Columns.Add("Reserved2", typeof(ushort));
            table.Columns.Add("ImageLen", typeof(ushort));
            foreach (var name in new[] { "ImageData", "TemplateData", "Data" })
            {
                table.Columns.Add(name, typeof(byte[]));
            }
            table.Columns.Add("LASTUPDATEDDATE", typeof(DateTime));
            return table;
        }
    }

    /// <summary>The newer face and fingerprint data, per cardholder.</summary>
    public class BiometricsDataResponse
    {
        public List<Tuple<Guid, UserFaces>> faces { get; set; } = new List<Tuple<Guid, UserFaces>>();

        public List<Tuple<Guid, UserFingerprints>> fingerprints { get; set; } = new List<Tuple<Guid, UserFingerprints>>();
    }
}

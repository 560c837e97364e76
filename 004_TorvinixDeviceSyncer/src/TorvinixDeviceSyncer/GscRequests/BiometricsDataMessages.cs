using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using TorvinixDeviceSyncer.Models;

namespace TorvinixDeviceSyncer.GscRequests
{
    /// <summary>Biometrics asked of the extractor: per cardholder, the time of the data already had.</summary>
    public class BiometricsDataRequest
    {
        public List<Tuple<Guid, DateTime>> userIdsWithTimestamp { get; set; } = new List<Tuple<Guid, DateTime>>();

        /// <summary>The request as the filter data of the custom report.</summary>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>The newer face and fingerprint data, per cardholder.</summary>
    public class BiometricsDataResponse
    {
        public List<Tuple<Guid, UserFaces>> faces { get; set; } = new List<Tuple<Guid, UserFaces>>();

        public List<Tuple<Guid, UserFingerprints>> fingerprints { get; set; } = new List<Tuple<Guid, UserFingerprints>>();
    }
}

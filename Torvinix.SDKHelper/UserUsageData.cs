/*
 * Holds what a device reports about its users: one UserInformation per user, with its name, PIN,
 * credential counts and cards, and totals for users, faces, fingerprints and cards on the device.
 */
using System.Collections.Generic;

namespace Torvinix.SDKHelper
{
    /// <summary>
    /// The users stored on a device and how many credentials they use
    /// </summary>
    public class UserUsageData
    {
        /// <summary>
        /// Starts as an empty list, so callers can add users without a null check.
        /// </summary>
        public List<UserInformation> userInformation { get; set; } = new List<UserInformation>();
        public int userCountOnDevice { get; set; }
        public int faceCountOnDevice { get; set; }
        public int fingerCountOnDevice { get; set; }
        public int cardCountOnDevice { get; set; }
    }

    public class UserInformation
    {
        public byte[] Id { get; set; }
        public string Name { get; set; }
        public string pin { get; set; }
        public int cardCount { get; set; }
        public int faceCount { get; set; }
        public int fingerprintCount { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until it is set.
        /// </summary>
        public Cards[] cards { get; set; }
    }

    public class Cards
    {
        public string cardType { get; set; }
        public string cardData { get; set; }
    }
}

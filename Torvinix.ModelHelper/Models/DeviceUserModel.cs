/*
 * A device user record that groups an id, a name, an active flag, active and expiry dates, card,
 * face and finger credentials, a PIN and access group ids.
 */
using System;

namespace Torvinix.ModelHelper.Models
{
    public class DeviceUserModel
    {
        public string userId { get; set; }
        public string name { get; set; }
        public bool isActive { get; set; }
        public DateTime activedate { get; set; }
        public DateTime exirydate { get; set; }
        public CardCredentialData[] usercards { get; set; }
        public FaceCredentialData userfaces { get; set; }
        public FingerCredentialData userfingers { get; set; }
        public string       userpin { get; set; }
        public uint[] accessgroups { get; set; }   
    }
}

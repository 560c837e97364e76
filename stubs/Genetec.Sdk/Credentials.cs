// Stand-in for the Genetec Security Center SDK credential formats: keypad (PIN), raw card data and the
// Wiegand card formats this plug-in converts.
using System;
using System.Numerics;

namespace Genetec.Sdk.Credentials
{
    public abstract class CredentialFormat
    {
        protected CredentialFormat(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Guid FormatId => GetType().GUID;

        public override string ToString() => Name;
    }

    public class KeypadCredentialFormat : CredentialFormat
    {
        public KeypadCredentialFormat(string code) : base("Keypad")
        {
            Code = code;
        }

        public string Code { get; }
    }

    public class RawCardCredentialFormat : CredentialFormat
    {
        public RawCardCredentialFormat(string rawData, int bitLength) : base("Raw card")
        {
            RawData = rawData;
            BitLength = bitLength;
        }

        /// <summary>The card bits, in hexadecimal.</summary>
        public string RawData { get; }
        public int BitLength { get; }
    }

    public abstract class WiegandCredentialFormat : CredentialFormat
    {
        protected WiegandCredentialFormat(string name, int bitLength, int facility, long cardId) : base(name)
        {
            BitLength = bitLength;
            Facility = facility;
            CardId = cardId;
        }

        public int BitLength { get; }
        public int Facility { get; }
        public long CardId { get; }
    }

    public class WiegandStandardCredentialFormat : WiegandCredentialFormat
    {
        public WiegandStandardCredentialFormat(int facility, int cardId) : base("Standard 26 bits", 26, facility, cardId) { }

        /// <summary>The 26 bits in hexadecimal: even parity, 8 bits facility, 16 bits card number, odd parity.</summary>
        public string RawData
        {
            get
            {
                long data = ((long)(Facility & 0xFF) << 16) | (CardId & 0xFFFF);
                int even = BitOperations.PopCount((ulong)(data >> 12)) % 2;
                int odd = 1 - BitOperations.PopCount((ulong)(data & 0xFFF)) % 2;
                return (((long)even << 25) | (data << 1) | (long)odd).ToString("X");
            }
        }
    }

    public class WiegandCsn32CredentialFormat : WiegandCredentialFormat
    {
        public WiegandCsn32CredentialFormat(long cardId) : base("CSN 32 bits", 32, 0, cardId) { }
    }

    public class WiegandH10302CredentialFormat : WiegandCredentialFormat
    {
        public WiegandH10302CredentialFormat(long cardId) : base("HID H10302 37 bits", 37, 0, cardId) { }
    }

    public class WiegandH10304CredentialFormat : WiegandCredentialFormat
    {
        public WiegandH10304CredentialFormat(int facility, long cardId) : base("HID H10304 37 bits", 37, facility, cardId) { }
    }

    public class WiegandH10306CredentialFormat : WiegandCredentialFormat
    {
        public WiegandH10306CredentialFormat(int facility, long cardId) : base("HID H10306 34 bits", 34, facility, cardId) { }
    }

    public class WiegandCorporate1000CredentialFormat : WiegandCredentialFormat
    {
        public WiegandCorporate1000CredentialFormat(int facility, long cardId) : base("HID Corporate 1000 35 bits", 35, facility, cardId) { }
    }

    public class Wiegand48BitCorporate1000CredentialFormat : WiegandCredentialFormat
    {
        public Wiegand48BitCorporate1000CredentialFormat(int facility, long cardId) : base("HID Corporate 1000 48 bits", 48, facility, cardId) { }
    }
}
